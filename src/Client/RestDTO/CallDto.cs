/*
 * Maps a JSON object whose "call" member wraps one "callId" string, as in the example below.
 */
namespace Device.Telepo.Client.RestDTO
{
    public class CallDto
    {
        /// <example>
        /// {
        ///    "call" :
        ///    {
        ///       "callId" : "1700299207267"
        ///    }
        /// }
        /// </example>
        [Newtonsoft.Json.JsonProperty("call")]
        public CallIdDto Call { get; set; }

        public class CallIdDto
        {
            /// <summary>
            /// Kept as a string, so a numeric-looking id such as the example's keeps its exact
            /// digits.
            /// </summary>
            [Newtonsoft.Json.JsonProperty("callId")]
            public string CallId { get; set; }
        }
    }
}
