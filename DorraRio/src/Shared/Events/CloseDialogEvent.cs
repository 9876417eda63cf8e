namespace DorraRio.Shared.Events
{
    /// <summary>
    /// Event to inform about closing of dialog.
    /// </summary>
    public class CloseDialogEvent
    {
        /// <summary>
        /// Unique feature name representing the dialog on which event occured.
        /// </summary>
        /// <value></value>
        public string feature { get; set; }
    }
}
