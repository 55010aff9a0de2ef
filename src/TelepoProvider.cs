/*
 * Supplies user and device profiles from a username written as an email address, split into user
 * and domain. For user profiles, a REST client is built with the access token stored in
 * preferences. RestClientForUserWithTokenRenewal runs the given request, authenticating first when
 * no token is stored. After any failure it re-authenticates and tries once more, and each new
 * token is saved back to preferences. Device profiles come from the credentials alone, with no
 * server call.
 */
using System;
using System.Threading.Tasks;
using Device.Telepo.Client;
using Device.Telepo.Client.RestDTO;
using UC.Common;
using UC.Common.Core;
using UC.Common.Device;
using UC.Common.Extensions;
using UC.Common.Preferences;

namespace Device.Telepo
{
    public partial class TelepoProvider : IProfileProvider
    {
        public const string Tag = "Telepo";
        public string Id => Tag;

        /// <summary>
        /// One preference key, "Telepo" plus "AccessToken", holds the token, so clients for every
        /// user start with the same stored value.
        /// </summary>
        public static string AccessToken
        {
            get => Preferences.Default.GetString( Tag + nameof(AccessToken), Tag );
            set => Preferences.Default.SetString( Tag + nameof(AccessToken), value, Tag );
        }

        /// <summary>
        /// The token comes from preferences and may be empty. The caller decides whether to
        /// authenticate.
        /// </summary>
        private static TelepoRestClient RestClientForUser( string server, string user, string password )
        {
            if ( !user.SplitEmailString( out string username, out string domain ) )
            {
                throw new InvalidOperationException( "Username is not a valid email address" );
            }

            return new TelepoRestClient( AccessToken, server )
            {
                User = username,
                Domain = domain,
                Password = password
            };
        }

        public Task<UserProfile> GetUserProfile(LoginCredentials credentials)
        {
            return RestClientForUserWithTokenRenewal( 
                credentials, 
                async restClient =>
                {
                    ContactInfoDto dto = await restClient.GetContactInfo().ConfigureAwait( false );

                    // Both phone fields take the same PreferredNumber. Firstname "Ann" and
                    // Lastname "Lee" give the Name "Ann Lee".
                    return new UserProfile()
                    {
                        UserId = dto.Id,
                        Department = dto.Company,
                        InternalTel = dto.PreferredNumber,
                        ExternalTel = dto.PreferredNumber,
                        Name = string.Join(" ", dto.Firstname, dto.Lastname)
                    };
                });
        }

        /// <summary>
        /// The using block disposes the client after the action finishes. A retry creates its own
        /// client inside this one, so both stay open until the retry returns.
        /// </summary>
        private static async Task<T> RestClientForUserWithTokenRenewal<T>( LoginCredentials credentials, Func<TelepoRestClient, Task<T>> action, bool renewToken = false )
        {
            using ( var client = RestClientForUser( credentials.ServerOrDefault, credentials.Username, credentials.Password ) )
            {
                // The client starts with the stored AccessToken; without one, or on the retry, it
                // authenticates first and stores the fresh token.
                if ( renewToken || client.Token.IsNullOrEmpty() )
                {
                    await client.Authenticate().ConfigureAwait( false );

                    // The token is saved before the action runs, so it persists even if the action
                    // then fails.
                    AccessToken = client.Token;

                    // Failures here propagate directly, which ends the retry chain; any exception
                    // in the try below re-enters with renewToken set, so at most one retry happens.
                    return await action( client ).ConfigureAwait( false );
                }

                try
                {
                    return await action( client ).ConfigureAwait( false );
                }
                catch
                {
                    // maybe it's 401, renew token and retry
                    return await RestClientForUserWithTokenRenewal( credentials, action, true ).ConfigureAwait( false );
                }
            }
        }

        public Task<DeviceProfile[]> GetDeviceProfiles(LoginCredentials creds)
        {
            if ( creds.Username.SplitEmailString( out string username, out string domain ) )
            {
                // The profile is built from the credentials only. Unlike GetUserProfile, nothing
                // is checked against the server.
                return Task.FromResult( new DeviceProfile[]
                {
                    new DeviceProfile( Tag )
                    {
                        Username = username,
                        Server = creds.ServerOrDefault,
                        Password = creds.Password,
                        Domain = domain,
                        DeviceClass = DeviceClass.Other,
                        DeviceType = DeviceType.Lync
                    }
                } );
            }

            // This matches the error RestClientForUser throws for the same bad username.
            throw new InvalidOperationException("Username is not a valid email address");
        }
    }
}
