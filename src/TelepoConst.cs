namespace Device.Telepo
{
    /// <summary>
    /// Names on the wire: call event states and direction as the event connection spells them,
    /// history item types and device types as the REST service does.
    /// </summary>
    public static class TelepoConst
    {
        public const char SpaceChar = ' ';

        public const string CallStateReleased = "RELEASED";
        public const string CallStateConnected = "CONNECTED";
        public const string CallStateIncoming = "INCOMING";
        public const string CallDirectionOutbound = "OUTBOUND";

        public const string HistoryItemTypeCallOut = "CallOut";
        public const string HistoryItemTypeMissed = "Missed";

        public const string DevicePremium = "HardPhone";
    }
}
