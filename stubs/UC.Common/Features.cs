// Stand-in of the host framework (UC.Common): device features, calls and the call hub.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UC.Common.Contacts;
using UC.Common.Device.Features.Telephony;

namespace UC.Common.Device.Features
{
    public abstract class DeviceFeature<T> : IFeature where T : DeviceBase
    {
        protected DeviceFeature(T device)
        {
            Device = device;
        }

        public T Device { get; }
    }

    public class Peer
    {
    }

    public class MonitorResult
    {
    }

    public abstract class PeerFeature<T> : DeviceFeature<T>, IDisposable where T : DeviceBase
    {
        protected PeerFeature(T device) : base(device)
        {
        }

        protected abstract Task<MonitorResult> InnerMonitorPeer(Peer peer);
        protected abstract Task InnerUnmonitorPeer(Peer peer);
        public abstract Task<Peer[]> FetchPeers();
        public abstract Task<Peer> FetchPeerById(string id);

        public virtual void Dispose()
        {
        }
    }

    public class CallHistoryItem
    {
        public CallHistoryItem(string id)
        {
            Id = id;
        }

        public string Id { get; }
        public CallDirection Direction { get; set; }
        public bool IsAnswered { get; set; }
        public TimeSpan Duration { get; set; }
        public DateTime StartTimeUtc { get; set; }
        public Contact CallerContact { get; set; }
        public Contact CalledContact { get; set; }
    }

    public abstract class CallHistoryFeature<T> : DeviceFeature<T> where T : DeviceBase
    {
        protected CallHistoryFeature(T device) : base(device)
        {
        }

        public abstract Task<CallHistoryItem[]> FetchCallHistory();
    }

    public enum CallState
    {
        Unknown,
        Offered,
        Connected,
        Held
    }

    [Flags]
    public enum CallAction
    {
        Hangup = 1,
        HoldResume = 2,
        Split = 4,
        Conference = 8,
        LeaveConference = 16,
        DirectTransfer = 32,
        InitiateConference = 64,
        Redial = 128
    }

    public class CallUpdateInfo
    {
        public CallUpdateInfo(string hostId, CallState state)
        {
            HostId = hostId;
            State = state;
        }

        public string HostId { get; }
        public CallState State { get; }
        public Contact Caller { get; set; }
        public Contact Called { get; set; }
    }

    public interface ITelephonyFeature : IFeature
    {
        Call CreateCall(CallUpdateInfo info);
    }

    public class Call
    {
        public Call(ITelephonyFeature parent, CallUpdateInfo info)
        {
            HostId = info.HostId;
            Update(info);
        }

        public string HostId { get; }
        public CallState State { get; private set; }
        public Contact Caller { get; private set; }
        public Contact Called { get; private set; }

        /// <summary>The host offers every action; a device narrows them.</summary>
        public virtual CallAction Actions => CallAction.Hangup | CallAction.HoldResume | CallAction.Split |
            CallAction.Conference | CallAction.LeaveConference | CallAction.DirectTransfer |
            CallAction.InitiateConference | CallAction.Redial;

        internal void Update(CallUpdateInfo info)
        {
            State = info.State;
            Caller = info.Caller;
            Called = info.Called;
        }
    }

    /// <summary>
    /// The calls of one telephony feature, keyed by host id.
    /// </summary>
    public class CallHub
    {
        private readonly ITelephonyFeature _feature;
        private readonly List<Call> _calls = new List<Call>();

        public CallHub(ITelephonyFeature feature)
        {
            _feature = feature;
        }

        /// <summary>Raised with the call that was added, updated or removed.</summary>
        public event EventHandler<Call> CallChanged;

        public Call[] Calls
        {
            get
            {
                lock (_calls)
                    return _calls.ToArray();
            }
        }

        public void UpdateCall(CallUpdateInfo info)
        {
            Call call;
            lock (_calls)
            {
                call = _calls.Find(c => c.HostId == info.HostId);
                if (call == null)
                    _calls.Add(call = _feature.CreateCall(info));
                else
                    call.Update(info);
            }
            CallChanged?.Invoke(this, call);
        }

        public void RemoveCallByHostId(string hostId)
        {
            Call call;
            lock (_calls)
            {
                call = _calls.Find(c => c.HostId == hostId);
                _calls.Remove(call);
            }
            if (call != null)
                CallChanged?.Invoke(this, call);
        }
    }
}

namespace UC.Common.Device.Features.Telephony
{
    public class PreparedNumber
    {
        public PreparedNumber(string dialString)
        {
            DialString = dialString;
        }

        public string DialString { get; }
    }

    public class DialingEndpoint
    {
    }

    public abstract class TelephonyFeature<T> : DeviceFeature<T>, ITelephonyFeature where T : DeviceBase
    {
        protected TelephonyFeature(T device) : base(device)
        {
            CallHub = new CallHub(this);
        }

        public CallHub CallHub { get; }

        public abstract Call CreateCall(CallUpdateInfo info);

        /// <summary>Called by the host to place a call.</summary>
        public Task<Call> MakeCall(PreparedNumber destination, DialingEndpoint dialingEndpoint) =>
            InnerMakeCallAsync(destination, dialingEndpoint);

        protected abstract Task<Call> InnerMakeCallAsync(PreparedNumber destination, DialingEndpoint dialingEndpoint, string origin = null);
        public abstract Task<Call> FeatureCall(PreparedNumber destination, DialingEndpoint dialingEndpoint);
        public abstract Task<Call> PickupCall(PreparedNumber destination, DialingEndpoint dialingEndpoint);
        protected abstract Task InnerAnswer(Call call, DialingEndpoint dialingEndpoint);
        public abstract Task Hangup(Call call);
        public abstract Task Hold(Call call);
        protected abstract Task InnerUnhold(Call call);
        public abstract Task Deflect(Call call, PreparedNumber destination);
        public abstract Task TransferComplete(Call heldcall, Call call);
        public abstract Task Conference(Call heldcall, Call call);
    }
}
