/*
 * Sends HTTP requests through one HttpClient that carries the app key and app name as default
 * headers on every call. A caller starts a request with CreateRequest, can attach a body with
 * SetUploadBytes or SetJsonContent, and then calls SendAsync. The method, URI and body are held in
 * fields that these calls share, so only one request can be built at a time. SendAsync logs the
 * request and the response, throws on a non-success status and wraps a successful response in a
 * DorraRioHttpResponse.
 */
using System;
using System.Threading;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Text;
using DorraRio.Http;
using HttpMethod = DorraRio.Http.HttpMethod;

namespace DorraRio
{
	public class DorraRioHttpClient : IHttpClient, IDisposable
	{
		private HttpMethod method;
		private System.Uri uri;
		private byte[] uploadData;
		private StringContent jsonContent;

		private string appName { get; }
		private string appKey { get; }
		private int timeout = 10;

		public DorraRioHttpClient(string appKey, string appName)
		{
			this.appKey = appKey;
			this.appName = appName;
			httpClient = new HttpClient();
			// isNullOrEmpty also rejects strings that are only whitespace, so an appKey of "  "
			// throws ArgumentNullException here.
			if (appKey.isNullOrEmpty()) throw new ArgumentNullException(nameof(appKey));
			if (appName.isNullOrEmpty()) throw new ArgumentNullException(nameof(appName));
			// These are default headers, so every request this client sends carries them.
			// TryAddHeader skips empty values, and it logs a header that is rejected instead of
			// throwing.
			this.AddHeader("x-api-key", appKey);
			this.AddHeader("x-app-name", appName);
		}

		public int GetTimeout()
		{
			return timeout;
		}

		private void AddUserAgent(ProductInfoHeaderValue entry)
		{
			var headers = httpClient.DefaultRequestHeaders.UserAgent;
			// Product names are compared case-insensitively, so adding "App" after "app" keeps
			// only the first entry.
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
			// Clearing both bodies stops a body set for the previous request from going out with
			// this one.
			uploadData = null;
			jsonContent = null;
			// With no explicit uri, relativePath resolves against the service base URL by Uri
			// rules. A path that starts with '/' replaces the base's whole path. Otherwise the
			// base's last segment is kept only if the base ends in '/'.
			this.uri = uri ?? new Uri(new Uri(LegacyEndPoints.SERVICE_BASE_URL), relativePath);
			method = httpMethod;
			return this;
		}

		private HttpClient httpClient;

		public async Task<DorraRioHttpResponse> SendAsync(CancellationToken cancellationToken, bool authenticate = false)
		{
			var request = new HttpRequestMessage(this.method.ToSystemHTTPMethod(), this.uri);
			Logger.Instance.Log("HTTP Request Message : " + request.ToString(), TraceEventType.Information);
			if (uploadData != null)
			{
				request.Content = new ByteArrayContent(uploadData);
			}

			// JSON is applied after the bytes, so when both were set the JSON replaces the byte
			// content.
			if (jsonContent != null)
			{
				request.Content = jsonContent;
			}

			var response = await httpClient.SendAsync(request, cancellationToken);
			Logger.Instance.Log("HTTP Response Message : " + response.ToString(), TraceEventType.Information);
			// A non-success status becomes a plain Exception whose message is the response's
			// string form, and the body is not read.
			if (!response.IsSuccessStatusCode) throw new Exception(response.ToString());
			return await new DorraRioHttpResponse().Initialize(response);
		}
	}
}
