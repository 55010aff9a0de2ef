/*
 * Maps a communication-log reply. The outer "communicationLog" object carries cache and generation
 * data plus a "historyItems" wrapper. That wrapper's "historyItem" array lists the entries. Each
 * HistoryItemDto holds id, type, seen flag, start time and duration, and a RemotePartyDto with
 * display name, number and contact id. Newtonsoft.Json fills these nested classes by following the
 * keys named in the attributes.
 */
using System;

namespace Device.Telepo.Client.RestDTO
{
    public class CommunicationLogDto
    {
        /// <example>
        /// {
        ///     "communicationLog" :
        ///     {
        ///         "flushCache" : false,
        ///         "generatedAt" : "2016-12-25T08:30:12.871Z",
        ///         "hintCount" : 0,
        ///         "historyItems" :
        ///         {
        ///             "historyItem" :
        ///             [
        ///                 {
        ///                     "itemId" : "verbose18-c45c2c9:158caeaff35:-541c",
        ///                     "itemType" : "Call",
        ///                     "remoteParty" :
        ///                     {
        ///                         "displayName" : "900",
        ///                         "number" : "900",
        ///                         "contactId" : ""
        ///                     },
        ///                     "isSeen" : true,
        ///                     "startTime" : "2016-12-19T06:37:18Z",
        ///                     "duration" : 21
        ///                 }
        ///             ]
        ///         }
        ///     }
        /// }
        /// </example>
        [Newtonsoft.Json.JsonProperty("communicationLog")]
        public CommunicationLogContentDto CommunicationLog { get; set; }

        public class CommunicationLogContentDto
        {
            [Newtonsoft.Json.JsonProperty("flushCache")]
            public bool FlushCache { get; set; }

            /// <summary>
            /// A DateTimeOffset keeps the timestamp's offset, so the example's trailing Z gives an
            /// offset of zero.
            /// </summary>
            [Newtonsoft.Json.JsonProperty("generatedAt")]
            public DateTimeOffset GeneratedAt { get; set; }

            /// <summary>
            /// A long, so counts beyond the range of int still parse.
            /// </summary>
            [Newtonsoft.Json.JsonProperty("hintCount")]
            public long HintCount { get; set; }

            [Newtonsoft.Json.JsonProperty("historyItems")]
            public HistoryItemsDto HistoryItems { get; set; }
        }

        public class HistoryItemsDto
        {
            /// <summary>
            /// Stays null if the key is missing, while an empty JSON array gives an empty array.
            /// </summary>
            [Newtonsoft.Json.JsonProperty("historyItem")]
            public HistoryItemDto[] HistoryItem { get; set; }


        }

        public class RemotePartyDto
        {
            [Newtonsoft.Json.JsonProperty("displayName")]
            public string DisplayName { get; set; }

            [Newtonsoft.Json.JsonProperty("number")]
            public string Number { get; set; }

            /// <summary>
            /// The example sends an empty string here, which stays empty rather than becoming null.
            /// </summary>
            [Newtonsoft.Json.JsonProperty("contactId")]
            public string ContactId { get; set; }
        }

        public class HistoryItemDto
        {
            [Newtonsoft.Json.JsonProperty("itemId")]
            public string ItemId { get; set; }

            [Newtonsoft.Json.JsonProperty("itemType")]
            public string ItemType { get; set; }

            [Newtonsoft.Json.JsonProperty("remoteParty")]
            public RemotePartyDto RemoteParty { get; set; }

            [Newtonsoft.Json.JsonProperty("isSeen")]
            public bool IsSeen { get; set; }

            /// <summary>
            /// Unlike GeneratedAt this is a DateTime. Under Newtonsoft's default RoundtripKind
            /// handling, a Z-suffixed value such as the example's becomes a DateTime with Kind Utc.
            /// </summary>
            [Newtonsoft.Json.JsonProperty("startTime")]
            public DateTime StartTime { get; set; }

            [Newtonsoft.Json.JsonProperty("duration")]
            public int Duration { get; set; }
        }
    }
}
