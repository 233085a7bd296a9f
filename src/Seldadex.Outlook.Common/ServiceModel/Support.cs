/*
 * JSON model of the "support" block in Branding, holding a contact email and web address as plain
 * strings.
 */
using Newtonsoft.Json;

namespace Seldadex.Outlook.Common.ServiceModel
{
    [JsonObject(MemberSerialization.OptIn)]
    public class Support
    {
        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("web")]
        public string Web { get; set; }

    }
}
