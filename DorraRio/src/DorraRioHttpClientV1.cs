/*
 * Sends requests to an API chosen by environment and authenticates them with a client-credentials
 * token. The constructor picks the endpoints from the ApplicationEnvironment. CreateRequest
 * replaces the underlying HttpClient and resets the body fields. By default, SendAsync then
 * fetches a token from the authentication endpoint and installs it as a Bearer default header
 * before sending. Method, URI and body live in fields shared by CreateRequest, the body setters
 * and SendAsync, so each request needs those calls in that order.
 */
using System;
using System.Threading;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorraRio.Http;
using HttpMethod = DorraRio.Http.HttpMethod;

namespace DorraRio
{
	public class DorraRioHttpClientV1 : IHttpClient, IDisposable
	{
		private HttpMethod method;
		private Uri uri;
		private byte[] uploadData;
		private StringContent jsonContent;
		private IEndpoints endpoints;

		private string clientId { get; }

		private string clientSecret { get; }

		private string applicationName { get; }

		private int timeout = 10;

		public DorraRioHttpClientV1(string clientId, string clientSecret, string applicationName, ApplicationEnvironment applicationEnvironment)
		{
			this.clientId = clientId;
			this.clientSecret = clientSecret;
			this.applicationName = applicationName;
			// Resolved once here; both the token endpoint and the base for relative paths come
			// from this object.
			endpoints = Endpoints.GetEndpoints(applicationEnvironment);
			httpClient = new HttpClient();
			if (clientId.isNullOrEmpty()) throw new ArgumentNullException(nameof(clientId));
			if (clientSecret.isNullOrEmpty()) throw new ArgumentNullException(nameof(clientSecret));
			if (applicationName.isNullOrEmpty()) throw new ArgumentNullException(nameof(applicationName));
		}

		private async Task addAuthenticationToken(CancellationToken cancellationToken)
		{
			// A separate client with a 10-second timeout keeps the Basic credentials out of the
			// data client's default headers; it is disposed with its response after each fetch.
			using var authHttpClient = new HttpClient();
			var request = new HttpRequestMessage(HttpMethod.Post.ToSystemHTTPMethod(), endpoints.AuthenticationAPI);
			// The id and secret are joined with ':' and Base64-encoded for HTTP Basic auth. For
			// example, id "a" and secret "b" give "Basic YTpi".
			var byteArray = Encoding.ASCII.GetBytes(clientId + ":" + clientSecret);
			var encodeString = System.Convert.ToBase64String(byteArray);
			authHttpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
			authHttpClient.DefaultRequestHeaders.Add("Authorization", "Basic " + encodeString);
			authHttpClient.Timeout = new TimeSpan(0, 0, 10);
			// This is the form-encoded body of the token request: the scope is the application
			// name and tenantDomain is a fixed value.
			var content = new System.Collections.Generic.Dictionary<string, string>();
			content.Add("grant_type", "client_credentials");
			content.Add("tenantDomain", "insights.example");
			content.Add("scope", applicationName);
			request.Content = new FormUrlEncodedContent(content);
			using var response = await authHttpClient.SendAsync(request, cancellationToken);
			// A rejected token request throws UnauthorizedAccessException, which is separate from
			// the plain Exception that SendAsync throws for data requests.
			if (!response.IsSuccessStatusCode) throw new UnauthorizedAccessException(response.ToString());
			var responseContent = await new DorraRioHttpResponse().Initialize(response);
			// JObject.Parse throws if the body is not a JSON object, and that exception propagates
			// out of SendAsync.
			JObject json = JObject.Parse(responseContent.Content);
			JToken accessToken = json["access_token"];
			// If the response has no access_token, the header becomes "Bearer " with nothing after it.
			AddHeader("Authorization", "Bearer " + Convert.ToString(accessToken));
		}

		public int GetTimeout()
		{
			return timeout;
		}

		private void AddUserAgent(ProductInfoHeaderValue entry)
		{
			var headers = httpClient.DefaultRequestHeaders.UserAgent;
			if (!headers.Any(hv => hv.Product.Name.Equals(entry.Product.Name, StringComparison.OrdinalIgnoreCase)))
			{
				headers.Add(entry);
			}
		}

		public IHttpClient SetTimeout(int timeoutInSeconds)
		{
			this.timeout = timeoutInSeconds;
			return this;
		}

		public IHttpClient AddUserAgent(string productName, string version)
		{
			var productInfoHeaderValue = HttpHeaderExtensions.CreateProductInfoHeader(productName, version);
			AddUserAgent(productInfoHeaderValue);
			return this;

		}

		private void TryAddHeader(string name, string value)
		{
			try
			{
				if (!string.IsNullOrEmpty(value))
				{
					httpClient.DefaultRequestHeaders.Add(name, value);
				}
			}
			catch (Exception e)
			{
				Logger.Instance.Log(e, "TryAddHeader");
			}
		}


		#region IDisposable Support
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				httpClient.Dispose();
			}
		}
		#endregion

		public IHttpClient AddHeader(string name, string value)
		{
			TryAddHeader(name, value);
			return this;
		}

		public IHttpClient SetUploadBytes(byte[] uploadData)
		{
			this.uploadData = uploadData;
			return this;
		}

		public IHttpClient SetJsonContent(string jsonObject)
		{
			jsonContent = new StringContent(jsonObject, Encoding.UTF8, "application/json");
			return this;
		}

		public IHttpClient CreateRequest(HttpMethod httpMethod, string relativePath, Uri uri = null)
		{
			uploadData = null;
			jsonContent = null;
			// A fresh HttpClient per request drops the previous request's headers, including the
			// old bearer token, so each send authenticates again. The previous client is disposed.
			httpClient.Dispose();
			httpClient = new HttpClient();
			// Relative paths resolve against endpoints.InsightsAPI by Uri rules, so whether that
			// base ends in '/' decides whether its last segment is kept.
			this.uri = uri ?? new Uri(endpoints.InsightsAPI, relativePath);
			method = httpMethod;
			return this;
		}

		private HttpClient httpClient;

		public async Task<DorraRioHttpResponse> SendAsync(CancellationToken cancellationToken, bool authenticate = true)
		{
			// The message is built before the token is fetched. The token goes onto httpClient's
			// default headers, which are merged into this message when it is sent.
			var request = new HttpRequestMessage(this.method.ToSystemHTTPMethod(), this.uri);

			// With authenticate false, the request carries only the headers added to the current
			// HttpClient since CreateRequest replaced it.
			if (authenticate)
			{
				await addAuthenticationToken(cancellationToken);
			}
			if (uploadData != null)
			{
				request.Content = new ByteArrayContent(uploadData);
			}

			// JSON is applied after the bytes, so it wins when both are set.
			if (jsonContent != null)
			{
				request.Content = jsonContent;
			}

			// The response is disposed when this method returns, so Initialize has to finish
			// reading it first, and the await makes sure it does.
			using var response = await httpClient.SendAsync(request, cancellationToken);
			if (!response.IsSuccessStatusCode) throw new Exception(response.ToString());
			return await new DorraRioHttpResponse().Initialize(response);
		}
	}
}
