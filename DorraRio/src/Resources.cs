namespace DorraRio
{
	/// <summary>
	/// Const messages are copied into each use when the code is compiled.
	/// </summary>
	internal static class Resources
	{
		/// <summary>
		/// The default error message.
		/// </summary>
		public const string ErrorMessageUnknown = "Unknown error";

		/// <summary>
		/// The response not supported message format.
		/// </summary>
		public const string ResponseNotSupportedFormat = "Http response content is not in JSON format.";
	}
}
