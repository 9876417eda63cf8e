/*
 * Prod environment's authentication and insights addresses, returned by Endpoints.GetEndpoints for
 * ApplicationEnvironment.Prod.
 */
using System;

namespace DorraRio
{
    class ProdEndpoints : IEndpoints
    {
        public Uri AuthenticationAPI { get { return new Uri("https://auth.example/oauth/token"); } }
        public Uri InsightsAPI { get { return new Uri("https://api.example/insights/clients/v1/"); } }
    }
}
