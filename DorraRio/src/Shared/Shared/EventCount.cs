namespace DorraRio.Shared.Shared
{
    /// <summary>
    /// This class will be used to store eventCount info of the specified user
    /// </summary>
    public class EventCount
    {
        /// <summary>
        /// User UId
        /// </summary>
        public string uid { get; set; }
        /// <summary>
        /// eventName for the counter
        /// </summary>
        public string eventName { get; set; }
        /// <summary>
        /// Count Of the event occurrence from the user
        /// </summary>
        public int count { get; set; }
        /// <summary>
        /// Last event occurence date.
        /// </summary>
        public string lastEventOccurrence { get; set; }
        
    }
}
