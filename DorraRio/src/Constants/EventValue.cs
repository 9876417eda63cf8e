/*
 * String values that the event classes copy into EventName and GroupName, plus a few property
 * values such as the ON and OFF network status. Each event constructor reads them when it runs, so
 * changing a value changes every later event of that kind.
 */
namespace DorraRio.Constants
{
    /// <summary>
    /// Constants: eventName, groupName for <see cref="IEvent"/>.
    /// </summary>
    public static class EventValue
    {
        /// <summary>
        /// diag events
        /// </summary>
        public const string DIAGNOSTICS = "DIAGNOSTICS";
        /// <summary>
        /// ExceptionEvent uses DIAGNOSTICS as its event name and this as its group name. The fields
        /// below are mutable statics rather than consts, so they cannot be switch cases.
        /// </summary>
        public const string EXCEPTION = "EXCEPTION";
        public static string SessionGroup = "SESSION";
        public static string BatteryGroup = "BATTERY";
        public static string BatteryEvent = "BATTERY_STATUS";
        public static string Network_GroupValue = "NETWORK";
        public static string NetworkOffName = "NETWORK_OFF";
        public static string NetworkOnName = "NETWORK_ON";
        public static string TouchEventNameValue = "TOUCH";
        public static string SessionStart = "SESSION_START";
        public static string DeviceEvent = "DEVICE_INFO";
        public static string OrientationGroup = "ORIENTATION";
        public static string DeviceGroup = "DEVICE";
        public static string SessionStop = "SESSION_END";
        public static string OrientationChangeEvent = "ORIENTATION_CHANGE";
        public static string LandsCapeOrientation= "LANDSCAPE";
        public static string PortraitOrientation = "PORTRAIT";
        public static string ON = "ON";
        public static string OFF = "OFF";
        public static string TouchGroupValue = "SCREEN_TOUCH";
        public static string LocationGroup = "LOCATION";
        public static string LocationEvent = "USER_IP";
        /// <summary>
        /// Holds the same text as ScreenTimeGroup; ScreenTimeEvent uses this field for both names.
        /// </summary>
        public static string ScreenTimeEvent = "SCREEN_TIME";
        public static string ScreenTimeGroup = "SCREEN_TIME";
    }
}
