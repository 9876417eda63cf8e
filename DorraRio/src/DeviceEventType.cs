namespace DorraRio
{
    /// <summary>
    /// Device related events to handler over
    /// </summary>
    /// <value></value>
    public enum DeviceEventType
    {
        /// <summary>
        /// Values are numbered from zero in order, so inserting a member renumbers the ones after
        /// it.
        /// </summary>
        Orientation,
        NetworkConnectivity,
        Custom
    }
}
