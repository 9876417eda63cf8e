using Newtonsoft.Json.Linq;
using DorraRio.Constants;
using DorraRio.Interface;

namespace DorraRio.Events
{
    /// <summary>
    /// <see cref="IEvent"/> Battery events.
    /// </summary>
    public class BatteryEvent : Event
    {
        /// <summary>
        /// instantiate battery event
        /// </summary>
        /// <param name="info"></param>
        public BatteryEvent(ISystemInfo info)
        {
            EventName = EventValue.BatteryEvent;
            GroupName = EventValue.BatteryGroup;
            // The battery level is read once, when the event is built, and stored as given under
            // batteryStatus.
            AdditionalProperties.Add(EventKey.BatteryStatus, info.BatteryLevel);  
        }
    }
}
