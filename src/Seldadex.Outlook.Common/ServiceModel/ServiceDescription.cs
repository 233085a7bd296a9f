/*
 * JSON model of the "service" block in Branding; GetTermsOfService uses its tos value as a request
 * path, either an absolute URL or a path under the base.
 */
using Newtonsoft.Json;

namespace Seldadex.Outlook.Common.ServiceModel
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ServiceDescription
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("logo")]
        public string LogoImageUrl { get; set; }

        [JsonProperty("icon")]
        public string IconImageUrl { get; set; }

        [JsonProperty("tos")]
        public string TermsOfService { get; set; }
    }
}
