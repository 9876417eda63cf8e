using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DorraRio.Interface;

namespace DorraRio
{
    /// <summary>
    /// Event manager protocol.
    /// </summary>
    public interface IEventsController
    {
        /// <summary>
        /// Add custom event <see cref="IEvent"/>
        /// </summary>
        /// <param name="analyticsEvent"><see cref="IEvent"/></param>
        Task AddAsync(IEvent analyticsEvent);

        /// <summary>
        /// Add custom events
        /// </summary>
        /// <param name="analyticsEvents"><see cref="IEvent"/> enumeration</param>
        Task AddAsync(IEnumerable<IEvent> analyticsEvents);

        /// <summary>
        /// Append the current event to the event log file.
        /// </summary>
        /// <param name="eventstring">string to be appended.</param>
        Task AppendEventStringAsync(string eventstring);

        /// <summary>
        /// Identifier of the current session.
        /// </summary>
        /// <value></value>
        string SessionId { get; set; }
        
        /// <summary>
        /// on event recorded handler.
        /// </summary>
        /// <value></value>
        EventHandler OnEventRecorded { set; get; }


        /// <summary>
        /// Dictionary to hold Feature name and NPS show state.
        /// </summary>
        /// <value></value>
        Dictionary<string, bool> showNPSDialog { get;set; }

        /// <summary>
        /// Dictionary to record multiple occurrence of the event with specified filters.
        /// </summary>
        /// <value></value>
        Dictionary<string, int> eventCountMap { get; set; }

        /// <summary>
        /// Values are JSON tokens, so strings, numbers and nested objects fit. The setter lets a
        /// caller replace the whole map.
        /// </summary>
        IDictionary<string, Newtonsoft.Json.Linq.JToken> AdditionalProperties { get; set; }
    }
}
