/*
 * Tried first when parsing, and each parsed ping triggers Pong.
 */
namespace Device.Telepo.Client.WsDTO
{
    public class PingResponseDto
    {
        [Newtonsoft.Json.JsonProperty("ping")]
        public bool Ping { get; set; }
    }
}
