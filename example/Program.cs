// Does the host's part for the Telepo device plug-in: profiles from the login, the device loaded,
// then one command a line. Usage: example <server url> <user@domain> <password>
using Device.Telepo;
using UC.Common.Core;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Device.Features.Telephony;

// Gets a user profile and device profiles from the login and loads a TelepoDevice with the first
// device profile. It then runs console commands against the device's calls, history and peers
// features until quit or end of input. Ready-state and call changes are printed from events, apart
// from the commands. Both normal exits after loading unload the device first.
if (args.Length != 3)
{
    Console.WriteLine("usage: example <server url> <user@domain> <password>");
    return 1;
}
var credentials = new LoginCredentials { Server = args[0], Username = args[1], Password = args[2] };
var provider = new TelepoProvider();
// Only the first device profile is used; an empty array throws here, before anything is loaded.
var profile = (await provider.GetDeviceProfiles(credentials))[0];
var user = await provider.GetUserProfile(credentials);
Console.WriteLine($"user {user.UserId}: {user.Name}, {user.Department}, tel {user.InternalTel}");

var device = new TelepoDevice();
var calls = (TelephonyFeature<TelepoDevice>)device.GetFeature(FeatureType.Calls);
// Both handlers are attached before Load so that changes raised while loading are printed too.
device.ReadyStateChanged += (_, _) => Console.WriteLine($"ready: {device.IsReady} ({device.HookState})");
// The hub raises CallChanged after adding, updating or removing a call, so a call that is no
// longer in Calls has just been removed.
calls.CallHub.CallChanged += (_, call) => Console.WriteLine(calls.CallHub.Calls.Contains(call) ? Describe(call) : $"call {call.HostId} ended");
await device.Load(new DeviceLoadInfo { Host = profile.Server, Username = profile.Username, Password = profile.Password, Domain = profile.Domain });
Console.WriteLine("commands: call <number>, hangup [<host id>], calls, history, peers, quit");

for (string line; (line = Console.ReadLine()) != null;)
{
    // A blank line splits to no words, so FirstOrDefault gives null and case null skips it.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        switch (words.FirstOrDefault())
        {
            case "call":
                await calls.MakeCall(new PreparedNumber(words[1]), new DialingEndpoint());
                break;
            case "hangup":
                // With a host id, First throws when no call has that id. Without one, Single
                // throws unless exactly one call exists; for example, with two calls a bare hangup
                // fails.
                await calls.Hangup(words.Length > 1 ? calls.CallHub.Calls.First(c => c.HostId == words[1]) : calls.CallHub.Calls.Single());
                break;
            case "calls":
                foreach (var call in calls.CallHub.Calls)
                    Console.WriteLine(Describe(call));
                break;
            case "history":
                var history = (CallHistoryFeature<TelepoDevice>)device.GetFeature(FeatureType.CallHistory);
                foreach (var item in await history.FetchCallHistory())
                    Console.WriteLine($"{item.StartTimeUtc:u} {item.Direction} {item.CallerContact} -> {item.CalledContact}, answered {item.IsAnswered}, {item.Duration}");
                break;
            case "peers":
                var peers = (PeerFeature<TelepoDevice>)device.GetFeature(FeatureType.Peers);
                Console.WriteLine($"{(await peers.FetchPeers()).Length} peers");
                break;
            case "quit":
                await device.Unload(false);
                return 0;
            case null:
                break;
            default:
                Console.WriteLine("commands: call <number>, hangup [<host id>], calls, history, peers, quit");
                break;
        }
    }
    catch (Exception e)
    {
        // A missing argument or a failed command is printed, and the loop goes on to the next
        // line.
        Console.WriteLine($"error: {e.Message}");
    }
}
// Reached when input ends and ReadLine gives null; unloads the same way quit does.
await device.Unload(false);
return 0;

static string Describe(Call call) => $"call {call.HostId}: {call.State}, {call.Caller} -> {call.Called}, actions {call.Actions}";
