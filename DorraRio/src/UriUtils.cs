using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DorraRio.Utilities
{
    public static class UriUtils
    {
        /// <summary>
        /// The slash character.
        /// </summary>
        private const char Slash = '/';

        /// <summary>
        /// Ensure that trailing slash presents in a given URI.
        /// </summary>
        /// <param name="uri">URI as <see cref="string"/></param>
        /// <returns><see cref="string"/></returns>
        public static string CanonicalizeUri(string uri)
        {
            if (!string.IsNullOrWhiteSpace(uri) && !uri.EndsWith(Slash.ToString(), StringComparison.Ordinal))
            {
                uri += "/";
            }

            return uri;
        }

        /// <summary>
        /// Ensure that trailing slash presents in a given URI.
        /// </summary>
        /// <param name="uri">Current serviceUri</param>
        /// <returns>trailing slash applied uri <see cref="Uri"/>.</returns>
        public static Uri CanonicalizeUri(Uri uri)
        {
            if (uri != null && !uri.AbsoluteUri.EndsWith(Slash.ToString(), StringComparison.Ordinal))
            {
                uri = new Uri(uri.AbsoluteUri + "/");
            }

            return uri;
        }

        /// <summary>
        /// Creates query string from parameters.
        /// </summary>
        /// <param name="parameters"><see cref="string"/> pair as list of parameters.</param>
        /// <returns>Query string with following structure: key1=value1&key2=value2</returns>
        public static String GetQueryString(IEnumerable<KeyValuePair<string, string>> parameters)
        {
            StringBuilder sb = new StringBuilder();

            // Null or empty input gives an empty string.
            if (parameters != null && parameters.Any())
            {
                string format = "{0}={1}";

                foreach (var parameter in parameters)
                {
                    var key = Uri.EscapeDataString(parameter.Key);
                    // Both key and value are percent-escaped, so ("q", "a b") gives "q=a%20b". A
                    // null key or value makes EscapeDataString throw.
                    var value = Uri.EscapeDataString(parameter.Value);
                    sb.AppendFormat(CultureInfo.InvariantCulture, format, key, value);

                    // Every pair after the first is prefixed with &, e.g. "q=a%20b&n=1".
                    format = "&{0}={1}";
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Appends query string to specified uri.
        /// </summary>
        /// <param name="path">Uri as string.</param>
        /// <param name="queryString">Query string (if it has '?' at the beginning it will be removed).</param>
        /// <returns>Uri with query string.</returns>
        public static string AppendQuery(string path, string queryString)
        {
            if (!string.IsNullOrEmpty(queryString))
            {
                // Leading question marks are dropped. & is used when the path already has a query,
                // so ("/a?x=1", "?y=2") gives "/a?x=1&y=2".
                path = string.Format(CultureInfo.InvariantCulture, path.Contains("?") ? "{0}&{1}" : "{0}?{1}", path, queryString.TrimStart('?'));
            }

            return path;
        }
    }
}
