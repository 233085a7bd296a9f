/*
 * JSON model of one dial-in entry, a display name and its number, listed in PhoneNumbers.Included.
 */
using Newtonsoft.Json;

namespace Seldadex.Outlook.Common.ServiceModel
{
    [JsonObject(MemberSerialization.OptIn)]
    public class PhoneNumber
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("number")]
        public string Number { get; set; }
    }
}
