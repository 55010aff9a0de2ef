/*
 * Runs TelepoProvider and TelepoDevice end to end against one StandIn server that a class fixture
 * starts on a free loopback port and shares across all tests. Nearly every check reads the
 * server's Printed log of requests and connection events, so each test clears that log first, then
 * looks for exact lines or polls for them with Until. The static TelepoProvider.AccessToken is
 * shared by every provider and device, so the test constructor resets it, and tests that need a
 * stale token set it themselves. Devices loaded through Load are unloaded after each test.
 */
using Device.Telepo;
using TelepoServer;
using UC.Common;
using UC.Common.Core;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Device.Features.Telephony;
using Xunit;

namespace Device.Telepo.Tests
{
    /// <summary>
    /// The server stand-in on one loopback port for the whole run: the device reads the event
    /// connection's URL once per process.
    /// </summary>
    public sealed class ServerFixture : IAsyncLifetime
    {
        /// <summary>
        /// Field initializers run before the static constructor body, so Port already holds the
        /// chosen port when the environment variables below are built from it.
        /// </summary>
        public static readonly int Port = FreePort();
        public static string Url => $"http://127.0.0.1:{Port}";

        static ServerFixture()
        {
            // These must be set before any device or provider reads them. A login with no server
            // falls back to TelepoDefaultUrl, which the third check of
            // DeviceProfilesComeFromTheLogin relies on.
            Environment.SetEnvironmentVariable("TelepoVersionUrl", $"ws://127.0.0.1:{Port}/telepo");
            Environment.SetEnvironmentVariable("TelepoDefaultUrl", Url);
        }

        public StandIn Server { get; private set; }

        private static int FreePort()
        {
            // Port 0 lets the OS choose a free port, and stopping the listener releases it so the
            // server can bind to it.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public async Task InitializeAsync()
        {
            // The same Url is used again when
            // KeepAliveAfterAServerRestartDropsTheConnectionThenSignsInAgain restarts the server,
            // so devices that are already loaded reach the new instance.
            Server = new StandIn(new[] { "--urls", Url, "--PingSeconds", "0.3" });
            await Server.App.StartAsync();
        }

        /// <summary>
        /// Also called in the middle of the restart test, followed by InitializeAsync, which builds
        /// a fresh StandIn with an empty Printed log.
        /// </summary>
        public async Task DisposeAsync()
        {
            await Server.App.StopAsync();
            await Server.App.DisposeAsync();
        }
    }

    /// <summary>
    /// xUnit builds a new instance for each test but passes the same ServerFixture, so server state
    /// and the static token carry over between tests unless they are reset here.
    /// </summary>
    public class TelepoTests : IClassFixture<ServerFixture>, IAsyncLifetime
    {
        private readonly ServerFixture _fixture;
        private readonly List<TelepoDevice> _loaded = new();

        public TelepoTests(ServerFixture fixture)
        {
            _fixture = fixture;
            // Without this reset, a token stored by an earlier test would skip the sign-in that
            // SignIns counts.
            TelepoProvider.AccessToken = string.Empty;
        }

        public Task InitializeAsync()
        {
            // Clearing the log keeps counts such as SignIns limited to the current test's
            // requests.
            _fixture.Server.Printed.Clear();
            return Task.CompletedTask;
        }

        public async Task DisposeAsync()
        {
            // Unloads with false every device still listed. UnloadClosesTheEventConnection removes
            // its device from the list first, so that device is not unloaded a second time.
            foreach (var device in _loaded)
                await device.Unload(false);
        }

        /// <summary>
        /// Adds the test domain to the user name, and the password defaults to the user name
        /// followed by "-secret". A wrong password is passed explicitly.
        /// </summary>
        private static LoginCredentials Login(string user, string password = null) =>
            new LoginCredentials { Username = user + "@example.test", Password = password ?? user + "-secret", Server = ServerFixture.Url };

        private bool Printed(string line) => _fixture.Server.Printed.Contains(line);

        /// <summary>
        /// Matches only a successful sign-in POST line for that user.
        /// </summary>
        private int SignIns(string user) => _fixture.Server.Printed.Count(l => l == $"POST /rest/v1/mex/example.test/{user} -> 200");

        private static async Task Until(Func<bool> condition)
        {
            // Polls up to 100 times at 50 ms intervals, about five seconds in all. The final
            // assert makes a timeout fail the test instead of passing silently.
            for (var i = 0; i < 100 && !condition(); i++)
                await Task.Delay(50);
            Assert.True(condition());
        }

        /// <summary>Loads a device as the host does, from the device profile of the login.</summary>
        private async Task<TelepoDevice> Load(string user)
        {
            // Takes the first profile and copies its server, user, password and domain into the
            // load info, as the host would.
            var profile = (await new TelepoProvider().GetDeviceProfiles(Login(user)))[0];
            var device = new TelepoDevice();
            _loaded.Add(device);
            await device.Load(new DeviceLoadInfo { Host = profile.Server, Username = profile.Username, Password = profile.Password, Domain = profile.Domain });
            return device;
        }

        /// <summary>
        /// The cast throws if the Calls feature is not a TelephonyFeature of TelepoDevice.
        /// </summary>
        private static TelephonyFeature<TelepoDevice> Calls(TelepoDevice device) =>
            (TelephonyFeature<TelepoDevice>)device.GetFeature(FeatureType.Calls);

        /// <summary>Alice calls Bob; returns both sides' calls once Bob is offered it.</summary>
        private async Task<(Call alice, Call bob)> AliceCallsBob(TelepoDevice alice, TelepoDevice bob)
        {
            // 1002 is the second device's number, as IncomingCallIsOfferedWithPlainNumbers shows,
            // so the call reaches the bob device.
            await Calls(alice).MakeCall(new PreparedNumber("1002"), new DialingEndpoint());
            await Until(() => Calls(alice).CallHub.Calls.Length == 1 && Calls(bob).CallHub.Calls.Length == 1);
            return (Calls(alice).CallHub.Calls[0], Calls(bob).CallHub.Calls[0]);
        }

        [Fact]
        public async Task DeviceProfilesComeFromTheLogin()
        {
            var provider = new TelepoProvider();
            // Single also asserts that exactly one profile comes back. The user name is split at
            // '@' into Username and Domain.
            var profile = (await provider.GetDeviceProfiles(new LoginCredentials { Username = "alice@example.test", Password = "pw", Server = "http://server" })).Single();

            Assert.Equal(("alice", "example.test", "http://server", "pw"), (profile.Username, profile.Domain, profile.Server, profile.Password));
            // The exception must be thrown by the call itself rather than through the task,
            // because Wait would wrap a faulted task's exception in an AggregateException.
            Assert.IsType<InvalidOperationException>(Record.Exception(() => provider.GetDeviceProfiles(new LoginCredentials { Username = "alice" }).Wait()));
            Assert.Equal(ServerFixture.Url, (await provider.GetDeviceProfiles(new LoginCredentials { Username = "alice@example.test" })).Single().Server);
        }

        [Fact]
        public async Task UserProfileSignsInAndReadsContactInfo()
        {
            var profile = await new TelepoProvider().GetUserProfile(Login("alice"));

            Assert.Equal(("Alice Anders", "Sales", "1001", "1001"), (profile.Name, profile.Department, profile.InternalTel, profile.ExternalTel));
            Assert.False(string.IsNullOrEmpty(TelepoProvider.AccessToken));
            TelepoProvider.AccessToken = string.Empty;
            // The token is cleared first so the provider really signs in. The rejected sign-in
            // surfaces as HttpRequestException from EnsureSuccessStatusCode.
            await Assert.ThrowsAsync<HttpRequestException>(() => new TelepoProvider().GetUserProfile(Login("alice", "wrong")));
        }

        [Fact]
        public async Task UserProfileUsesTheStoredTokenAndRetriesOnceAfterAFreshSignIn()
        {
            // The stale token gets a 401 on the contact request, then one sign-in, then a retry.
            // The second call reuses the fresh token, so the count stays at 1.
            TelepoProvider.AccessToken = "stale";
            await new TelepoProvider().GetUserProfile(Login("bob"));
            Assert.True(Printed("GET /rest/v1/contact/info/example.test/bob/example.test -> 401"));
            Assert.Equal(1, SignIns("bob"));

            await new TelepoProvider().GetUserProfile(Login("bob"));
            Assert.Equal(1, SignIns("bob"));
        }

        [Fact]
        public async Task DeviceLoadsReadyWithTheOwnerContact()
        {
            var device = await Load("alice");

            Assert.True(device.IsReady);
            Assert.Equal(("1001", "Alice Anders", "Sales"),
                (device.OwnerContactInt.Info.Tel, device.OwnerContactInt.Info.DisplayName, device.OwnerContactInt.Info.InternalInfo.Department));
            Assert.True(Printed("event connection of alice@example.test"));

            var noHost = new TelepoDevice();
            _loaded.Add(noHost);
            // A load info with no Host still brings the device to ready.
            await noHost.Load(new DeviceLoadInfo { Username = "bob", Password = "bob-secret", Domain = "example.test" });
            Assert.True(noHost.IsReady);
        }

        [Fact]
        public async Task StoredTokenThatTheServerRejectsIsClearedAndTheDeviceSignsIn()
        {
            TelepoProvider.AccessToken = "stale";
            var device = await Load("alice");

            Assert.True(device.IsReady);
            // After the rejected token and the device's own sign-in, the static token is left
            // empty.
            Assert.Equal(string.Empty, TelepoProvider.AccessToken);
            Assert.Equal(1, SignIns("alice"));
        }

        [Fact]
        public async Task UnloadClosesTheEventConnection()
        {
            var device = await Load("alice");
            _loaded.Remove(device);
            await device.Unload(false);

            Assert.False(device.IsReady);
            // The close is logged asynchronously by the server, so the test polls for it.
            await Until(() => Printed("event connection of alice@example.test closed"));
        }

        [Fact]
        public async Task KeepAliveAfterAServerRestartDropsTheConnectionThenSignsInAgain()
        {
            var device = await Load("alice");
            // Restarting the server also replaces its log, so the single sign-in counted below is
            // the one made against the new server.
            await _fixture.DisposeAsync();
            await _fixture.InitializeAsync();

            // The first KeepAlive only marks the device not ready, and the second one brings it
            // back to ready.
            await device.KeepAlive();
            Assert.False(device.IsReady);
            await device.KeepAlive();
            Assert.True(device.IsReady);
            Assert.Equal(1, SignIns("alice"));
        }

        [Fact]
        public async Task MakeCallUsesThePremiumDeviceElseTheFirstListed()
        {
            var alice = await Load("alice");
            var bob = await Load("bob");
            await Calls(alice).MakeCall(new PreparedNumber("555"), new DialingEndpoint());
            await Calls(bob).MakeCall(new PreparedNumber("556"), new DialingEndpoint());
            await Until(() => Calls(alice).CallHub.Calls.Length == 1 && Calls(bob).CallHub.Calls.Length == 1);

            var call = Calls(alice).CallHub.Calls[0];
            Assert.Equal((CallState.Connected, "1001", "555"), (call.State, call.Caller.Info.Tel, call.Called.Info.Tel));
            Assert.Equal(CallAction.Hangup, call.Actions);
            // Alice's call goes out on HardPhone, Bob's on SoftPhone and Carol's on HardPhone,
            // each seen as a successful POST in the log.
            Assert.True(Printed("POST /rest/v1/call/example.test/alice/HardPhone/ -> 200"));
            Assert.True(Printed("POST /rest/v1/call/example.test/bob/SoftPhone/ -> 200"));
            await Calls(await Load("carol")).MakeCall(new PreparedNumber("557"), new DialingEndpoint());
            Assert.True(Printed("POST /rest/v1/call/example.test/carol/HardPhone/ -> 200"));
            // Hanging up both calls keeps them from staying live on the shared server for later
            // tests.
            await Calls(alice).Hangup(call);
            await Calls(bob).Hangup(Calls(bob).CallHub.Calls[0]);
        }

        [Fact]
        public async Task IncomingCallIsOfferedWithPlainNumbers()
        {
            var alice = await Load("alice");
            var bob = await Load("bob");
            var (call, offered) = await AliceCallsBob(alice, bob);

            Assert.Equal((CallState.Offered, "1001", "1002"), (offered.State, offered.Caller.Info.Tel, offered.Called.Info.Tel));
            // The server answers by the call's HostId, and the callee's call then turns Connected
            // through the event connection.
            await _fixture.Server.Answer(offered.HostId);
            await Until(() => Calls(bob).CallHub.Calls[0].State == CallState.Connected);
            await Calls(alice).Hangup(call);
        }

        [Fact]
        public async Task HangupRemovesTheCallOnBothSides()
        {
            var alice = await Load("alice");
            var bob = await Load("bob");
            var (_, offered) = await AliceCallsBob(alice, bob);

            await Calls(bob).Hangup(offered);
            await Until(() => Calls(alice).CallHub.Calls.Length == 0 && Calls(bob).CallHub.Calls.Length == 0);
        }

        [Fact]
        public async Task CallHistoryShowsTheCallOnBothSides()
        {
            var alice = await Load("alice");
            var bob = await Load("bob");
            var (call, _) = await AliceCallsBob(alice, bob);
            // The wait of just over a second lets the placed call's Duration pass the check of at
            // least one second.
            await Task.Delay(1100);
            await Calls(alice).Hangup(call);

            var placed = (await ((CallHistoryFeature<TelepoDevice>)alice.GetFeature(FeatureType.CallHistory)).FetchCallHistory())[0];
            var missed = (await ((CallHistoryFeature<TelepoDevice>)bob.GetFeature(FeatureType.CallHistory)).FetchCallHistory())[0];
            Assert.Equal((CallDirection.Out, true, "1001", "1002"), (placed.Direction, placed.IsAnswered, placed.CallerContact.Info.Tel, placed.CalledContact.Info.Tel));
            Assert.True(placed.Duration >= TimeSpan.FromSeconds(1));
            // The callee never answered, so Bob's entry is incoming and not answered.
            Assert.Equal((CallDirection.In, false, "1001", "1002"), (missed.Direction, missed.IsAnswered, missed.CallerContact.Info.Tel, missed.CalledContact.Info.Tel));
        }

        [Fact]
        public async Task PeersRequestTheContactListAndMapNone()
        {
            var device = await Load("alice");

            Assert.Empty(await ((PeerFeature<TelepoDevice>)device.GetFeature(FeatureType.Peers)).FetchPeers());
            // The list is requested even though no peers come back.
            Assert.True(Printed("GET /rest/v1/contact/internal/list/example.test/alice -> 200"));
        }

        [Fact]
        public async Task PingsOfTheEventConnectionAreAnswered()
        {
            await Load("alice");

            // The device's reply to a server ping appears in the log as a pong message from that
            // user.
            await Until(() => Printed("from alice@example.test: {\"pong\":true}"));
        }
    }
}
