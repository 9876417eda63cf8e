namespace DorraRio.Events
{
    /// <summary>
    /// Event to inform about display of dialog on the screen.
    /// </summary>
    public class DisplayDialogEvent
    {
        /// <summary>
        /// Unique feature name representing the dialog being displayed on the screen.
        /// </summary>
        /// <value></value>
        public string feature { get; set; }

        /// <summary>
        /// This value will be ignored in the events. Will be taken from AutotrackingOptions.
        /// </summary>
        /// <value></value>
        public int eventCount { get; set; }
    }
}
