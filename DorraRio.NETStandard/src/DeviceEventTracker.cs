/*
 * Provides a device event tracker with no automatic tracking on this platform. It keeps the system
 * info and tracking options it is given. Clean does nothing, and StartAutoTracking only logs that
 * tracking is unavailable.
 */
using System;
using System.Diagnostics;
using DorraRio.Constants;
using DorraRio.Interface;

namespace DorraRio.NETStandard
{
    public class DeviceEventTracker : IDeviceEventTracker
    {
        public ISystemInfo SystemInformation { get; set; }

        /// <summary>
        /// Neither handler is invoked anywhere in this class, so subscribers attached here get no
        /// events from it.
        /// </summary>
        public EventHandler<DeviceEventArg> DeviceDidRaiseEvent { get; set; }

        public EventHandler<AppStateChangedArg> OnAppStateChanged { get; set; }

        public IAutoTrackingOptions AutoTrackingOptions { get; set; }

        public DeviceEventTracker(ISystemInfo systemInfo, IAutoTrackingOptions autoTrackingOptions)
        {
            SystemInformation = systemInfo;
            this.AutoTrackingOptions = autoTrackingOptions;
        }

        public void Clean()
        {
        }

        public void StartAutoTracking()
        {
            Logger.Instance.Log("Auto tracking is not enabled for this platform", TraceEventType.Information);
        }
    }
}
