using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace DorraRio.Http
{
    /// <summary>
    /// A wrapper class for sending the HTTP requests.
    /// </summary>
    internal class CatalystClient : IDisposable
    {
        #region Constants
        private const string UserAgentHeader = "User-Agent";
        #endregion
        private String _appName;
        /// <summary>
        /// The underlying http client.
        /// </summary>
        private readonly HttpClient httpClient;
        
        /// <summary>
        /// This is a default delegate factory, used to create a default http message handler
        /// </summary>
        private static readonly Func<HttpMessageHandler> DefaultHandlerFactory = CreateDefaultHttpClientHandler;

        /// <summary>
        /// instantiate the HttpClient
        /// </summary>
        /// <param name="innerHandler"></param>
        /// <param name="appName"></param>
        /// <param name="handlers"></param>
        public CatalystClient(HttpMessageHandler innerHandler, string appName, params DelegatingHandler[] handlers)
        {
            // The handlers wrap the inner handler, the first outermost; without an inner handler
            // the default one is used. This instance owns the HttpClient and disposes it in
            // Dispose(bool).
            HttpMessageHandler pipeline = innerHandler ?? DefaultHandlerFactory();
            foreach (DelegatingHandler handler in handlers.Reverse())
            {
                handler.InnerHandler = pipeline;
                pipeline = handler;
            }
            this.httpClient = new HttpClient(pipeline);
            this._appName = appName;
        }

        /// <summary>
        /// Sends a PUT request to the specified Uri.
        /// </summary>
        /// <param name="uploadUri"></param>
        /// <param name="content"></param>
        /// <returns>Task<HttpResponseMessage>; Will hold the response object.</returns>
        public async Task<HttpResponseMessage> PutAsync(Uri uploadUri, HttpContent content)
        {
            // HttpClient returns non-success status codes as a response rather than an exception.
            // The caller must check the status and dispose the response.
            return await this.httpClient.PutAsync(uploadUri, content);
        }

        /// <summary>
        /// Applies to every request sent through this client. HttpClient throws if it is changed
        /// after the first request has been sent.
        /// </summary>
        public TimeSpan Timeout
        {
            get
            {
                return this.httpClient.Timeout;
            }
            set
            {
                this.httpClient.Timeout = value;
            }
        }

        /// <summary>
        /// Add the User-Agent Info
        /// </summary>
        /// <param name="productName">Name of the product</param>
        /// <param name="version">Product Version</param>
        public void AddUserAgent(string productName, string version)
        {
            // Name and version are stripped of separator characters first. A product already in
            // User-Agent is not added a second time.
            var entry = HttpHeaderExtensions.CreateProductInfoHeader(productName, version);
            this.AddUserAgent(entry);
        }

        /// <summary>
        /// Disposes the http client.
        /// </summary>
        public void Dispose()
        {
            // SuppressFinalize keeps a derived class that has a finalizer from releasing twice.
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// This Virtual method is used to dispose the catalyst client
        /// </summary>
        /// <param name="disposing">parameter to indicate if disposing is required</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.httpClient.Dispose();
            }
        }

        /// <summary>
        /// Create StreamContent based on file information
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="fileName"></param>
        /// <param name="contentType"></param>
        /// <param name="bufferSize"></param>
        /// <returns></returns>
        private static StreamContent CreateFileContent(System.IO.Stream stream, string fileName, string contentType, int bufferSize)
        {
            // These asserts run only in debug builds. In release builds, null arguments pass
            // through.
            System.Diagnostics.Debug.Assert(stream != null, "stream != null");
            System.Diagnostics.Debug.Assert(fileName != null, "fileName != null");
            System.Diagnostics.Debug.Assert(contentType != null, "contentType != null");

            var content = new StreamContent(stream, bufferSize);
            // Name and file name are quoted by hand, so "report.txt" is sent as
            // filename="report.txt" in a part named "files".
            content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
            {
                Name = "\"files\"",
                FileName = "\"" + fileName + "\""
            };

            // In release builds, a null content type leaves ContentType unset instead of failing
            // here.
            if (contentType != null)
            {
                content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            }

            return content;
        }

        /// <summary>
        /// Create a new instance of <see cref="HttpClientHandler"/> that supports GZip/Deflate automatic decompreession.
        /// </summary>
        /// <returns>A default http client handler instance.</returns>
        private static HttpMessageHandler CreateDefaultHttpClientHandler()
        {
            var handler = new HttpClientHandler();

            // Not every platform handler supports automatic decompression, so Deflate and GZip are
            // requested only where it is reported.
            if (handler.SupportsAutomaticDecompression)
            {
                // Update client handler for content compression if supported
                handler.AutomaticDecompression = System.Net.DecompressionMethods.Deflate | System.Net.DecompressionMethods.GZip;
            }

            return handler;
        }

        /// <summary>
        /// Try add the information to the http headers
        /// </summary>
        /// <param name="productName">string product name</param>
        /// <param name="getValue">delegate to get the value</param>
        private void TryAddUserAgentHeader(string productName, Func<string> getValue)
        {
            try
            {
                // Failures from the delegate or from header parsing are logged and swallowed.
                // User-Agent then lacks that product.
                var version = getValue();
                var entry = HttpHeaderExtensions.CreateProductInfoHeader(productName, version);
                this.AddUserAgent(entry);
            }
            catch(Exception e)
            {
                Logger.Instance.Log(exception: e, additionalInfo: "TryAddUserAgentHeader");
            }
        }

        /// <summary>
        /// Add Client information to the Http headers.
        /// </summary>
        /// <param name="entry">Product information</param>
        private void AddUserAgent(ProductInfoHeaderValue entry)
        {
            var agents = this.httpClient.DefaultRequestHeaders.UserAgent;
            // Product names compare ignoring case, so once "App/1.0" is present a later "app/2.0"
            // is dropped and the first version stays.
            if (!agents.Any(hv => hv.Product.Name.Equals(entry.Product.Name, StringComparison.OrdinalIgnoreCase)))
            {
                agents.Add(entry);
            }
        }

        /// <summary>
        /// Try add the information to the http headers
        /// </summary>
        /// <param name="name">string header name</param>
        /// <param name="getValue">delegate to get the value</param>
        private void TryAddHeader(string name, Func<string> getValue)
        {
            try
            {
                var value = getValue();
                // Null or empty values are skipped silently. A value the header collection rejects
                // throws and is logged below.
                if (!string.IsNullOrEmpty(value))
                {
                    this.httpClient.DefaultRequestHeaders.Add(name, value);
                }
                else
                {
                    //no need to log.
                }
                
            }
            catch(Exception e)
            {
                Logger.Instance.Log(exception: e, additionalInfo: "TryAddHeader");
            }
        }
    }
}
