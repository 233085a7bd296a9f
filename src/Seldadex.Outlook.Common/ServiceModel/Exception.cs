/*
 * Error report body that ServiceClient.SendException posts as JSON, using the key names given.
 * Opt-in serialization sends only these properties. This internal class's name hides
 * System.Exception inside this namespace, so the exception types below spell out System.Exception.
 */
using Newtonsoft.Json;

namespace Seldadex.Outlook.Common.ServiceModel
{
    [JsonObject(MemberSerialization.OptIn)]
    class Exception
    {
        [JsonProperty("username")]
        public string UserName { get; set; }
        [JsonProperty("stacktrace")]
        public string Stacktrace { get; set; }
        [JsonProperty("msg")]
        public string Message { get; set; }
        [JsonProperty("os-version")]
        public string OsVersion { get; set; }
        [JsonProperty("outlook-version")]
        public string OutlookVersion { get; set; }
        [JsonProperty("plugin-version")]
        public string PluginVersion { get; set; }
        [JsonProperty("file")]
        public string File { get; set; }
    }
}
