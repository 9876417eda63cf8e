/*
 * Builds a network event whose name and status both follow IsNetworkConnected, plus the network
 * type.
 */
using DorraRio.Constants;
using DorraRio.Interface;

namespace DorraRio.Events
{

    /// <summary>
    /// Connectivity event builders based on <see cref="IEvent"/> interface.
    /// </summary>
    public class ConnectivityEvent : Event
    {
        public ConnectivityEvent(ISystemInfo info)
        {
            GroupName = EventValue.Network_GroupValue;
            // Connected gives NETWORK_ON with status ON; disconnected gives NETWORK_OFF with
            // status OFF.
            EventName = info.IsNetworkConnected ? EventValue.NetworkOnName : EventValue.NetworkOffName;
            var status = info.IsNetworkConnected ? EventValue.ON : EventValue.OFF;
            AdditionalProperties.Add(EventKey.Network_Status, status);
            AdditionalProperties.Add(EventKey.Network_Type, info.NetworkType);
        }
    }
}
