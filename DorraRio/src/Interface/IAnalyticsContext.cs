/*
 * Declares an analytics session contract: events are added singly or as a list, sessions are
 * bracketed by start and end calls, NPS feedback and scores take optional extra JSON properties,
 * and exceptions are logged as objects or as text.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DorraRio.Interface
{
    public interface IAnalyticsContext
    {
        string ApplicationName { get; set; }

        string SessionId { get; }

        Task AddEventAsync(IEvent analyticsEvent);

        Task AddEventsAsync(List<IEvent> events);

        void Clean();

        /// <summary>
        /// Dispose is declared directly rather than through IDisposable, so a using statement
        /// cannot take this type.
        /// </summary>
        void Dispose();

        Task logNPSFeedback(string feedback, IDictionary<string, JToken> additionalProps = null);

        Task logNPSScore(int score, IDictionary<string, JToken> additionalProps = null);

        Task LogSessionEnd();

        Task LogSessionStart(List<IEvent> platformEvents = null);

        void SetGlobalAttributes(IDictionary<string, JToken> additionalProps);

        void SetUserIdForSession(string userId);

        bool showNPSDialogBasedOnRules(string eventName);

        Task<bool> SyncLogFile();

        void LogException(Exception ex);

        void LogException(string exceptionStack, string exceptionMessage);
    }
}
