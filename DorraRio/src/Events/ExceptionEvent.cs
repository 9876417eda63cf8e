using System;
using DorraRio.Constants;
using DorraRio.Interface;

namespace DorraRio.Events
{
    /// <summary>
    /// <see cref="IEvent"/> class for Exception
    /// </summary>
    public class ExceptionEvent : Event
    {
        /// <summary>
        /// Instantiate <see cref="IEvent"/>
        /// </summary>
        /// <param name="ex"> The exception to track.</param>
        /// <param name="performanceValues"> Current memory values.</param>
        public ExceptionEvent(Exception ex, IPerformanceValues performanceValues) : this(exceptionStackTrace:ex.ToString(), exceptionMessage: ex.Message.ToString(), performanceValues: performanceValues){}

        /// <summary>
        /// Instantiate <see cref="IEvent"/>
        /// </summary>
        /// <param name="exceptionStackTrace"> StackTrace of the exception.</param>
        /// <param name="exceptionMessage"> exception message</param>
        /// <param name="performanceValues"> Current memory values.</param>
        public ExceptionEvent(String exceptionStackTrace, String exceptionMessage, IPerformanceValues performanceValues)
        {
            EventName = EventValue.DIAGNOSTICS;
            GroupName = EventValue.EXCEPTION;
			AdditionalProperties.Add(EventKey.EXCEPTION_MESSAGE, exceptionMessage);
            // When built from an Exception, this holds ex.ToString(): type, message, stack trace
            // and inner exceptions together.
            AdditionalProperties.Add(EventKey.EXCEPTION_STACKTRACE, exceptionStackTrace);
            // Memory values are read once from performanceValues, which must not be null.
            AdditionalProperties.Add(EventKey.SYSTEM_AVAILABLE_MEMORY, performanceValues.SystemAvailableMemory);
            AdditionalProperties.Add(EventKey.SYSTEM_TOTAL_MEMORY, performanceValues.SystemTotalMemory);


        }
    }
}
