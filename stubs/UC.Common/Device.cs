// Stand-in of the host framework (UC.Common): the device base class and the host side that drives
// it (load, keep-alive passes on a timer, unload).
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using UC.Common.Contacts;
using UC.Common.Logging;

namespace UC.Common.Device
{
    public enum TelephonyProvider
    {
        TELEPO = 100
    }

    public enum DeviceType
    {
        Lync = 1
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DeviceDescriptionAttribute : Attribute
    {
        public DeviceDescriptionAttribute(string name)
        {
        }

        public DeviceType DeviceType { get; set; }
    }

    public enum HookState
    {
        HookOnhookhook,
        HookOnnhookdirect,
        HookOffnormal
    }

    public enum FeatureType
    {
        Calls,
        CallHistory,
        Peers
    }

    public interface IFeature
    {
    }

    public class DeviceLoadInfo
    {
        public string Host { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
    }

    public class KeepAliveState
    {
        public KeepAliveState(object initialState)
        {
            InitialState = initialState;
        }

        public object InitialState { get; }
    }

    public abstract class DeviceBase
    {
        /// <summary>Seconds between keep-alive passes, from the environment; 30 when unset.</summary>
        public const string KeepAliveSetting = "UC_KEEPALIVE_SECONDS";

        private object _loadState;
        private Timer _timer;

        protected DeviceBase(DeviceType type)
        {
        }

        public bool IsReady { get; private set; }
        public HookState HookState { get; private set; }
        public event EventHandler ReadyStateChanged;

        public Contact OwnerContactInt { get; protected set; }
        public Contact OwnerContactExt { get; protected set; }

        public abstract IFeature GetFeature(FeatureType type);
        protected abstract Task<object> InnerLoad(DeviceLoadInfo cfg);
        protected abstract Task InnerUnload(bool reset);
        protected abstract Task KeepAliveProc(KeepAliveState arg);

        public Contact CreateContact(ContactInfo info) => new Contact(info);

        protected void ReadyState(bool ready, HookState hookState)
        {
            if (IsReady == ready && HookState == hookState)
                return;
            IsReady = ready;
            HookState = hookState;
            ReadyStateChanged?.Invoke(this, EventArgs.Empty);
        }

        public async Task Load(DeviceLoadInfo info)
        {
            _loadState = await InnerLoad(info);
            await KeepAlive();
            var seconds = double.Parse(Environment.GetEnvironmentVariable(KeepAliveSetting) ?? "30", CultureInfo.InvariantCulture);
            _timer = new Timer(_ => _ = KeepAlive(), null, TimeSpan.FromSeconds(seconds), TimeSpan.FromSeconds(seconds));
        }

        /// <summary>
        /// One keep-alive pass, as the timer runs it; a failed pass is logged and the next one
        /// tries again.
        /// </summary>
        public async Task KeepAlive()
        {
            try
            {
                await KeepAliveProc(new KeepAliveState(_loadState));
            }
            catch (Exception e)
            {
                Logger.Exception(e, nameof(KeepAlive), GetType().Name);
            }
        }

        public Task Unload(bool reset)
        {
            _timer?.Dispose();
            _timer = null;
            return InnerUnload(reset);
        }
    }
}
