/*
 * Connects a device to a Telepo service through a REST client and a websocket client, which share
 * one state object held in an AsyncLocked wrapper. InnerLoad builds the connection settings, and
 * KeepAliveProc passes them to Connect and then sends a contact-info request. Any failure there
 * runs Disconnect and rethrows. Connect creates the state only when none is held: it
 * authenticates, opens the websocket, sets the owner contacts and reports ready. Disconnect closes
 * and disposes the state and then clears it. The feature classes run their REST calls against the
 * current state, and websocket call events become CallHub updates.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Device.Telepo.Client;
using Device.Telepo.Client.RestDTO;
using Device.Telepo.Client.WsDTO;
using UC.Common;
using UC.Common.Branding;
using UC.Common.Contacts;
using UC.Common.Core;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Device.Features.Telephony;
using UC.Common.Extensions;
using UC.Common.Logging;
using UC.Common.Misc;

namespace Device.Telepo
{
    [DeviceDescription("Telepo", DeviceType = (DeviceType)(TelephonyProvider.TELEPO))]
    public class TelepoDevice : DeviceBase, IDisposable
    {
        /// <summary>
        /// Settings captured by InnerLoad and cast back from the keep-alive initial state in
        /// KeepAliveProc; Host starts at the default URL resource.
        /// </summary>
        private class TelepoDeviceLoadState
        {
            public string Host {get;set;} = ResStrings.Current.TelepoDefaultUrl;
            public string Username {get;set;}
            public string Password {get;set;}
            public string Domain {get;set;}
        }
        
        /// <summary>
        /// Owns both clients once a connection has fully succeeded; Dispose releases the websocket
        /// client before the REST client.
        /// </summary>
        private class TelepoDeviceState : IDisposable
        {
            public TelepoDeviceState(TelepoDeviceLoadState loadState, TelepoRestClient restClient, TelepoWsClient wsClient)
            {
                LoadState = loadState;
                RestClient = restClient;
                WsClient = wsClient;
            }
            public TelepoDeviceLoadState LoadState { get; }
            public TelepoRestClient RestClient { get; }
            public TelepoWsClient WsClient { get; }

            /// <summary>
            /// Exceptions from closing the websocket are discarded, so the caller always reaches
            /// its dispose step afterwards.
            /// </summary>
            public async Task Disconnect()
            {
                try
                {
                    await WsClient.Disconnect();
                }
                catch
                {
                    /* ignored */
                }
            }

            public void Dispose()
            {
                WsClient?.Dispose();
                RestClient?.Dispose();
            }
        }

        private class TelepoPeerFeature : PeerFeature<TelepoDevice>
        {
            public TelepoPeerFeature(TelepoDevice device) : base(device)
            {
            }

            protected override Task<MonitorResult> InnerMonitorPeer(Peer peer) => throw new NotImplementedException();

            protected override Task InnerUnmonitorPeer(Peer peer) => throw new NotImplementedException();

            public override Task<Peer[]> FetchPeers()
            {
                // The callback receives the state currently held by the device's mutex, the same
                // object Connect and Disconnect replace.
                return Device.mutex.ReaderLockForResult(async state =>
                {
                    await state.RestClient.GetContactList();
                    return new Peer[] {};
                });
            }

            public override Task<Peer> FetchPeerById(string id) => throw new NotImplementedException();
        }

        private class TelepoCallHistoryFeature : CallHistoryFeature<TelepoDevice>
        {
            public TelepoCallHistoryFeature(TelepoDevice device) : base(device)
            {
            }

            public override Task<CallHistoryItem[]> FetchCallHistory()
            {
                return Device.mutex.ReaderLockForResult(async state =>
                {
                    var communicationLog = await state.RestClient.GetCommunicationLog();
                    // Each service history entry becomes one CallHistoryItem, in the order the
                    // service returned them.
                    return communicationLog.CommunicationLog.HistoryItems.HistoryItem.Select(ToCallHistoryItem).ToArray();
                });
            }

            private CallHistoryItem ToCallHistoryItem(CommunicationLogDto.HistoryItemDto h)
            {
                // Direction is Out only when the item type matches the call-out constant ignoring
                // case; every other type, missed included, counts as In.
                var direction = h.ItemType.Equals(TelepoConst.HistoryItemTypeCallOut, StringComparison.OrdinalIgnoreCase) ? UC.Common.CallDirection.Out : UC.Common.CallDirection.In;
                // Only an incoming missed item is unanswered: a missed type gives In with
                // IsAnswered false, and a call-out type gives Out with IsAnswered true.
                var isAnswered = !(direction == UC.Common.CallDirection.In &&
                    h.ItemType.Equals(TelepoConst.HistoryItemTypeMissed, StringComparison.OrdinalIgnoreCase));

                var remote = Device.CreateContact(new ContactInfo(h.RemoteParty.Number, h.RemoteParty.DisplayName));
                // For outgoing items the owner is the caller and the remote party is called; for
                // incoming items the roles swap.
                var caller = direction == UC.Common.CallDirection.Out ? Device.OwnerContactInt : remote;
                var called = direction == UC.Common.CallDirection.Out ? remote : Device.OwnerContactInt;

                return new CallHistoryItem(h.ItemId)
                {
                    Direction = direction,
                    IsAnswered = isAnswered,
                    Duration = TimeSpan.FromSeconds(h.Duration),
                    StartTimeUtc = h.StartTime.ToUniversalTime(),
                    CalledContact = called,
                    CallerContact = caller
                };
            }

        }

        private class TelepoCallFeature : TelephonyFeature<TelepoDevice>
        {
            public TelepoCallFeature(TelepoDevice device) : base(device)
            {
            }

            public override Call CreateCall(CallUpdateInfo info)
            {
                return new TelepoCall(this, info);
            }

            protected override Task<Call> InnerMakeCallAsync(PreparedNumber destination, DialingEndpoint dialingEndpoint, string origin = null)
            {
                return Device.mutex.ReaderLockForResult(async state =>
                {
                    // Chooses the device to dial from: premium if any listed device reports that
                    // type ignoring case, otherwise the first device's type if it is non-empty,
                    // otherwise still premium. For example, devices [Mobile, Desk] give Mobile,
                    // and an empty list gives premium.
                    var remotes = await state.RestClient.GetCallRemoteList();
                    var deviceType = TelepoConst.DevicePremium;
                    if (!remotes.Devices.Device.ToEnumerableWithNullCheck().Any(d => d.DeviceType.Equals(TelepoConst.DevicePremium, StringComparison.OrdinalIgnoreCase)))
                    {
                        var firstDeviceType = remotes.Devices.Device.ToEnumerableWithNullCheck().Select(d => d.DeviceType).FirstOrDefault();
                        if (!firstDeviceType.IsNullOrEmpty())
                            deviceType = firstDeviceType;
                    }
                    await state.RestClient.MakeCall(destination.DialString, deviceType);
                    
                    // No Call object is returned here; call state reaches CallHub only through
                    // WsMessageHandler.
                    return (Call)null;
                });
            }

            public override Task<Call> FeatureCall(PreparedNumber destination, DialingEndpoint dialingEndpoint) =>
                throw new NotImplementedException();

            public override Task<Call> PickupCall(PreparedNumber destination, DialingEndpoint dialingEndpoint) =>
                throw new NotImplementedException();

            protected override Task InnerAnswer(Call call, DialingEndpoint dialingEndpoint) =>
                throw new NotImplementedException();

            public override Task Hangup(Call call)
            {
                // Sends the call's HostId to the REST hangup request under the mutex's reader
                // lock.
                return Device.mutex.ReaderLock(state => state.RestClient.Hangup(call.HostId));
            }

            public override Task Hold(Call call) => throw new NotImplementedException();

            protected override Task InnerUnhold(Call call) => throw new NotImplementedException();

            public override Task Deflect(Call call, PreparedNumber destination) => throw new NotImplementedException();

            public override Task TransferComplete(Call heldcall, Call call) => throw new NotImplementedException();

            public override Task Conference(Call heldcall, Call call) => throw new NotImplementedException();

            /// <summary>
            /// A released event removes the call by its id and stops there. Connected events map to
            /// Connected. Incoming events map to Offered unless SeqNum is 1. Any other state, and
            /// an incoming event with SeqNum 1, is ignored.
            /// </summary>
            internal void WsMessageHandler(CallEventDto e)
            {
                if (e.State == TelepoConst.CallStateReleased)
                {
                    CallHub.RemoveCallByHostId(e.CallId);
                    return;
                }

                var isOutgoing = e.Direction == TelepoConst.CallDirectionOutbound;
                var state = CallState.Unknown;

                switch (e.State)
                {
                    case TelepoConst.CallStateConnected:
                        // A connected event maps to Connected for outgoing and incoming calls alike.
                        state = CallState.Connected;
                        break;
                    case TelepoConst.CallStateIncoming when e.SeqNum != 1:
                        state = CallState.Offered;
                        break;
                    default:
                        return;
                }

                var localNumber = StripSipPrefix(e.LocalNumber);
                var remoteNumber = StripSipPrefix(e.RemoteNumber);

                // The local number is the caller for outbound events and the called party for
                // inbound ones.
                var caller = isOutgoing ? localNumber : remoteNumber;
                var called = isOutgoing ? remoteNumber : localNumber;

                var callerContact = Device.CreateContact(new ContactInfo(caller, null));
                var calledContact = Device.CreateContact(new ContactInfo(called, null));

                CallHub.UpdateCall(new CallUpdateInfo(e.CallId, state) { Called = calledContact, Caller = callerContact });
            }

            private static string StripSipPrefix(string sip)
            {
                // Removes a case-insensitive "sip:" prefix, keeps the text before "@", and turns
                // lowercase "%2b" into "+". For example, "sip:%2b4612345@host" becomes "+4612345".
                // An uppercase "%2B" is left as is, because string.Replace is case-sensitive.
                return sip.StripPrefix("sip:", StringComparison.OrdinalIgnoreCase).SplitLeft("@").Replace("%2b", "+");
            }

        }
        

        private readonly TelepoCallFeature calls;
        private readonly TelepoPeerFeature peers;
        private readonly TelepoCallHistoryFeature callHistory;
        /// <summary>
        /// Holds the shared connection state, which is null while disconnected; UpdateObject swaps
        /// it and the features read it through the reader lock.
        /// </summary>
        private readonly AsyncLocked<TelepoDeviceState> mutex = new AsyncLocked<TelepoDeviceState>();
        public TelepoDevice() : base((DeviceType)(TelephonyProvider.TELEPO))
        {
            calls = new TelepoCallFeature(this);
            peers = new TelepoPeerFeature(this);
            callHistory = new TelepoCallHistoryFeature(this);
        }

        public override IFeature GetFeature(FeatureType type)
        {
            switch (type)
            {
                case FeatureType.Peers: return peers;
                case FeatureType.CallHistory: return callHistory;
                case FeatureType.Calls: return calls;      
                // Feature types not handled here return null.
                default: return null;
            }
        }

        protected override async Task KeepAliveProc(KeepAliveState arg)
        {
            try
            {
              // Connect leaves an existing state untouched, so on repeated passes only the
              // contact-info request probes the connection.
              await Connect(arg.InitialState.Cast<TelepoDeviceLoadState>());
              await mutex.ReaderLock(state => state.RestClient.GetContactInfo());
            }
            catch (Exception)
            {
                // Any failure tears the connection down with the on-hook-direct state and
                // rethrows, so the base class still sees the error.
                await Disconnect(HookState.HookOnnhookdirect);
                throw;
            }
        }

        private Task Disconnect(HookState hookState)
        {
            // Returning null clears the held state, which is what lets Connect build a new
            // one later.
            async Task<TelepoDeviceState> NextState(TelepoDeviceState state)
            {
                try
                {
                    // The state is null when nothing is connected; then there is nothing to close
                    // or dispose.
                    await (state?.Disconnect() ?? Task.CompletedTask);
                }
                catch (Exception exc)
                {
                    Logger.Exception(exc, "Disconnect","Telepo");
                } finally {
                    state?.Dispose();
                    // Not-ready is reported in every case, even when closing the websocket failed.
                    ReadyState(false, hookState);
                }
                return null;
            }
            return mutex.UpdateObject(NextState);
        }

        private Task Connect(TelepoDeviceLoadState loadState)
        {
            async Task<TelepoDeviceState> NextState(TelepoDeviceState state)
            {
                // Already connected: the held state is returned unchanged.
                if (state != null)
                    return state;
                ContactInfoDto info = null;
                TelepoRestClient rest = null;
                try
                {
                    // With no stored token, a pass authenticates and fetches contact info, and any
                    // failure escapes to the catch below. With a stored token, a failed fetch
                    // clears the shared token and disposes the client, and the next pass builds a
                    // new client from the cleared token.
                    while (info == null)
                    {
                        rest = new TelepoRestClient(TelepoProvider.AccessToken, loadState.Host)
                        {
                            User = loadState.Username,
                            Password = loadState.Password,
                            Domain = loadState.Domain
                        };
                        if (rest.Token.IsNullOrEmpty())
                        {
                            await rest.Authenticate();
                            info = await rest.GetContactInfo();
                        }
                        else
                        {
                            try
                            {
                                info = await rest.GetContactInfo();
                            }
                            catch
                            {
                                // Stored token is rejected: authenticate again on the next pass
                                TelepoProvider.AccessToken = string.Empty;
                                rest.Dispose();
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    // On failure the last REST client is disposed and the error rethrown; the
                    // mutex keeps a null state.
                    Logger.Exception(exc, "Connect","Telepo");
                    rest?.Dispose();
                    throw;
                }

                var ws = new TelepoWsClient(Url.Value)
                {
                    MessageHandler = WsMessageHandler
                };
                try
                {
                    await ws.Connect(new Uri(loadState.Host).Host, loadState.Username, loadState.Password, loadState.Domain);
                }
                catch (Exception exc)
                {
                    // No state object will own either client, so both are disposed here.
                    Logger.Exception(exc, "Connect","Telepo");
                    ws.Dispose();
                    rest.Dispose();
                    throw;
                }

                // The display name joins first and last name with the separator and then trims, so
                // a missing last name leaves no trailing space. The internal contact also carries
                // the company as department; the external one has only the number and name.
                OwnerContactInt = CreateContact(new ContactInfo
                    {Tel = info.PreferredNumber, DisplayName = (info.Firstname + TelepoConst.SpaceChar + info.Lastname).Trim(), InternalInfo = new ContactInfo.InternalContactInfo{ Department = info.Company }});
                OwnerContactExt = CreateContact(new ContactInfo(info.PreferredNumber,
                    (info.Firstname + TelepoConst.SpaceChar + info.Lastname).Trim()));
                // Ready is reported only after both clients have connected, and the returned
                // object becomes the state the mutex holds.
                ReadyState(true, HookState.HookOffnormal);
                return new TelepoDeviceState(loadState, rest, ws);
            }
            return mutex.UpdateObject(NextState);
        }

        /// <summary>
        /// Static and lazy: read from branding once on first use and then shared by every
        /// TelepoDevice instance.
        /// </summary>
        private static readonly Lazy<string> Url = new Lazy<string>(() => Branding.Current.GetString(ResStrings.Current.TelepoVersionUrl));

        protected override Task<object> InnerLoad(DeviceLoadInfo cfg)
        {
            return Task.FromResult<object>(new TelepoDeviceLoadState
            {
                Host = cfg.Host.IsNullOrEmpty() ? ResStrings.Current.TelepoDefaultUrl : cfg.Host, 
                Username = cfg.Username,
                Password = cfg.Password,
                Domain = cfg.Domain
            });
        }

        protected override Task InnerUnload(bool reset)
        {
            // Unload always disconnects with the on-hook state, whatever the value of reset.
            return Disconnect(HookState.HookOnhookhook);
        }

        private void WsMessageHandler(object e)
        {
            // Ping responses are answered with Pong, call events go to the call feature, and other
            // message types are ignored.
            if (e is PingResponseDto)
            {
                // Run in background to avoid blocking the receive thread while waiting for mutex
                Task.Run(() => mutex.ReaderLock(state => state.WsClient.Pong()));
             }
            else if (e is CallEventDto cde)
            {
                calls.WsMessageHandler(cde);
            }
        }

        public void Dispose()
        {
            // Releases only the peer feature; the connection state is released through Disconnect,
            // from InnerUnload or a failed keep-alive.
            peers?.Dispose();
        }

    }
}
