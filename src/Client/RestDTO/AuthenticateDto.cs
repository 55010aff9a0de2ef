/*
 * Holds the name, token, base address and allowed API list, each read from or written to the
 * lower-case JSON key named in its attribute.
 */
using System;

namespace Device.Telepo.Client.RestDTO
{
    public class AuthenticateDto
    {
        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("token")]
        public string Token { get; set; }

        /// <summary>
        /// Typed as Uri rather than string, so Newtonsoft.Json must be able to turn the text into a
        /// System.Uri.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("baseUrl")]
        public Uri BaseUrl { get; set; }

        [Newtonsoft.Json.JsonProperty("allowedApis")]
        public string[] AllowedApis {get; set; }
    }
}
