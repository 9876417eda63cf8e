using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace DorraRio.Http
{
    /// <summary>
    /// Builder for configuring a single Http request.
    /// </summary>
    internal class HttpRequestBuilder
    {
        /// <summary>
        /// The name of the TC client supplied token header.
        /// </summary>
        private const string ClientTokenHeader = "X-Client-Token";

        /// <summary>
        /// The client used to send the request.
        /// </summary>
        private readonly HttpClient client;

        /// <summary>
        /// The outgoing request.
        /// </summary>
        private readonly HttpRequestMessage request;

        /// <summary>
        /// Creates a new HTTP request builder ready to configure the outgoing request.
        /// </summary>
        /// <param name="client">The client to use to send the request.</param>
        /// <param name="method">The HTTP method to use.</param>
        /// <param name="requestUri">The URI to send the request to.</param>
        public HttpRequestBuilder(HttpClient client, System.Net.Http.HttpMethod method, Uri requestUri)
        {
            // All three are checked here, so every later builder call can rely on a request and a
            // client being present.
            if (client == null)
            {
                throw new ArgumentNullException(nameof(client));
            }

            if (method == null)
            {
                throw new ArgumentNullException(nameof(method));
            }

            if (requestUri == null)
            {
                throw new ArgumentNullException(nameof(requestUri));
            }

            this.client = client;
            // One request is built here. Every builder method changes this request and returns
            // this same builder, not a new one.
            this.request = new HttpRequestMessage
            {
                RequestUri = requestUri,
                Method = method
            };
        }

        /// <summary>
        /// Set the Authorization header to use the bearer token.
        /// </summary>
        /// <param name="accessToken">The token to pass in the bearer token form.</param>
        /// <returns>A new builder to configure this request.</returns>
        public HttpRequestBuilder WithAuthBearer(string accessToken)
        {
            // A null or empty token adds no Authorization header at all.
            if (!string.IsNullOrEmpty(accessToken))
            {
                this.request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            }

            return this;
        }

        /// <summary>
        /// Set the x-api-key header with the provided api key.
        /// </summary>
        public HttpRequestBuilder WithAPIKey(string apiKey)
        {
            if (!string.IsNullOrEmpty(apiKey))
            {
                // A null or empty key adds no header. Headers.Add validates the value and throws
                // on one it cannot accept.
                this.request.Headers.Add("x-api-key", apiKey);
            }
            return this;
        }

        public HttpRequestBuilder WithAppName(string appName)
        {
            if (!string.IsNullOrEmpty(appName))
            {
                // A null or empty app name adds no header.
                this.request.Headers.Add("x-app-name", appName);
            }
            return this;
        }

        /// <summary>
        /// Set the Accept Header to json.
        /// </summary>
        /// <returns>A new builder to configure this request.</returns>
        public HttpRequestBuilder AcceptJson()
        {
            this.request.Headers.AcceptJson();
            return this;
        }

        /// <summary>
        /// Set the client token acceess value.
        /// </summary>
        /// <param name="accessToken">App token to include in the request.</param>
        /// <returns>A new builder to configure this request.</returns>
        public HttpRequestBuilder WithAppAccessToken(string accessToken)
        {
            // Only null is skipped here. An empty token is still passed to Add, unlike the other
            // setters.
            if (accessToken != null)
            {
                this.request.Headers.Add(ClientTokenHeader, accessToken);
            }

            return this;
        }

        /// <summary>
        /// Set the eTag to use for concurrency check.
        /// </summary>
        /// <param name="etag">The eTag to use.</param>
        /// <returns>A new builder to configure this request.</returns>
        public HttpRequestBuilder IfMatch(string etag)
        {
            // A null etag leaves If-Match unset.
            this.request.Headers.IfMatch(etag);
            return this;
        }

        /// <summary>
        /// Set the if-Modified-Since header to use for concurrency check.
        /// </summary>
        /// <param name="after">The date the resource must have been modified since.</param>
        /// <returns>A new builder to configure this request.</returns>
        public HttpRequestBuilder IfModifiedSince(DateTimeOffset? after)
        {
            this.request.Headers.IfModifiedSince(after);
            return this;
        }

        /// <summary>
        /// Append the paged range header with the specified range.
        /// </summary>
        /// <param name="batchSize"><see cref="long"/>; the page size.</param>
        /// <param name="from"><see cref="long"/>; the offset in the paged list.</param>.
        /// <returns>A new builder to configure this request.</returns>
        public HttpRequestBuilder PagedRange(long? batchSize = null, long? from = null)
        {
            // Without a batch size, no Range header is set.
            this.request.Headers.AppendPagedRange(batchSize, from);

            return this;
        }

        /// <summary>
        /// Append the  range header with the specified range.
        /// </summary>
        /// <param name="from"><see cref="long"/>; the interval start, inclusive.</param>.
        /// <param name="to"><see cref="long"/>; the interval end value, inclusive.</param>.
        /// <returns>A new builder to configure this request.</returns>
        public HttpRequestBuilder Range(long? from = null, long? to = null)
        {
            this.request.Headers.AppendRange(from, to);

            return this;
        }

        /// <summary>
        /// Set the request content.
        /// </summary>
        /// <param name="content">The content for the request.</param>
        /// <returns>A new builder to configure this request.</returns>
        public HttpRequestBuilder WithContent(HttpContent content)
        {
            // Replaces any content set earlier on this request.
            this.request.Content = content;
            
            return this;
        }

        /// <summary>
        /// Set the request Digest header with the specified content.
        /// </summary>
        /// <param name="content">The <see cref="string"/> Digest content for the request header.</param>
        /// <returns>A new builder to configure this request.</returns>
        public HttpRequestBuilder WithDigestHeader(string content)
        {
            // Each call adds another Digest value instead of replacing the previous one.
            this.request.Headers.Add("Digest", content);

            return this;
        }

        /// <summary>
        /// Send the request.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token to use.</param>
        /// <returns>A Task containing the web service response.</returns>
        public Task<DorraRioHttpResponse> SendAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // By default the call returns once headers arrive. The body is read afterwards, when
            // the response is initialized.
            return this.SendAsync(HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        }

        /// <summary>
        /// Send the request.
        /// </summary>
        /// <param name="completionOption">When the operation should complete (as soon as a response is available or after reading the whole response content).</param>
        /// <param name="cancellationToken">The cancellation token to use.</param>
        /// <returns>A Task containing the web service response.</returns>
        public async Task<DorraRioHttpResponse> SendAsync(HttpCompletionOption completionOption, CancellationToken cancellationToken = default(CancellationToken))
        {
            // HttpClient refuses to send the same HttpRequestMessage twice, so each builder
            // supports one send.
            var response = await this.client.SendAsync(this.request, completionOption, cancellationToken);
            
            if (!response.IsSuccessStatusCode)
            {
                // The exception is built from the response before it is disposed, so it can still
                // read the status and body.
                using (response)
                {
                    throw await InvalidServiceOperationException.FromResponse(response);
                }
            }
            
            // The body is read in full, so the response and the request are released afterwards.
            using (this.request)
            using (response)
            {
                return await new DorraRioHttpResponse().Initialize(response);
            }
        }
    }
}
