/*
 * Carries the websocket login reply, and TelepoWsClient.Connect throws "Login failed" whenever
 * Success is false.
 */
namespace Device.Telepo.Client.WsDTO
{
    class AuthenticationResponseDto
    {
        [Newtonsoft.Json.JsonProperty("Success")]
        public bool Success { get; set; }

        [Newtonsoft.Json.JsonProperty("Authorized")]
        public bool Authorized { get; set; }
    }
}
