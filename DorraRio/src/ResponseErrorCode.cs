namespace DorraRio
{
    /// <summary>
    /// Represents the response error code
    /// </summary>
    public static class ResponseErrorCode
    {
        /// <summary>
        /// Unable to determine the error code.
        /// </summary>
        public const string Unknown = "UNKNOWN";

    }
}
