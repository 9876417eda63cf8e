/*
 * Builds a LOCATION group event that carries the given IP and the current network type.
 */
using DorraRio.Constants;
using DorraRio.Interface;

namespace DorraRio.Events
{
    /// <summary>
    /// User IP event.
    /// </summary>
    public class UserIpEvent : Event
    {
        /// <summary>
        /// Instantiate event.
        /// </summary>
        public UserIpEvent(string userIp, ISystemInfo info)
        {
            GroupName = EventValue.LocationGroup;
            EventName = EventValue.LocationEvent;
            AdditionalProperties.Add(EventKey.IP, userIp);
            // This literal key holds the same text as EventKey.Network_Type.
            AdditionalProperties.Add("networkType", info.NetworkType);
        }
    }
}
