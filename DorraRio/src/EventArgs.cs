using System.Collections.Generic;
using DorraRio.Interface;

namespace DorraRio
{
    /// <summary>
    /// Arg for app state change events.
    /// </summary>
    public class AppStateChangedArg : System.EventArgs
    {
        /// <summary>
        /// Gets and Sets the New <see cref="DorraRio.AppState"/>
        /// </summary>
        public AppState NewState { get; set; }

        /// <summary>
        /// Assigns the New State Value
        /// </summary>
        /// <param name="newState"></param>
        public AppStateChangedArg(AppState newState)
        {
            // PlatformEvents is not set here, so it stays null unless the raiser assigns it.
            NewState = newState;
        }

        /// <summary>
        /// List of <see cref="DorraRio.Interface.IEvent"/> to be added to events queue when state is changed.
        /// </summary>
        public IEnumerable<IEvent> PlatformEvents;
    }

    /// <summary>
    /// Arg for device event.
    /// </summary>
    public class DeviceEventArg : System.EventArgs
    {
        /// <summary>
        /// List of <see cref="DorraRio.Interface.IEvent"/>
        /// </summary>
        public IEnumerable<IEvent> Events { get; set; }
    }

    /// <summary>
    /// Arg Containing the <see cref="DeviceOrientation"/>
    /// </summary>
    public class DeviceOrientationChangedArg : System.EventArgs
    {
        /// <summary>
        /// Init <see cref="DeviceOrientation"/>
        /// </summary>
        /// <param name="_orientation"></param>
        public DeviceOrientationChangedArg(DeviceOrientation _orientation)
        {
            Orientation = _orientation;
        }

        /// <summary>
        /// Device Orientation
        /// </summary>
        public DeviceOrientation Orientation { get; set; }
    }

    /// <summary>
    /// Carries only the name of a device-info property, not its value.
    /// </summary>
    public class DeviceInfoPropertyEventArg : System.EventArgs
    {
        public string PropertyName { get; set; }
        public DeviceInfoPropertyEventArg(string propertyName)
        {
            PropertyName = propertyName;
        }
    }

    /// <summary>
    /// Arg for network connectivity event and contains connection status.
    /// </summary>
    public class NetworkConnetivityChangedArg : System.EventArgs
    {
        /// <summary>
        /// Init the connectivity status 
        /// </summary>
        /// <param name="isConnected"></param>
        public NetworkConnetivityChangedArg(bool isConnected)
        {
            IsConnected = isConnected;
        }

        /// <summary>
        /// Network connection status
        /// </summary>
        public bool IsConnected { get; set; }
    }

    /// <summary>
    /// Tap position as two public fields. No unit or origin is fixed here.
    /// </summary>
    public class ScreenTapEventArg : System.EventArgs
    {
        /// <summary>
        /// X cordinate of the tap
        /// </summary>
        public double X;

        /// <summary>
        /// Y cordinate of the tap
        /// </summary>
        public double Y;

        /// <summary>
        /// Instantiate the cordinates of the tap X, Y.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public ScreenTapEventArg(double x, double y)
        {
            X = x;
            Y = y;
        }
    }
}
