using Newtonsoft.Json.Linq;
using DorraRio.Constants;
using DorraRio.Interface;

namespace DorraRio.Events
{
    /// <summary>
    ///  <see cref="IEvent"/> orientation event
    /// </summary>
    public class OrientationEvent : Event
    {
        /// <summary>
        /// instaniate orientation event.
        /// </summary>
        /// <param name="orientation">The device <see cref="DeviceOrientation"/>.</param>
        public OrientationEvent(DeviceOrientation orientation)
        {
            EventName = EventValue.OrientationChangeEvent;
            GroupName = EventValue.OrientationGroup;
            // Stored through JSONValue(), not as the enum's name or number.
            AdditionalProperties.Add(EventKey.OrientationType, orientation.JSONValue());
        }
    }
}
