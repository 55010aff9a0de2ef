/*
 * Maps a contact JSON object onto five string properties through Newtonsoft.Json, each bound by
 * JsonProperty to its exact JSON member name. A member absent from the JSON leaves its property
 * null.
 */
namespace Device.Telepo.Client.RestDTO
{
    /// <summary>
    /// The signed-in user's contact info, as read with heavy=true.
    /// </summary>
    public class ContactInfoDto
    {
        [Newtonsoft.Json.JsonProperty("id")]
        public string Id { get; set; }

        [Newtonsoft.Json.JsonProperty("firstname")]
        public string Firstname { get; set; }

        [Newtonsoft.Json.JsonProperty("lastname")]
        public string Lastname { get; set; }

        [Newtonsoft.Json.JsonProperty("company")]
        public string Company { get; set; }

        [Newtonsoft.Json.JsonProperty("preferredNumber")]
        public string PreferredNumber { get; set; }
    }
}
