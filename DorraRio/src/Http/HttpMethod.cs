namespace DorraRio.Http
{
    /// <summary>
    /// Represents the HTTP methods that are supported.
    /// </summary>
    public enum HttpMethod
    {
        /// <summary>
        /// This enum shares its name with System.Net.Http.HttpMethod, which HttpRequestBuilder
        /// names in full to avoid the clash.
        /// </summary>
        Delete,
        Get,
        Head,
        Options,
        Post,
        Put,
        Trace
    }
}
