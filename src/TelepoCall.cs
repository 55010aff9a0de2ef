using UC.Common;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Extensions;

namespace Device.Telepo
{
    /// <summary>
    /// Narrows the base call's actions for this platform; every other call behaviour is inherited
    /// from Call unchanged.
    /// </summary>
    public class TelepoCall : Call
    {
        /// <summary>
        /// Construction is limited to this assembly and subclasses, so calls come from the
        /// telephony feature.
        /// </summary>
        protected internal TelepoCall(ITelephonyFeature parent, CallUpdateInfo info) : base(parent, info) { }

        //THIS LIST WILL CHANGE WITH DATA FROM FUTURE TELEPO BUILDS
        //Telepo device does not currently support the following actions
        public override CallAction Actions => base.Actions 
            & ~CallAction.HoldResume 
            & ~CallAction.Split
            & ~CallAction.Conference
            & ~CallAction.LeaveConference
            & ~CallAction.DirectTransfer
            & ~CallAction.InitiateConference
            & ~CallAction.Redial;
    }
}
