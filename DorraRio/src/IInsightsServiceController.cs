using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using DorraRio.Http;
using DorraRio.Shared.Shared;

namespace DorraRio
{
    /// <summary>
    /// Interface to the Injsights webservice endpoints.
    /// </summary>
    public interface IInsightsServiceController
    {
        /// <summary>
        /// Represents the http client.
        /// </summary>
        IHttpClient HttpClient { get; }

        /// <summary>
        /// Returns Public IP address of current client.
        /// </summary>
        /// <param name="cancellationToken"><see cref="CancellationToken"/></param>
        /// <returns><see cref="Task<String>"/></returns>
        Task<String> GetClientIpAsync(System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Get user event count.
        /// </summary>
        /// <param name="userId">user ID of the client for which the request lodges</param>
        /// <param name="eventName">Event name for which the request is for</param>
        /// <param name="cancellationToken">The cancellation token the operation will observe</param>
        /// <returns><see cref="Task<EventDetailsResponse>"/></returns>
        Task<EventDetailsResponse> GetUserEventCount(string userId, string eventName, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Get the NPSRules from the server
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<EventDetailsResponse> GetNPSRules(System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Update user event count on the server
        /// </summary>
        /// <param name="eventCountMap"><see cref="EventCount"/> object to be updated</param>
        /// <param name="userId">UserID of the current user</param>
        /// <param name="cancellationToken">The cancellation token the operation will observe</param>
        /// <returns><see cref="Task<EventDetailsResponse>"/></returns>
        Task<EventDetailsResponse> UpdateEventCount(EventCount eventCountMap, string userId, System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// Sync the event upload files from storage to service endpoint.
        /// </summary>
        /// <param name="fileCache"></param>
        Task<bool> SyncAllLogFileAsync(IFileCache fileCache);
    }

    /// <summary>
    ///  Legacy endpoints for handling base URL requests.
    /// </summary>
    public static class LegacyEndPoints
    {
        /// <summary>
        /// Default Server base URL for REST API
        /// </summary>
        public const string SERVICE_BASE_URL = "https://api-insights.example/";
    }
}
