/*
 * JSON model of the latest-software response; ChangeLog holds a location that
 * ServiceClient.GetChangeLog fetches as a request path.
 */
using Newtonsoft.Json;

namespace Seldadex.Outlook.Common.ServiceModel
{
    [JsonObject(MemberSerialization.OptIn)]
    public class LatestSoftware
    {
        [JsonProperty("version")]
        public int Version { get; set; }

        [JsonProperty("download")]
        public string DownloadUrl { get; set; }

        [JsonProperty("checksum")]
        public string Checksum { get; set; }

        [JsonProperty("changelog")]
        public string ChangeLog { get; set; } 

    }
}
