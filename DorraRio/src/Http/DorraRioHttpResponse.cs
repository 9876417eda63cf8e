/*
 * Copies an HttpResponseMessage's body, headers, status and reason phrase into plain properties
 * that callers can read after the message is disposed. The second Initialize fills the same
 * properties from given values. Both return this instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace DorraRio.Http
{
    public class DorraRioHttpResponse : IDisposable
    {
        public string Content
        {
            get;
            private set;
        }

        public Dictionary<string, string> Headers
        {
            get;
            private set;
        }

        public bool IsSuccessStatusCode
        {
            get;
            private set;
        }

        public string ReasonPhrase
        {
            get;
            private set;
        }

        public DorraRioHttpStatusCode StatusCode
        {
            get;
            private set;
        }


        /// <summary>
        /// The message itself is never stored, so there is nothing to release here.
        /// </summary>
        public void Dispose()
        {
        }

        public async Task<DorraRioHttpResponse> Initialize(HttpResponseMessage httpResponseMessage)
        {
            // The whole body is read first, so Content is set before the status check below can
            // throw.
            this.Content = await httpResponseMessage.Content.ReadAsStringAsync();
            // The response's own headers and its content headers, each with its values joined.
            this.Headers = httpResponseMessage.Headers.Concat(httpResponseMessage.Content.Headers)
                .ToDictionary(header => header.Key, header => string.Join(", ", header.Value));
            this.IsSuccessStatusCode = httpResponseMessage.IsSuccessStatusCode;
            this.ReasonPhrase = httpResponseMessage.ReasonPhrase;
            // The cast keeps the numeric code, so it reads correctly only where
            // DorraRioHttpStatusCode uses the same numbers as HttpStatusCode.
            this.StatusCode = (DorraRioHttpStatusCode)httpResponseMessage.StatusCode;

            // On a failure status the properties are already filled, but the exception ends the
            // call and the caller never receives this instance.
            if(!httpResponseMessage.IsSuccessStatusCode)
                throw new Exception($"HTTP response failed with status code : {httpResponseMessage.StatusCode}, content : {this.Content.ToString()}");

            return this;
        }

        /// <summary>
        /// Stores the values unchecked, so isSuccessStatusCode need not match statusCode.
        /// </summary>
        public DorraRioHttpResponse Initialize(string content, Dictionary<string, string> headers, bool isSuccessStatusCode, string reasonPhrase, DorraRioHttpStatusCode statusCode)
        {
            this.Content = content;
            this.Headers = headers;
            this.IsSuccessStatusCode = isSuccessStatusCode;
            this.ReasonPhrase = reasonPhrase;
            this.StatusCode = statusCode;

            return this;
        }
    }
}
