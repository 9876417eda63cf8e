using DorraRio.Constants;
using DorraRio.Interface;

namespace DorraRio.Events
{
    /// <summary>
    /// <see cref="IEvent"/> Session start event
    /// </summary>
    public class SessionStartEvent : Event
    {
        /// <summary>
        /// instantiate session event.
        /// </summary>
        /// <param name="systemInfo"></param>
        public SessionStartEvent(ISystemInfo systemInfo)
        {
            // systemInfo is not read. The event carries only its group and name.
            GroupName = EventValue.SessionGroup;
            EventName = EventValue.SessionStart;
        }
    }
}
