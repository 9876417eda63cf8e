/*
 * Maps the library's HttpMethod enum to the matching System.Net.Http.HttpMethod instance.
 */
using DorraRio.Http;

namespace DorraRio
{
	public static class HttpMethodExtension
	{
		public static System.Net.Http.HttpMethod ToSystemHTTPMethod(this HttpMethod method)
		{
			// Get is preset, so an enum value with no case, such as an out-of-range cast, maps to
			// GET instead of throwing.
			System.Net.Http.HttpMethod httpMethod = System.Net.Http.HttpMethod.Get;
			switch (method)
			{
				case HttpMethod.Delete:
					httpMethod = System.Net.Http.HttpMethod.Delete;
					break;
				case HttpMethod.Put:
					httpMethod = System.Net.Http.HttpMethod.Put;
					break;
				case HttpMethod.Post:
					httpMethod = System.Net.Http.HttpMethod.Post;
					break;
				case HttpMethod.Get:
					httpMethod = System.Net.Http.HttpMethod.Get;
					break;
				case HttpMethod.Options:
					httpMethod = System.Net.Http.HttpMethod.Options;
					break;
				case HttpMethod.Trace:
					httpMethod = System.Net.Http.HttpMethod.Trace;
					break;
				case HttpMethod.Head:
					httpMethod = System.Net.Http.HttpMethod.Head;
					break;
				default:
					break;
			}
			return httpMethod;
		}
	}
}
