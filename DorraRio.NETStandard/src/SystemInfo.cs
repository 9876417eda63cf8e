/*
 * Describes the host machine for analytics: OS name and version, platform, battery charge,
 * connectivity, host name, and this assembly's name and version. The OS name and battery level
 * come from WMI queries that run again on every property read. The device property set is built
 * lazily, once, from OS and OSVersion.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Net;
using DorraRio.Interface;
using System.Net.NetworkInformation;
using DorraRio.Constants;
using System.Management;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace DorraRio.NETStandard
{
    public class SystemInfo : ISystemInfo
    {
        /// <summary>
        /// Each read runs a new WMI query. With several batteries the last one listed wins, and
        /// with none the level is 0.
        /// </summary>
        public int BatteryLevel => GetBattery();

        public string NetworkType => "WIFI";

        public string OS => GetOs();

        public string OSVersion => Environment.OSVersion.Version.ToString();

        public string Platform => Environment.OSVersion.Platform.ToString();

        public bool IsNetworkConnected => NetworkInterface.GetIsNetworkAvailable();

        private IDictionary<string, JToken> dorraRioPropertySet = new Dictionary<string, JToken>();

        public IDictionary<string, JToken> DorraRioDeviceInfoPropertySet
        {
            get
            {
                // The empty check stops Dictionary.Add from throwing on duplicate keys on later
                // reads. The strings convert implicitly to JToken values.
                if (dorraRioPropertySet.Count == 0)
                {
                    dorraRioPropertySet.Add(EventKey.Device_OS, OS);
                    dorraRioPropertySet.Add(EventKey.Device_OsVersion, OSVersion);
                }

                return dorraRioPropertySet;
            }
        }

        /// <summary>
        /// Starts empty and changes only through the setter; nothing in this class fills it.
        /// </summary>
        private string _userIp = string.Empty;
        public string UserIp { 
            get => _userIp; 
            set
            {
                _userIp = value;
            }
        }

        /// <summary>
        /// Captured once per instance from the assembly that contains this code.
        /// </summary>
        private readonly AssemblyName assembly = Assembly.GetExecutingAssembly().GetName();
        public string InsightsSdkVersion
        {
            get
            {
                // Gives the assembly name, a space, then its four-part version.
                return string.Format("{0} {1}", assembly.Name, assembly.Version.ToString());
            }
        }

        public string IntegratedClientVersion
        {
            get
            {
                return "N/A";
            }
        }

        public string GetIdentifier()
        {            
            // The machine's DNS host name serves as the identifier, so every install on the same
            // host shares it.
            return Dns.GetHostName();
        }

        private int GetBattery()
        {
            int batteryLevel = 0;
            var wmiQuery = new ObjectQuery("Select * FROM Win32_Battery");
            using (var searcher = new ManagementObjectSearcher(wmiQuery))
            using (ManagementObjectCollection collection = searcher.Get())
            {
                foreach(ManagementObject mo in collection)
                {
                    if (mo["EstimatedChargeRemaining"] != null)
                        batteryLevel = System.Int32.Parse(mo["EstimatedChargeRemaining"].ToString());
                }
            }
            return batteryLevel;
        }

        private string GetOs()
        {
            string systemName = String.Empty;

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"))
            using (ManagementObjectCollection collection = searcher.Get())
            {
                foreach (var managementObject in collection)
                {
                    // Only the first row's Caption is used; with no rows the result stays an empty
                    // string.
                    systemName = managementObject["Caption"].ToString();
                    break;
                }
            }

            return systemName;
        }
    }
}
