/*
 * Newtonsoft.Json model of the branding response, holding the "service" description and "support"
 * contacts; opt-in serialization maps only attributed properties.
 */
using Newtonsoft.Json;

namespace Seldadex.Outlook.Common.ServiceModel
{
    [JsonObject(MemberSerialization.OptIn)]
    public class Branding
    {
        [JsonProperty("service")]
        public ServiceDescription ServiceDescription { get; set; }

        [JsonProperty("support")]
        public Support Support { get; set; }


    }
}
