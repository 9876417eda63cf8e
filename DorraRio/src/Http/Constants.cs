using System;

namespace DorraRio.Http
{
    /// <summary>
    /// Constants
    /// </summary>
    internal static class Constants
    {
        /// <summary>
        /// The string content value for the JSON content type.
        /// </summary>
        public const string JsonContentType = "application/json";

        /// <summary>
        /// The suggested default buffer size for uploading a stream.
        /// </summary>
        public const int DefaultUploadBufferSize = 80 * 1024;

        /// <summary>
        /// The suggest default buffer size for downloading a stream.
        /// </summary>
        public const int DefaultDownloadBufferSize = 80 * 1024;

        /// <summary>
        /// Infinite <see cref="TimeSpan"/> value.
        /// </summary>
        public static readonly TimeSpan Infinite = new TimeSpan(0, 0, 0, 0, -1);

        /// <summary>
        /// The default file transfer timeout.
        /// </summary>
        public static readonly TimeSpan DefaultFileTransferTimeout = TimeSpan.FromSeconds(100);
    }
}
