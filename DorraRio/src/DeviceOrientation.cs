using System;

namespace DorraRio
{
    /// <summary>
    /// Enum to store PortraitOrientation Device Orientation
    /// </summary>
    public enum DeviceOrientation
    {
        /// <summary>
        /// Portrait is 0, the default, so an unset orientation reads as Portrait, not UnKnown.
        /// </summary>
        Portrait ,

        Landscape,
        
        UnKnown,

        Other
    }
}
