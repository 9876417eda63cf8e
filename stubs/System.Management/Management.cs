// Stand-in for Windows' WMI (System.Management), which only throws PlatformNotSupportedException
// off Windows. It answers the queries that DorraRio.NETStandard makes from this machine:
// Win32_OperatingSystem from /etc/os-release and /proc/meminfo, Win32_Battery from
// /sys/class/power_supply. Any other class gives no rows.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    public class ManagementObject
    {
        private readonly IDictionary<string, object> properties;

        internal ManagementObject(IDictionary<string, object> properties)
        {
            this.properties = properties;
        }

        /// <summary>
        /// A property name the row lacks gives null in this stub, unlike System.Management, which
        /// throws a ManagementException.
        /// </summary>
        public object this[string propertyName] =>
            properties.TryGetValue(propertyName, out var value) ? value : null;
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
    {
        private readonly List<ManagementObject> rows;

        internal ManagementObjectCollection(List<ManagementObject> rows)
        {
            this.rows = rows;
        }

        public IEnumerator<ManagementObject> GetEnumerator() => rows.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Holds no handles here, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private const string PowerSupplyFolder = "/sys/class/power_supply";
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ObjectQuery query)
        {
            this.query = query;
        }

        public ManagementObjectSearcher(string queryString) : this(new ObjectQuery(queryString))
        {
        }

        public ManagementObjectCollection Get()
        {
            // Only the class name after FROM is read; a WHERE clause or a property list in the
            // query is ignored, unlike WMI, which evaluates the whole WQL query.
            var match = Regex.Match(query.QueryString, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase);
            var className = match.Success ? match.Groups[1].Value : string.Empty;
            var rows = new List<ManagementObject>();
            if (className.Equals("Win32_OperatingSystem", StringComparison.OrdinalIgnoreCase))
            {
                rows.Add(OperatingSystem());
            }
            else if (className.Equals("Win32_Battery", StringComparison.OrdinalIgnoreCase) && Directory.Exists(PowerSupplyFolder))
            {
                foreach (var supply in Directory.GetDirectories(PowerSupplyFolder).OrderBy(path => path))
                {
                    if (ReadValue(Path.Combine(supply, "type")) == "Battery")
                    {
                        rows.Add(Battery(supply));
                    }
                }
            }
            return new ManagementObjectCollection(rows);
        }

        /// <summary>
        /// Holds no handles here, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        private static ManagementObject OperatingSystem()
        {
            var memory = ReadKeyValues("/proc/meminfo", ':');
            var release = ReadKeyValues("/etc/os-release", '=');
            return new ManagementObject(new Dictionary<string, object>
            {
                { "Caption", release.TryGetValue("PRETTY_NAME", out var name) ? name.Trim('"') : null },
                { "TotalVisibleMemorySize", Kilobytes(memory, "MemTotal") },
                { "FreePhysicalMemory", Kilobytes(memory, "MemAvailable") },
            });
        }

        private static ManagementObject Battery(string supply)
        {
            object charge = null;
            if (ushort.TryParse(ReadValue(Path.Combine(supply, "capacity")), out var capacity))
            {
                charge = capacity;
            }
            return new ManagementObject(new Dictionary<string, object> { { "EstimatedChargeRemaining", charge } });
        }

        /// <summary>
        /// /proc/meminfo gives "MemTotal:  16384256 kB", the unit WMI uses.
        /// </summary>
        private static object Kilobytes(IDictionary<string, string> memory, string key)
        {
            if (memory.TryGetValue(key, out var text) && ulong.TryParse(text.Split(' ')[0], out var kilobytes))
            {
                return kilobytes;
            }
            return null;
        }

        private static IDictionary<string, string> ReadKeyValues(string path, char separator)
        {
            var values = new Dictionary<string, string>();
            if (!File.Exists(path))
            {
                return values;
            }
            foreach (var line in File.ReadAllLines(path))
            {
                var index = line.IndexOf(separator);
                if (index > 0)
                {
                    values[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
                }
            }
            return values;
        }

        private static string ReadValue(string path)
        {
            try
            {
                return File.ReadAllText(path).Trim();
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
