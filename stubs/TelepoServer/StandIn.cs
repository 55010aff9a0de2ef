// Stand-in Telepo server, not the real one: REST sign-in, contact info and lists, calls, hang-up and
// the call log, and the event WebSocket at /telepo, for the users in users.json. Tokens, sockets,
// calls and logs live in memory and are forgotten on restart. Setting: PingSeconds (default 15).
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TelepoServer
{
    public record DeviceEntry(string DeviceType, string SubType, bool CtiCapable, string Id);

    public record User(string Name, string Domain, string Password, string Firstname, string Lastname,
        string Company, string Number, DeviceEntry[] Devices)
    {
        public string Key => Name + "@" + Domain;
    }

    public record ActiveCall(string Id, User Caller, string CalleeNumber, User Callee, DateTime Start);

    public class StandIn
    {
        private readonly List<User> _users;
        private readonly ConcurrentDictionary<string, User> _tokens = new();
        private readonly ConcurrentDictionary<string, EventSocket> _sockets = new();
        private readonly ConcurrentDictionary<string, ActiveCall> _calls = new();
        private readonly ConcurrentDictionary<string, List<object>> _logs = new();
        private long _seqNum;

        public WebApplication App { get; }

        /// <summary>Every line the server printed, in order.</summary>
        public ConcurrentQueue<string> Printed { get; } = new();

        public StandIn(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            App = builder.Build();
            _users = JsonSerializer.Deserialize<List<User>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "users.json")),
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
            var pingInterval = TimeSpan.FromSeconds(double.Parse(App.Configuration["PingSeconds"] ?? "15", CultureInfo.InvariantCulture));

            App.UseWebSockets();
            App.Use((context, next) =>
            {
                context.Response.OnStarting(() =>
                {
                    Print($"{context.Request.Method} {context.Request.Path} -> {context.Response.StatusCode}");
                    return Task.CompletedTask;
                });
                return next();
            });

            App.MapPost("/rest/v1/mex/{domain}/{user}", (string domain, string user, HttpRequest request) =>
            {
                var found = _users.Find(u => u.Name == user && u.Domain == domain);
                var apis = request.Query["X-AllowedApi"].ToArray();
                if (found == null || request.Query["Authorization"] != Credential(found, string.Join(":", apis)))
                    return Results.Unauthorized();
                var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                _tokens[token] = found;
                return Results.Json(new { name = found.Firstname + " " + found.Lastname, token, baseUrl = $"{request.Scheme}://{request.Host}/", allowedApis = apis });
            });
            App.MapGet("/rest/v1/contact/info/{domain}/{user}/{contactDomain}", (string domain, string user, HttpRequest request) =>
                SignedIn(request, domain, user) is { } me ? Results.Json(ContactInfo(me)) : Results.Unauthorized());
            App.MapGet("/rest/v1/contact/internal/list/{domain}/{user}", (string domain, string user, HttpRequest request) =>
                SignedIn(request, domain, user) is { } me
                    ? Results.Json(new { contact = _users.Where(u => u.Domain == me.Domain).Select(ContactInfo) })
                    : Results.Unauthorized());
            App.MapGet("/rest/v1/call/{domain}/{user}/list/remote", (string domain, string user, HttpRequest request) =>
                SignedIn(request, domain, user) is { } me ? Results.Json(new { devices = new { device = me.Devices } }) : Results.Unauthorized());
            App.MapGet("/rest/v1/call/log/{domain}/{user}", (string domain, string user, HttpRequest request) =>
            {
                if (SignedIn(request, domain, user) is not { } me)
                    return Results.Unauthorized();
                var items = _logs.GetOrAdd(me.Key, _ => new List<object>());
                lock (items)
                    return Results.Json(new { communicationLog = new { flushCache = false, generatedAt = DateTimeOffset.UtcNow, hintCount = 0, historyItems = new { historyItem = items.ToArray() } } });
            });
            App.MapPost("/rest/v1/call/{domain}/{user}/{type}/", async (string domain, string user, string type, string callee, HttpRequest request) =>
            {
                if (SignedIn(request, domain, user) is not { } me)
                    return Results.Unauthorized();
                var call = new ActiveCall(Guid.NewGuid().ToString("N"), me, callee,
                    _users.Find(u => u.Domain == me.Domain && u.Number == callee), DateTime.UtcNow);
                _calls[call.Id] = call;
                await SendEvent(call, true, "CONNECTED", type);
                if (call.Callee != null)
                    await SendEvent(call, false, "INCOMING", "");
                return Results.Json(new { call = new { callId = call.Id } });
            });
            App.MapPost("/rest/v1/call/{domain}/{user}/hangup/{callId}", async (string domain, string user, string callId, HttpRequest request) =>
            {
                if (SignedIn(request, domain, user) is not { } me)
                    return Results.Unauthorized();
                if (!_calls.TryGetValue(callId, out var call) || (call.Caller != me && call.Callee != me) || !_calls.TryRemove(callId, out _))
                    return Results.NotFound();
                AddLogItem(call, true);
                await SendEvent(call, true, "RELEASED", "");
                if (call.Callee != null)
                {
                    AddLogItem(call, false);
                    await SendEvent(call, false, "RELEASED", "");
                }
                return Results.Ok();
            });
            App.Map("/telepo", context => EventConnection(context, pingInterval));
        }

        /// <summary>The callee picks the call up on a phone of theirs, as a person would at the desk.</summary>
        public Task Answer(string callId) =>
            SendEvent(_calls[callId], false, "CONNECTED", "");

        private void Print(string line)
        {
            Printed.Enqueue(line);
            Console.WriteLine(line);
        }

        private static string Md5(string text) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

        private static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        /// <summary>The credential that the user's client must send for the APIs asked for.</summary>
        private static string Credential(User user, string apis)
        {
            var passHash = Md5(user.Name + ":" + user.Domain + ":" + user.Password);
            var digest = "uc" + Md5(user.Name + ":" + apis + ":" + passHash) + ":" + user.Name + ":" + apis;
            return "Basic " + Base64(user.Domain) + "-base64-" + Base64(digest);
        }

        /// <summary>The user of the path, when the request's token was handed to that user.</summary>
        private User SignedIn(HttpRequest request, string domain, string user) =>
            _tokens.TryGetValue(request.Query["Authorization"].ToString(), out var found) && found.Name == user && found.Domain == domain ? found : null;

        private static object ContactInfo(User user) =>
            new { id = user.Key, firstname = user.Firstname, lastname = user.Lastname, company = user.Company, preferredNumber = user.Number };

        private void AddLogItem(ActiveCall call, bool toCaller)
        {
            var remoteUser = toCaller ? call.Callee : call.Caller;
            var remoteNumber = toCaller ? call.CalleeNumber : call.Caller.Number;
            var items = _logs.GetOrAdd((toCaller ? call.Caller : call.Callee).Key, _ => new List<object>());
            lock (items)
                items.Insert(0, new
                {
                    itemId = call.Id,
                    itemType = toCaller ? "CallOut" : "Missed",
                    remoteParty = new { displayName = remoteUser == null ? remoteNumber : remoteUser.Firstname + " " + remoteUser.Lastname, number = remoteNumber, contactId = remoteUser?.Key ?? "" },
                    isSeen = false,
                    startTime = call.Start,
                    duration = toCaller ? (int)(DateTime.UtcNow - call.Start).TotalSeconds : 0
                });
        }

        /// <summary>Sends a call event to one side of the call, when that side has an event connection.</summary>
        private async Task SendEvent(ActiveCall call, bool toCaller, string state, string deviceType)
        {
            var to = toCaller ? call.Caller : call.Callee;
            if (!_sockets.TryGetValue(to.Key, out var socket))
                return;
            var remote = toCaller ? call.Callee : call.Caller;
            var json = JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["seq_num"] = Interlocked.Increment(ref _seqNum),
                ["call_id"] = call.Id,
                ["branch_id"] = call.Id + "-" + to.Name,
                ["timestamp"] = DateTime.UtcNow.ToString("o"),
                ["state"] = state,
                ["termination-reason"] = "",
                ["direction"] = toCaller ? "OUTBOUND" : "INBOUND",
                ["local_email"] = to.Key,
                ["local_user_id"] = to.Key,
                ["local_number"] = "sip:" + (toCaller ? call.Caller.Number : call.CalleeNumber) + "@" + to.Domain,
                ["device_type"] = deviceType,
                ["remote_email"] = remote?.Key ?? "",
                ["remote_user_id"] = remote?.Key ?? "",
                ["remote_number"] = "sip:" + (toCaller ? call.CalleeNumber : call.Caller.Number) + "@" + to.Domain
            });
            Print($"event to {to.Key}: {json}");
            await socket.Send(json);
        }

        /// <summary>
        /// The first message logs in; then pings go out at the interval and the replies are printed.
        /// </summary>
        private async Task EventConnection(HttpContext context, TimeSpan pingInterval)
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                return;
            }
            using var webSocket = await context.WebSockets.AcceptWebSocketAsync();
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, App.Lifetime.ApplicationStopping);
            var socket = new EventSocket(webSocket);
            var login = JsonSerializer.Deserialize<Dictionary<string, string>>(await socket.Receive(stop.Token) ?? "{}");
            var user = _users.Find(u => u.Key == login.GetValueOrDefault("Username") && u.Password == login.GetValueOrDefault("Password"));
            if (user != null)
            {
                _sockets[user.Key] = socket;
                Print($"event connection of {user.Key}");
            }
            await socket.Send(JsonSerializer.Serialize(new { Success = user != null, Authorized = user != null }));
            if (user == null)
                return;
            var pings = Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        await Task.Delay(pingInterval, stop.Token);
                        await socket.Send("{\"ping\":true}");
                    }
                }
                catch (OperationCanceledException)
                {
                }
            });
            for (string text; (text = await socket.Receive(stop.Token)) != null;)
                Print($"from {user.Key}: {text}");
            _sockets.TryRemove(new KeyValuePair<string, EventSocket>(user.Key, socket));
            stop.Cancel();
            await pings;
            if (webSocket.State == WebSocketState.CloseReceived)
                await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            Print($"event connection of {user.Key} closed");
        }

        /// <summary>One event connection; sends are serialized, and a send on a dead socket is dropped.</summary>
        private sealed class EventSocket(WebSocket socket)
        {
            private readonly SemaphoreSlim _gate = new(1, 1);

            public async Task Send(string text)
            {
                await _gate.WaitAsync();
                try
                {
                    if (socket.State == WebSocketState.Open)
                        await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                catch (WebSocketException)
                {
                }
                finally
                {
                    _gate.Release();
                }
            }

            /// <summary>The next text message, or null once the socket closes or the server stops.</summary>
            public async Task<string> Receive(CancellationToken token)
            {
                var buffer = new byte[4096];
                using var text = new MemoryStream();
                try
                {
                    ValueWebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(buffer.AsMemory(), token);
                        if (result.MessageType == WebSocketMessageType.Close)
                            return null;
                        text.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);
                }
                catch (Exception e) when (e is OperationCanceledException or WebSocketException)
                {
                    return null;
                }
                return Encoding.UTF8.GetString(text.ToArray());
            }
        }
    }
}
