/*
 * Reports whether the internet is reachable by sending one HEAD request to a fixed public web
 * address. A 2xx reply means true, while any other status or any exception means false.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace DorraRio
{
    /// <summary>
    /// Reachable class.
    /// </summary> 
    public static class Reachable
    {

        /// <summary>
        /// The google host address.
        /// </summary>
        private const string GoogleHostAddress ="https://www.google.com";

        /// <summary>
        /// Check whehter internet is available or not
        /// </summary>
        /// <returns>True/False.</returns>
        public static async Task<bool> IsInternetAvailableAsync()
        {
            try
            {
                using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Head, GoogleHostAddress))
                {
                    // A new HttpClient is made and disposed on each call; ResponseHeadersRead lets
                    // SendAsync complete as soon as the headers arrive.
                    using (HttpClient client = new HttpClient())
                    {
                        using (HttpResponseMessage response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead))
                        {
                            return response.IsSuccessStatusCode;
                        }
                    }
                }
            }
            catch (System.Exception exp)
            {
                // Any exception, such as a DNS failure or a timeout, is logged here and reported
                // as false.
                Logger.Instance.Log(exp, "Network connected but unable to connect to Internet Eg: Guest network authentication");
                return false;
            }
        }
    }
}
