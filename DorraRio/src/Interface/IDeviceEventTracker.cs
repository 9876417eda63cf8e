/*
 * Declares a device tracker that reports device events and app-state changes through settable
 * handler properties, with auto tracking started and its options set separately.
 */
using System;

namespace DorraRio.Interface
{
	using Utilities;

	public interface IDeviceEventTracker
	{
		ISystemInfo SystemInformation { get; set; }

		void StartAutoTracking();

		EventHandler<DeviceEventArg> DeviceDidRaiseEvent { get; set; }

		EventHandler<AppStateChangedArg> OnAppStateChanged { get; set; }

		IAutoTrackingOptions AutoTrackingOptions { get; set; }

		void Clean();
	}
}
