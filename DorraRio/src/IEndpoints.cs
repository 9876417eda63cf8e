using System;

namespace DorraRio
{
    /// <summary>
    /// A list of endpoints from which SessionAPI requests are made.
    /// </summary>
    interface IEndpoints
    {
        /// <summary>
        /// An endpoint which is used to fetch access token to authenticate web API calls.
        /// </summary>
        Uri AuthenticationAPI { get; }

        /// <summary>
        /// An endpoint which is used to make web calls to Insights web services.
        /// </summary>
        Uri InsightsAPI { get; }
    }
}
