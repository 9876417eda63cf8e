namespace DorraRio
{
    /// <summary>
    /// Represents the environment that the SDK should use. Different environments represent different service endpoints.
    /// </summary>
    public enum ApplicationEnvironment
    {
        /// <summary>
        /// DEV Environment.
        /// </summary>
        Dev,

        /// <summary>
        /// QA Environment.
        /// </summary>
        Qa,

        /// <summary>
        /// Stage Environment.
        /// </summary>
        Stage,

        /// <summary>
        /// Production Environment
        /// </summary>
        Prod
    }
}
