/*
 * JSON model of a room's "pstn" block: free-text details plus a list of PhoneNumber entries, null
 * when the key is absent.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Seldadex.Outlook.Common.ServiceModel
{
    [JsonObject(MemberSerialization.OptIn)]
    public class PhoneNumbers
    {
        [JsonProperty("details")]
        public string Details { get; set; }
        
        [JsonProperty("included")]
        public List<PhoneNumber> Included { get; set; }
    }
}
