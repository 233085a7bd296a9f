/*
 * JSON model of the room returned by the vmrs/default endpoint, including dial-in numbers under
 * "pstn" and the invitation text. Opt-in serialization maps only these properties, and keys
 * missing from the response leave them null.
 */
using Newtonsoft.Json;

namespace Seldadex.Outlook.Common.ServiceModel
{
    [JsonObject(MemberSerialization.OptIn)]
    public class VideoMeetingRoom
    {
        [JsonProperty("details")]
        public string Details { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("conference-id")]
        public string ConferenceId { get; set; }

        [JsonProperty("sip-uri")]
        public string SipUri { get; set; }

        [JsonProperty("host-pin")]
        public string HostPin { get; set; }

        [JsonProperty("pstn")]
        public PhoneNumbers PhoneNumbers { get; set; }

        [JsonProperty("invite-text")]
        public string InvitationText { get; set; }
    }
}
