/*
 * Qa environment's addresses, returned by Endpoints.GetEndpoints for Qa; both match the values in
 * StageEndpoints.
 */
using System;

namespace DorraRio
{
    class QaEndpoints : IEndpoints
    {
        public Uri AuthenticationAPI { get { return new Uri("https://stage.auth.example/oauth/token"); } }
        public Uri InsightsAPI { get { return new Uri("https://stage.api.example/insights/clients/v1/"); } }
    }
}
