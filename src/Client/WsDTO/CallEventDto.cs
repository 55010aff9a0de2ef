/*
 * Maps a call event pushed over the websocket: sequence number, call and branch ids, timestamp,
 * state, direction, termination reason, and local and remote party details. TelepoWsClient tries
 * this type last among its supported message types. When no request for this type is pending, the
 * event goes to MessageHandler.
 */
using System;

namespace Device.Telepo.Client.WsDTO
{
    public class CallEventDto
    {
        /* Example message
         * {
                "seq_num":1975,
                "call_id":"1481395927157-CPWPX2",
                "branch_id":"1481395927157-CPWPX3",
                "timestamp":"2016-12-10T22:05:54.818Z",
                "state":"CONFERENCED",
                "termination-reason":"",
                "direction":"OUTBOUND",
                "local_email":"",
                "local_user_id":"180-3KSTCW0",
                "local_number":"",
                "device_type":"SoftPhone",
                "remote_email":"",
                "remote_user_id":"",
                "remote_number":""
            }
        */
         
        [Newtonsoft.Json.JsonProperty("seq_num")]
        public Int64 SeqNum { get; set; }

        /// <summary>
        /// Call and branch ids are opaque strings, as in the example.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("call_id")]
        public string CallId { get; set; }

        [Newtonsoft.Json.JsonProperty("branch_id")]
        public string BranchId { get; set; }

        /// <summary>
        /// Left as a string, so nothing here parses the date, and a caller needing a time must
        /// parse the ISO 8601 text itself.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("timestamp")]
        public string Timestamp { get; set; }

        [Newtonsoft.Json.JsonProperty("state")]
        public string State { get; set; }

        /// <summary>
        /// This JSON key uses a hyphen, unlike the snake_case keys around it, so the attribute must
        /// keep that spelling for the value to bind.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("termination-reason")]
        public string TerminationReason { get; set; }

        [Newtonsoft.Json.JsonProperty("direction")]
        public string Direction { get; set; }

        [Newtonsoft.Json.JsonProperty("local_email")]
        public string LocalEmail { get; set; }

        [Newtonsoft.Json.JsonProperty("local_user_id")]
        public string LocalUserId { get; set; }

        [Newtonsoft.Json.JsonProperty("local_number")]
        public string LocalNumber { get; set; }

        [Newtonsoft.Json.JsonProperty("device_type")]
        public string DeviceType { get; set; }

        [Newtonsoft.Json.JsonProperty("remote_email")]
        public string RemoteEmail { get; set; }

        [Newtonsoft.Json.JsonProperty("remote_user_id")]
        public string RemoteUserId { get; set; }

        [Newtonsoft.Json.JsonProperty("remote_number")]
        public string RemoteNumber { get; set; }
    }
}
