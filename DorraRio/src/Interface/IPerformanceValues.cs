/*
 * Exposes system total and available memory, both as strings.
 */
namespace DorraRio.Interface
{
	public interface IPerformanceValues
	{
		string SystemTotalMemory { get; }

		string SystemAvailableMemory { get; }
	}
}
