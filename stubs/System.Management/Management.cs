// Stand-in for WMI (the framework's System.Management), whose queries Mono does not implement.
// It answers the few classes that SystemInfoWMI asks for from this machine, read when asked:
// /etc/os-release, /proc/meminfo, /proc/cpuinfo, the primary screen and the network interfaces.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;

namespace System.Management
{
    public class ManagementClass
    {
        private readonly string mClassName;

        public ManagementClass(string className)
        {
            mClassName = className;
        }

        public ManagementObjectCollection GetInstances()
        {
            switch (mClassName)
            {
                case "Win32_OperatingSystem":
                    return new ManagementObjectCollection(new ManagementObject(
                        ("Caption", ReadValue("/etc/os-release", "PRETTY_NAME", '=')?.Trim('"')),
                        ("Version", Environment.OSVersion.Version.ToString()),
                        ("CSDVersion", null),
                        ("OSArchitecture", Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit")));
                // TotalPhysicalMemory is a long here, where WMI gives a UInt64, so code that
                // unboxes it as ulong would fail against this stub.
                case "Win32_ComputerSystem":
                    // MemTotal is given in kB.
                    long memory = long.Parse(ReadValue("/proc/meminfo", "MemTotal", ':').Split(' ')[0]) * 1024;
                    return new ManagementObjectCollection(new ManagementObject(("TotalPhysicalMemory", memory)));
                // Only one processor instance is returned here, and NumberOfCores holds
                // Environment.ProcessorCount, the logical processor count. WMI instead gives one
                // instance per processor, each with its physical core count.
                case "Win32_Processor":
                    return new ManagementObjectCollection(new ManagementObject(
                        ("Name", ReadValue("/proc/cpuinfo", "model name", ':')),
                        ("NumberOfCores", Environment.ProcessorCount),
                        ("MaxClockSpeed", MaxClockSpeed()),
                        ("DataWidth", Environment.Is64BitOperatingSystem ? 64 : 32)));
                case "Win32_VideoController":
                    return new ManagementObjectCollection(PrimaryScreen());
                case "Win32_NetworkAdapter":
                    return new ManagementObjectCollection(NetworkInterface.GetAllNetworkInterfaces().Select(nic => new ManagementObject(
                        ("PhysicalAdapter", nic.NetworkInterfaceType != NetworkInterfaceType.Loopback),
                        ("AdapterType", nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? "Ethernet 802.3" : nic.NetworkInterfaceType.ToString()),
                        ("NetConnectionID", nic.Name),
                        ("Description", nic.Description),
                        ("Speed", nic.Speed),
                        ("NetConnectionStatus", nic.OperationalStatus == OperationalStatus.Up ? 2 : 7))).ToArray());
                default:
                    // An unknown class throws ArgumentException here, whereas WMI throws
                    // ManagementException.
                    throw new ArgumentException("Invalid class: " + mClassName);
            }
        }

        /// <summary>
        /// The value of the first "name SEPARATOR value" line of a file, or null.
        /// </summary>
        private static string ReadValue(string path, string name, char separator)
        {
            foreach (string line in File.ReadAllLines(path))
            {
                int index = line.IndexOf(separator);
                if (index > 0 && line.Substring(0, index).Trim() == name)
                    return line.Substring(index + 1).Trim();
            }
            return null;
        }

        private static object MaxClockSpeed()
        {
            // Given in kHz, where the machine tells it.
            const string path = "/sys/devices/system/cpu/cpu0/cpufreq/cpuinfo_max_freq";
            return File.Exists(path) ? (object)(int)(long.Parse(File.ReadAllText(path).Trim()) / 1000) : null;
        }

        private static ManagementObject[] PrimaryScreen()
        {
            try
            {
                System.Windows.Forms.Screen screen = System.Windows.Forms.Screen.PrimaryScreen;
                return new[] { new ManagementObject(
                    ("CurrentHorizontalResolution", screen.Bounds.Width),
                    ("CurrentVerticalResolution", screen.Bounds.Height),
                    ("CurrentBitsPerPixel", screen.BitsPerPixel)) };
            }
            catch (Exception)
            {
                // No display.
                return new ManagementObject[0];
            }
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly ManagementObject[] mInstances;

        internal ManagementObjectCollection(params ManagementObject[] instances)
        {
            mInstances = instances;
        }

        public int Count
        {
            get { return mInstances.Length; }
        }

        public IEnumerator GetEnumerator()
        {
            return mInstances.GetEnumerator();
        }
    }

    public class ManagementBaseObject
    {
        internal ManagementBaseObject(params (string Name, object Value)[] properties)
        {
            Properties = new PropertyDataCollection(properties.ToDictionary(p => p.Name, p => p.Value));
        }

        public PropertyDataCollection Properties { get; }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(params (string Name, object Value)[] properties) : base(properties)
        {
        }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, object> mValues;

        internal PropertyDataCollection(Dictionary<string, object> values)
        {
            mValues = values;
        }

        /// <summary>
        /// A property that the class lacks throws, as WMI does.
        /// </summary>
        public PropertyData this[string propertyName]
        {
            // A missing name surfaces as KeyNotFoundException from the dictionary, not the
            // ManagementException that WMI throws.
            get { return new PropertyData(mValues[propertyName]); }
        }
    }

    public class PropertyData
    {
        internal PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }
}
