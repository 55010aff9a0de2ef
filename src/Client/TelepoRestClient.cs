/*
 * Wraps a REST API for calls, call logs and contacts on top of an HttpClient. Authenticate builds
 * a digest credential from User, Domain, Password and AllowedApis, posts it without a token and
 * keeps the returned Token. The typed public methods go through PostAsync or GetAsync into the
 * generic RequestAsync, which parses JSON from the text that the string RequestAsync returns. The
 * string version resolves the path against BaseUrl and puts args, plus the token when withToken is
 * set, into the query string. It then sends the request with one static header set.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Device.Telepo.Client.RestDTO;
using UC.Common.Extensions;
using UC.Common.Networking;
using UC.Common.Utils;

namespace Device.Telepo.Client
{
    public partial class TelepoRestClient : IDisposable
    {
        public const string DefaultBaseUrl = "";

        /// <summary>
        /// The order matters: the names are joined with ':' into the digest, and each is also sent
        /// as an X-AllowedApi argument.
        /// </summary>
        public string[] AllowedApis { get; set; } = new[]
        {
            "api.quick-call",
            "api.call.list.remote",
            "api.call.hangup",
            "api.user.contact.list"
        };

        public string Token { get; private set; }

        public string BaseUrl { get; }

        private readonly HttpClient _httpClient;

        /// <summary>
        /// This is true only when the constructor created the client, so Dispose leaves a client
        /// passed in by the caller open.
        /// </summary>
        private readonly bool _ownHttpClient;

        public string User { get; set; }

        public string Domain { get; set; }

        public string Password { get; set; }

        public string Platform { get; set; } = "iPad";

        /// <summary>
        /// Token may be null here; Authenticate must then run before any request that sends the
        /// token.
        /// </summary>
        public TelepoRestClient( string token, string baseUrl, HttpClient httpClient = null )
        {
            Token = token;
            BaseUrl = baseUrl;

            if ( httpClient == null )
            {
                _httpClient = HttpClientFactory.Default.CreateHttpClient();
                _ownHttpClient = true;
            }
            else
            {
                _httpClient = httpClient;
            }
        }

        /// <summary>
        /// Authenticate the user and get token
        /// </summary>
        /// <returns></returns>
        public async Task Authenticate()
        {
            // For example, User "u", Domain "d.com" and Password "pw" hash the string
            // "u:d.com:pw".
            var passHash = HashUtils.Md5( User + ":" + Domain + ":" + Password );

            string combinedApis = string.Join( ":", AllowedApis );
            // The result is "uc", then the MD5 of user, APIs and passHash, then ":u:" and the
            // joined API list in plain text.
            var digest = "uc" + HashUtils.Md5( User + ":" + combinedApis + ":" + passHash ) + ":" + User + ":" + combinedApis;

            // Domain and digest are Base64-encoded separately and joined by the literal
            // "-base64-", not encoded as one user:password pair.
            var credentialString = "Basic " + Domain.ToBase64() + "-base64-" + digest.ToBase64();

            var dict = new NameValueCollection();
            foreach ( var api in AllowedApis )
            {
                dict.Add( "X-AllowedApi", api );
            }
            // These entries go in as args, so RequestAsync places them in the query string.
            // withToken is false below because no token exists yet.
            dict = dict.AddInline( "X-Platform", Platform ).AddInline( "Authorization", credentialString );

            // /rest/v1/mex/{domain}/{user}
            AuthenticateDto dto = await PostAsync<AuthenticateDto>( "/rest/v1/mex/" + Domain + "/" + User, dict, false ).ConfigureAwait( false );

            // Every later request sent withToken needs this token; RequestAsync throws if it is
            // still null.
            Token = dto.Token;
        }

        public async Task<CommunicationLogDto> GetCommunicationLog()
        {
            // "/rest/v1/call/log/{myBareUri}/{maxCount=20}"
            return await GetAsync<CommunicationLogDto>( "/rest/v1/call/log/" + Domain + "/" + User ).ConfigureAwait( false );
        }

        public async Task<CallRemoteListDto> GetCallRemoteList()
        {
            return await GetAsync<CallRemoteListDto>( "/rest/v1/call/" + Domain + "/" + User + "/list/remote" ).ConfigureAwait( false );
        }

        public async Task<string> Hangup(string callId)
        {
            // callId goes into the path as it is, with no URL encoding.
            return await PostAsync<string>( "/rest/v1/call/" + Domain + "/" + User + "/hangup/" + callId ).ConfigureAwait( false );
        }

        public async Task<CallDto> MakeCall(string dest, string type = "desktop")
        {
            // The callee is URL-encoded before it goes into args. The empty text/plain body still
            // gives the POST a content type.
            return await PostAsync<CallDto>( "/rest/v1/call/" + Domain + "/" + User + "/" + type + "/",
                                             new NameValueCollection()
                                             {
                                                 {"callee", HttpUtility.UrlEncode(dest)},
                                             },
                                             content: new StringContent("", Encoding.UTF8, "text/plain") ).ConfigureAwait( false );
        }

        public async Task<object> GetContactList()
        {
            // The response is parsed to a plain object, not a typed DTO.
            return await GetAsync<object>( "/rest/v1/contact/internal/list/" + Domain + "/" + User ).ConfigureAwait( false );
        }

        public async Task<ContactInfoDto> GetContactInfo()
        {
            // Domain appears twice in the path. The query adds heavy=true.
            return await GetAsync<ContactInfoDto>( "/rest/v1/contact/info/" + Domain + "/" + User + "/" + Domain,
                new NameValueCollection()
                {
                    {"heavy", "true"},
                } ).ConfigureAwait( false );
        }

        private Task<T> PostAsync<T>(string path, NameValueCollection args = null, bool withToken = true, HttpContent content = null )
        {
            return RequestAsync<T>( path, HttpMethod.Post, args, withToken, content );
        }

        private Task<T> GetAsync<T>(string path, NameValueCollection args = null, bool withToken = true )
        {
            return RequestAsync<T>(path, HttpMethod.Get, args, withToken);
        }

        private async Task<T> RequestAsync<T>( string path, HttpMethod method, NameValueCollection args = null, bool withToken = true, HttpContent content = null )
        {
            var text = await RequestAsync( path, method, args, withToken, content ).ConfigureAwait( false );
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>( text );
        }

        private async Task<string> RequestAsync( string path, HttpMethod method, NameValueCollection args = null, bool withToken = true, HttpContent content = null)
        {
            var uri = new UriBuilder( new Uri( new Uri(BaseUrl), path ) );

            // When args is given, the caller's own collection also gets the Authorization entry.
            var query = args ?? new NameValueCollection();
            if ( withToken )
            {
                Token.ThrowIfNull( nameof(Token) );
                query["Authorization"] = Token;
            }

            // The fallback keeps the query empty when the conversion yields null.
            uri.Query = query.ToKeyValueString( "&" ) ?? string.Empty;

            return await _httpClient.ExecuteWithHeaders( uri.ToString(), method, Headers, content ).ConfigureAwait( false );
        }

        /// <summary>
        /// The collection is static, so every instance and every request sends the same header.
        /// </summary>
        private static readonly Dictionary<string, string> Headers = DictionaryUtils.CreateStringDictionaryAndAdd("N_nexmail.emtelepo_auth_username", "YOUR_AUTH_VALUE");

        public void Dispose()
        {
            if ( _ownHttpClient )
            {
                _httpClient?.Dispose();
            }
        }
    }
}
