/*
 * Stage environment's authentication and insights addresses, returned by Endpoints.GetEndpoints
 * for ApplicationEnvironment.Stage.
 */
using System;

namespace DorraRio
{
    class StageEndpoints : IEndpoints
    {
        public Uri AuthenticationAPI { get { return new Uri("https://stage.auth.example/oauth/token"); } }
        public Uri InsightsAPI { get { return new Uri("https://stage.api.example/insights/clients/v1/"); } }
    }
}
