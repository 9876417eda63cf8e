namespace DorraRio.Constants
{
    /// <summary>
    /// Event property key constants.
    /// </summary>
    public static class EventKey
    {
        /// <summary>
        /// Keys of the two versions that DeviceInfoEvent carries.
        /// </summary>
        public const string INSIGHTS_SDK_VERSION = "INSIGHTS_SDK_VERSION";
        public const string INTEGRATED_CLIENT_VERSION = "INTEGRATED_CLIENT_VERSION";

        /// <summary>
        /// Exception events use these upper-case keys, while the other events use the camelCase
        /// keys below.
        /// </summary>
        public const string EXCEPTION_STACKTRACE = "EXCEPTION_STACKTRACE";
        public const string EXCEPTION_MESSAGE = "EXCEPTION_MESSAGE";
        public const string SYSTEM_AVAILABLE_MEMORY = "SYSTEM_AVAILABLE_MEMORY";
        public const string SYSTEM_TOTAL_MEMORY = "SYSTEM_TOTAL_MEMORY";
        

        /// <summary>
        /// BatteryStatus
        /// </summary>
        /// <returns></returns>
        public static string BatteryStatus = "batteryStatus"; 
        /// <summary>
        /// Orientation Type
        /// </summary>
        /// <returns></returns>
        public static string OrientationType = "currentOrientation";
        /// <summary>
        /// Device Manufacturer
        /// </summary>
        /// <returns></returns>
        public static string Device_Manufacturer = "manufacturer";
        /// <summary>
        /// Device OsVersion
        /// </summary>
        /// <returns></returns>
        public static string Device_OsVersion = "osVersion";
        /// <summary>
        /// Device OS
        /// </summary>
        /// <returns></returns>
        public static string Device_OS = "os";
        /// <summary>
        /// Device Model
        /// </summary>
        /// <returns></returns>
        public static string Device_Model = "model";
        public static string Device_height= "height";
        public static string Device_Width = "width";
        public static string IP = "ip";
        public static string Network_Status = "networkStatus";
        /// <summary>
        /// This text is also written as a literal in UserIpEvent, so both must change together.
        /// </summary>
        public static string Network_Type = "networkType";
        public static string Screen_Name= "screenName";
        public static string Screen_Type = "screenType";
        public static string Screen_Duration= "duration";

        public static string Plaform = "platform";
        public static string Device_Architecture = "architecture";
        public static string Device_Processor = "processor";

    }
}
