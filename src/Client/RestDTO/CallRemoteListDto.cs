/*
 * Maps a list of remote devices. The "devices" object wraps a "device" array, and each element
 * becomes a DeviceDto with type, subtype, id and CTI capability. The nesting mirrors the JSON, so
 * a caller reaches a device through Devices.Device[i].
 */
namespace Device.Telepo.Client.RestDTO
{
    public class CallRemoteListDto
    {
        /// <example>
        /// {
        ///    "devices":
        ///    {
        ///       "device":[
        ///          {
        ///             "deviceType":"HardPhone",
        ///             "subType":"Alcatel M1/M5",
        ///             "ctiCapable":true,
        ///             "id":"8*8888"
        ///          },
        ///          {
        ///             "deviceType":"SoftPhone",
        ///             "subType":"Zipwire",
        ///             "ctiCapable":true,
        ///             "id":"9*7777"
        ///          }
        ///       ]
        ///    }
        /// }
        /// </example>
        [Newtonsoft.Json.JsonProperty("devices")]
        public DevicesDto Devices { get; set; }

    
        public class DeviceDto
        {
            /// <summary>
            /// A missing ctiCapable key leaves this false.
            /// </summary>
            [Newtonsoft.Json.JsonProperty("ctiCapable")]
            public bool CtiCapable { get; set; }

            [Newtonsoft.Json.JsonProperty("deviceType")]
            public string DeviceType { get; set; }

            /// <summary>
            /// A string, since ids such as "8*8888" in the example contain a star.
            /// </summary>
            [Newtonsoft.Json.JsonProperty("id")]
            public string Id { get; set; }

            [Newtonsoft.Json.JsonProperty("subType")]
            public string SubType { get; set; }
        }

        public class DevicesDto
        {
            /// <summary>
            /// Stays null when the JSON has no "device" key.
            /// </summary>
            [Newtonsoft.Json.JsonProperty("device")]
            public DeviceDto[] Device { get; set; }
        }
    }
}
