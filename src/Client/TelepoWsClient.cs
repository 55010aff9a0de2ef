using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Threading.Tasks;
using Device.Telepo.Client.WsDTO;
using UC.Common.Extensions;
using UC.Common.Logging;
using Websocket.Client;

namespace Device.Telepo.Client
{
    public partial class TelepoWsClient : IDisposable
    {
        /// <summary>
        /// Milliseconds that SendForResult waits for the reply.
        /// </summary>
        public const int PendingWaitTimeout = 5000;

        public const string DefaultUrl = "wss://wsproxy.example/telepo";

        private readonly WebsocketClient _wsClient;

        /// <summary>
        /// Message handler delegate for incoming non-responses from the telepo service - typically events 
        /// </summary>
        public delegate void OnMessageDelegate(object obj);
        private OnMessageDelegate _messageHandler;
         
        /// <summary>
        /// Responses may be asyncronous. We need some way to look up the waiting request to match the correct response.
        /// We will assume that there is only one in-flight request of each type in order to simplify the matching process
        /// in the absence of an explicit request identifier. There have been instances where the same command is resent
        /// rapidly and the responses are returned out of order. Use of a concurrent dictionary ensures the data
        /// remains consistent in this case.
        /// </summary>
        private readonly ConcurrentDictionary<Type, TaskCompletionSource<object>> _pendingRequests =
            new ConcurrentDictionary<Type, TaskCompletionSource<object>>();

        public TelepoWsClient(string url = DefaultUrl)
        {
            // Reconnection stays off so a dropped socket is not silently reopened without a fresh
            // login through Connect.
            _wsClient = new WebsocketClient(new Uri(url))
            {
                IsReconnectionEnabled = false
            };

            // Subscribed before any start, so no message received after StartOrFail is missed.
            _wsClient.MessageReceived.Subscribe(OnMessageReceived);
        }

        /// <summary>
        /// Order matters: the first type that deserializes wins, so a loosely matching type placed
        /// earlier would capture messages meant for a later one.
        /// </summary>
        private static readonly Type[] SupportedMessageTypes =
        {
            typeof(PingResponseDto),
            typeof(AuthenticationResponseDto),
            typeof(CallEventDto)
        };

        /// <summary>
        /// Returns false with obj null when no supported type accepts the text, including empty
        /// input.
        /// </summary>
        private static bool TryParseMessage(string value, out object obj)
        {
            foreach (var type in SupportedMessageTypes)
            {
                if (value.TryDeserializeJson(type, out obj))
                {
                    return true;
                }
            }

            obj = null;
            return false;
        }

        private void OnMessageReceived(ResponseMessage msg)
        {
            // Only the text payload is used; binary frames reach the parser as a null Text.
            OnMessageReceived(msg.Text);
        }

        private void OnMessageReceived(string value)
        {
            if (!TryParseMessage(value, out var obj))
            {
                Logger.Debug($"Unknown Message Type RX: {value}");
                return;
            }
            
            // Pings are answered off the receive thread and never reach pending requests or the
            // handler.
            if (obj is PingResponseDto)
            {
                Task.Run(Pong);
                return;
            }

            // Should always find something for this event type if it was a response
            if (_pendingRequests.TryRemove(obj.GetType(), out var tcs))
            {
                // Update asynchronous-await variables to return response to original caller
                tcs.SetResult(obj);
            }
            else
            {
                // Anything not awaited by a request, such as call events, goes to the handler;
                // with no handler set it is dropped.
                _messageHandler?.Invoke(obj);
            }
        }

        public Uri Url => _wsClient.Url;

        /// <summary>
        /// May be set or replaced at any time; the current value is read per message.
        /// </summary>
        public OnMessageDelegate MessageHandler
        {
            get => _messageHandler;
            set => _messageHandler = value;
        }

        /// <summary>
        /// The socket must be started before the login request, since SendForResult waits for the
        /// reply over this stream.
        /// </summary>
        public async Task Connect(string server,
            string user, string password, string domain)
        {
            // Opens the stream onto the service
            await _wsClient.StartOrFail();            

            // The username is sent as user@domain, e.g. user "alice", domain "corp" gives
            // "alice@corp".
            var result = await SendForResult<AuthenticationResponseDto>(new ConnectRequestDto
                         {
                             Username = user + "@" + domain,
                             Password = password,
                             Provider = server,
                             Type = "Command"
                         });
            // A failed login throws but leaves the socket open; callers should Disconnect or
            // Dispose.
            if (result.Success == false)
            {
                throw new Exception("Login failed");
            }
        }

        /// <summary>
        /// Sends the request and waits for the reply of type T, which OnMessageReceived hands over
        /// through _pendingRequests.
        /// </summary>
        private async Task<T> SendForResult<T>(object request)
        {
            var tcs = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pendingRequests[typeof(T)] = tcs;
            await Send(request);
            if (await Task.WhenAny(tcs.Task, Task.Delay(PendingWaitTimeout)) != tcs.Task)
            {
                _pendingRequests.TryRemove(typeof(T), out _);
                throw new TimeoutException("No reply of type " + typeof(T).Name);
            }
            return (T)await tcs.Task;
        }

        public Task Pong()
        {
            return Send(new PingRequestDto());
        }

        /// <summary>
        /// Serializes with default Newtonsoft settings, so the JsonProperty names on each DTO set
        /// the wire format; the send is queued and the task completes at once.
        /// </summary>
        public Task Send(object obj)
        {
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(obj);

            _wsClient.Send(json);

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _wsClient?.Dispose();
        }

        public Task Disconnect()
        {
            // Without a client this completes at once instead of throwing.
            return _wsClient?.Stop(WebSocketCloseStatus.NormalClosure, "Disconnecting due to Client Request") ?? Task.CompletedTask;
        }
    }
}
