using DorraRio.Constants;
using DorraRio.Interface;

namespace DorraRio.Events
{
    /// <summary>
    /// <see cref="IEvent"/> device info event class.
    /// </summary>
    public class DeviceInfoEvent : Event
    {
        /// <summary>
        /// Instantiate <see cref="ISystemInfo"/>.
        /// </summary>
        /// <param name="systemInfo"></param> Represents Device information
        public DeviceInfoEvent(ISystemInfo systemInfo)
        {
            EventName = EventValue.DeviceEvent;
            GroupName = EventValue.DeviceGroup;
			AdditionalProperties.Add(EventKey.INSIGHTS_SDK_VERSION, systemInfo.InsightsSdkVersion);
            AdditionalProperties.Add(EventKey.INTEGRATED_CLIENT_VERSION, systemInfo.IntegratedClientVersion);

            foreach (var kv in systemInfo.DorraRioDeviceInfoPropertySet)
            {
                // Keys already present win, so the two versions above cannot be overwritten and a
                // repeated key in the set is skipped.
                if (!AdditionalProperties.ContainsKey(kv.Key))
                {
                    AdditionalProperties.Add(kv);
                }
            }
            
        }
    }
}
