using Newtonsoft.Json.Linq;
using DorraRio.Constants;
using DorraRio.Interface;

namespace DorraRio.Events
{
    /// <summary>
    /// <see cref="IEvent"/> Screen time events.
    /// </summary>
    public class ScreenTimeEvent : Event
    {
        /// <summary>
        /// instantiate screen time event
        /// </summary>
        /// <param name="screenName"></param>
        /// <param name="screenType"></param>
        /// <param name="duration"></param>
        public ScreenTimeEvent(string screenName, string screenType, long duration)
        {
            EventName = EventValue.ScreenTimeEvent;
            // Event name and group are the same text, and ScreenTimeGroup holds that text too.
            GroupName = EventValue.ScreenTimeEvent;
            AdditionalProperties.Add(EventKey.Screen_Name, screenName);  
            AdditionalProperties.Add(EventKey.Screen_Type, screenType);  
            // Stored as a whole number. Its unit is whatever the caller measured in.
            AdditionalProperties.Add(EventKey.Screen_Duration, duration);  
        }
    }
}
