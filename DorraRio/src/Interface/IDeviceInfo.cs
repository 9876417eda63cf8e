/*
 * Extends ISystemInfo with hardware, screen size, orientation and power-saver details.
 */
namespace DorraRio.Interface
{
	public interface IDeviceInfo : ISystemInfo
	{
		string DeviceArchitecture { get; }
		double Height { get; }
		double Width { get; }
		bool IsPowerSaverMode { get; }

		string DeviceModel { get; }
		string ManuFacturer { get; }
		string Processor { get; }

		DeviceOrientation Orientation { get; }
	}
}
