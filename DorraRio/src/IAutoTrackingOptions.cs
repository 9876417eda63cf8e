using DorraRio.Interface;

namespace DorraRio
{
    /// <summary>
    /// Options to automatically track events based on user interactions.
    /// </summary>
    public interface IAutoTrackingOptions
    {
        /// <summary>
        /// This will track user public IP address.
        /// </summary>
        /// <value></value>
        bool ShouldTrackIp { get; set; }

        /// <summary>
        /// This will track session information.
        /// </summary>
        /// <value></value>
        bool ShouldTrackSession { get; set; }

        /// <summary>
        /// Track NPS events who occur specified times.
        /// </summary>
        /// <value></value>
        bool ShouldTrackNPS { get; set; }

        /// <summary>
        /// Interval of the automatic sync.
        /// </summary>
        /// <value></value>
        int autoSyncInterval { get; set; }

        /// <summary>
        /// Returns the options as a string.
        /// </summary>
        /// <returns>A string representation of all options.</returns>
        string GetOptionsAsString();
    }
}
