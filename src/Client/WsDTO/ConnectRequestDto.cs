/*
 * Login request that TelepoWsClient.Connect serializes and sends: Username is user + "@" + domain,
 * Provider is the server, and Type is "Command".
 */
namespace Device.Telepo.Client.WsDTO
{
    public class ConnectRequestDto
    {
        [Newtonsoft.Json.JsonProperty("Provider")]
        public string Provider { get; set; }

        [Newtonsoft.Json.JsonProperty("Username")]
        public string Username { get; set; }

        [Newtonsoft.Json.JsonProperty("Password")]
        public string Password { get; set; }

        [Newtonsoft.Json.JsonProperty("Type")]
        public string Type { get; set; }
    }
}
