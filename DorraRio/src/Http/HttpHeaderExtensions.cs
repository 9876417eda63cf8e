using System;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;

namespace DorraRio.Http
{
    /// <summary>
    /// Extensions to facilitate working with headers.
    /// </summary>
    internal static class HttpHeaderExtensions
    {
        /// <summary>
        /// Defines a regex matching the characters that are removed from an entry in a product info header.
        /// </summary>
        private static readonly Regex SanitiseUserAgentPattern = new Regex("[~`!@#$%^&*(), ]");

        /// <summary>
        /// Creates a product info header suitable to be added 
        /// to the User-Agent header.
        /// </summary>
        /// <param name="productName">Name of the product.</param>
        /// <param name="version">Product Version.</param>
        /// <returns>A ProductInfoHeaderValue that can be added to the User-Agent header.</returns>
        public static ProductInfoHeaderValue CreateProductInfoHeader(string productName, string version)
        {
            // Both parts lose the characters ~`!@#$%^&*(), and space, e.g. "My App (beta)" becomes
            // "MyAppbeta". Other characters outside HTTP token rules still reach
            // ProductInfoHeaderValue, which throws. A null part throws in Regex.Replace.
            var sanitisedProductName = SanitiseUserAgentInfoEntry(productName);
            var sanitisedVersion = SanitiseUserAgentInfoEntry(version);

           return new ProductInfoHeaderValue(sanitisedProductName, sanitisedVersion);
        }

        /// <summary>
        /// Copy the http header values
        /// </summary>
        /// <param name="from"><see cref="HttpContentHeaders"/>; the value to be copied.</param>
        /// <param name="to"><see cref="HttpContentHeaders"/>; the to content.</param>
        public static void CopyTo(this HttpContentHeaders from, HttpContentHeaders to)
        {
            foreach (var header in from)
            {
                // Raw values are copied without being parsed again, so values the typed parser
                // would reject are still carried over.
                to.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        /// <summary>
        /// Appends the request with Accept Json headers.
        /// </summary>
        /// <param name="request"><see cref="HttpRequestHeaders"/>; the request to append.</param>
        public static void AcceptJson(this HttpRequestHeaders request)
        {
            request.Accept.Add(new MediaTypeWithQualityHeaderValue(Constants.JsonContentType));
        }
        
        /// <summary>
        /// Appends the request with the If-Match header.
        /// </summary>
        /// <param name="request"><see cref="HttpRequestHeaders"/>; the request to append.</param>
        /// <param name="etag"><see cref="string"/>; the concurrency tag (eTag).</param>.
        public static void IfMatch(this HttpRequestHeaders request, string etag)
        {
            // A null etag leaves If-Match unset. A non-null one must be a quoted string such as
            // "\"abc\"", or EntityTagHeaderValue throws.
            if (etag != null)
            {
                request.IfMatch.Add(new EntityTagHeaderValue(etag));
            }
        }

        /// <summary>
        /// Appends the request with the If-Modified-Since header.
        /// </summary>
        /// <param name="request"><see cref="HttpRequestHeaders"/>; the request to append.</param>
        /// <param name="after"><see cref="DateTime"/>; when was the request updated.</param>.
        public static void IfModifiedSince(this HttpRequestHeaders request, DateTimeOffset? after)
        {
            // Without a value, If-Modified-Since is left unset.
            if (after.HasValue)
            {
                request.IfModifiedSince = after.Value;
            }
        }

        /// <summary>
        /// Appends the request with the paged range.
        /// </summary>
        /// <param name="request"><see cref="HttpRequestHeaders"/>; the request to append.</param>
        /// <param name="batchSize"><see cref="long"/>; the page size.</param>.
        /// <param name="from"><see cref="long"/>; the offset in the paged list.</param>.
        public static void AppendPagedRange(this HttpRequestHeaders request, long? batchSize = null, long? from = null)
        {
            if (batchSize != null)
            {
                // The end is inclusive: batchSize 50 from 100 gives items=100-149. A batchSize of
                // 0 puts the end below the start, which RangeHeaderValue rejects.
                long offset = from ?? 0, to = (offset + batchSize ?? 0) - 1;
                request.Range = new RangeHeaderValue(offset, to) { Unit = "items" };
            }
        }

        /// <summary>
        /// Appends the request with the paged range.
        /// </summary>
        /// <param name="request"><see cref="HttpRequestHeaders"/>; the request to append.</param>
        /// <param name="from"><see cref="long"/>; the interval start, inclusive.</param>.
        /// <param name="to"><see cref="long"/>; the interval end value, inclusive.</param>.
        public static void AppendRange(this HttpRequestHeaders request, long? from = null, long? to = null)
        {
            // The unit is bytes by default. Only from gives an open range such as bytes=500-, and
            // only to gives the last N bytes, such as bytes=-500.
            if (from != null || to != null)
            {
                request.Range = new RangeHeaderValue(from, to);
            }
        }

        /// <summary>
        /// Remove the invalid characters related to product info header.
        /// Use the <see cref="CreateProductInfoHeader(string, string)"/> to create the entry.
        /// </summary>
        /// <param name="entry">The input value to be sanitised.</param>
        /// <returns>The string value with the invalid characters removed.</returns>
        public static string SanitiseUserAgentInfoEntry(string entry)
        {
            // Replace known invalid characters.
            return SanitiseUserAgentPattern.Replace(entry, string.Empty);
        }
    }
}
