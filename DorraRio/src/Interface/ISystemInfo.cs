using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace DorraRio.Interface
{
	/// <summary>
	/// Platform and network details; DorraRioDeviceInfoPropertySet holds them as JSON values for
	/// events.
	/// </summary>
	public interface ISystemInfo
	{
		int BatteryLevel { get; }
		string NetworkType { get; }

		string OS { get; }

		string OSVersion { get; }

		string Platform { get; }

		bool IsNetworkConnected { get; }

		string GetIdentifier();

		IDictionary<string, JToken> DorraRioDeviceInfoPropertySet { get; }

		/// <summary>
		/// Only member with a setter, so callers can fill in the address afterwards.
		/// </summary>
		string UserIp { get; set; }

		string InsightsSdkVersion { get; }

		string IntegratedClientVersion { get; }
	}
}
