/*
 * Maps an ApplicationEnvironment to its endpoint set, creating a new instance on each call. Dev,
 * Qa, Stage and Prod each have their own class, and any other value throws NotImplementedException
 * naming that value.
 */
using System;

namespace DorraRio
{
    class Endpoints
    {
        internal static IEndpoints GetEndpoints(ApplicationEnvironment applicationEnvironment)
        {
            switch (applicationEnvironment)
            {
                case ApplicationEnvironment.Dev:
                    return new DevEndpoints();
                case ApplicationEnvironment.Qa:
                    return new QaEndpoints();
                case ApplicationEnvironment.Stage:
                    return new StageEndpoints();
                case ApplicationEnvironment.Prod:
                    return new ProdEndpoints();
                default:
                    throw new NotImplementedException("Environment not defined " + applicationEnvironment.ToString());
            }
        }
    }
}
