/*
 * Declares a disposable HTTP client whose setup methods return an IHttpClient, so they can be
 * chained before SendAsync produces a DorraRioHttpResponse.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DorraRio.Utilities;

namespace DorraRio.Http
{
    public interface IHttpClient : IDisposable
    {
		int GetTimeout();

		/// <summary>
		/// The timeout is given in whole seconds.
		/// </summary>
		IHttpClient SetTimeout(int timeoutInSeconds);

		IHttpClient AddUserAgent(string productName, string version);

		IHttpClient AddHeader(string name, string value);

		IHttpClient SetUploadBytes(byte[] uploadData);

		IHttpClient SetJsonContent(string jsonObject);

		IHttpClient CreateRequest(HttpMethod httpMethod, string relativePath, Uri uri = null);

		/// <summary>
		/// Authentication is on unless the caller passes false.
		/// </summary>
		Task<DorraRioHttpResponse> SendAsync(CancellationToken cancellationToken, bool authenticate = true);
	}
}
