/*
 * Sent by Pong, and it serializes as {"pong":true} because Pong defaults to true.
 */
namespace Device.Telepo.Client.WsDTO
{
    public class PingRequestDto
    {
        [Newtonsoft.Json.JsonProperty("pong")]
        public bool Pong { get; set; } = true;
    }
}
