/*
 * Gathers a snapshot of the local machine: processor architecture, OS name and version, Java
 * runtime version, processor details, attached screens and drive file systems. Each static method
 * stands alone and reads the process environment, the registry through CtxRegistry, Windows Forms
 * or DriveInfo, so there is no shared state and no call order to keep. Where the code checks for a
 * null registry value, it becomes an empty string, or zero for the speed.
 */
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Shared;
using CtxUtility;

namespace Rem.BusinessLogic
{
    public class SystemInfo
    {
        public struct FileSystemInfo
        {
            public string DriveLetter;
            public string FileSystem;
        }

        public struct Network
        {
            public string Type;
            public string Description;
            public string Name;
            public int Speed;
            public string Status;
        }

        public struct OS
        {
            public string Name;
            public string Version;
            public string Architecture;
        }

        public struct CPU
        {
            public int NumberOfCPUs;
            public string MainCPU;
            public int NumberOfCores;
            public int Speed;
            public int DataWidth;
        }

        public struct Screen
        {
            public int HorizontalResolution;
            public int VerticalResolution;
            public int BitsPerPixel;
            public bool IsPrimary;
            public string Name;
        }

        /// <summary>
        /// Returns false only when PROCESSOR_ARCHITECTURE is empty or starts with "x86" and
        /// PROCESSOR_ARCHITEW6432 is also empty; a 32-bit process on 64-bit Windows sees "x86" but
        /// has PROCESSOR_ARCHITEW6432 set, so it gets true. "AMD64" also gives true.
        /// </summary>
        public static bool Is64BitMachine()
        {
            string processor_architecture = System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
            string processor_architew6432 = System.Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432");

            // The inner if is the whole body of this one, so both conditions must hold before
            // false is returned.
            if (string.IsNullOrEmpty(processor_architecture) ||
                string.Compare(processor_architecture, 0, "x86", 0, 3, System.StringComparison.OrdinalIgnoreCase) == 0)
                if (string.IsNullOrEmpty(processor_architew6432))
                {
                    return false;
                }

            return true;
        }

        public static System.OperatingSystem GetOS()
        {
            return System.Environment.OSVersion;
        }

        /// <summary>
        /// Compares only the major version: 5.1 gives false, 6.0 and any higher major give true.
        /// </summary>
        public static bool IsWinVistaOrHigher()
        {
            return GetOS().Version.Major > 5 /*Win XP is 5.1*/;
        }

        public static string GetOSName()
        {
            var name = CtxRegistry.GetValue(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
            return name != null ? name.ToString() : "";
        }

        public static string GetOSVersion()
        {
            return System.Environment.OSVersion.ToString();
        }

        public static string GetJavaVersion()
        {
            var name = CtxRegistry.GetValue(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\JavaSoft\Java Runtime Environment", "CurrentVersion");
            return name != null ? name.ToString() : "";
        }

        /// <summary>
        /// The name and speed come from processor 0 only, and NumberOfCPUs and DataWidth stay at
        /// their default of zero.
        /// </summary>
        public static CPU GetProcessorInfo()
        {
            CPU cpu = new CPU();
            var mainCpu = CtxRegistry.GetValue(Microsoft.Win32.Registry.LocalMachine, @"Hardware\Description\System\CentralProcessor\0", "ProcessorNameString");
            cpu.MainCPU = mainCpu != null ? mainCpu.ToString() : "";
            // The core count is the number of subkeys under CentralProcessor, not a value read
            // from any one processor key.
            cpu.NumberOfCores = CtxRegistry.GetSubKeyCount(Microsoft.Win32.Registry.LocalMachine, @"Hardware\Description\System\CentralProcessor");
            var speed = CtxRegistry.GetValue(Microsoft.Win32.Registry.LocalMachine, @"Hardware\Description\System\CentralProcessor\0", "~MHz");
            // A missing ~MHz value becomes "0" and converts to 0.
            cpu.Speed = System.Convert.ToInt32(speed != null ? speed.ToString() : "0");
            return cpu;
        }

        /// <summary>
        /// Returns null, not an empty array, when no screens are reported.
        /// </summary>
        public static Screen[] GetScreenInfo()
        {
            Screen[] retVal = null;
            System.Windows.Forms.Screen[] screens = System.Windows.Forms.Screen.AllScreens;

            if (screens != null && screens.Length > 0)
            {
                retVal = new Screen[screens.Length];
                for (int i = 0; i < retVal.Length; i++)
                {
                    string screenName;

                    // DeviceName is cut at its first NUL character, so any trailing NULs and the
                    // characters after them are dropped; without a NUL the whole name is kept.
                    int screenNull = screens[i].DeviceName.IndexOf("\0", System.StringComparison.Ordinal);

                    if (screenNull == -1)
                    {
                        screenName = screens[i].DeviceName;
                    }
                    else
                    {
                        screenName = screens[i].DeviceName.Substring(0, screenNull);
                    }

                    retVal[i] = new Screen();
                    retVal[i].Name = screenName;
                    retVal[i].IsPrimary = screens[i].Primary;
                    retVal[i].BitsPerPixel = screens[i].BitsPerPixel;
                    // Resolution is the pixel size of the screen's Bounds.
                    retVal[i].HorizontalResolution = screens[i].Bounds.Width;
                    retVal[i].VerticalResolution = screens[i].Bounds.Height;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns null, not an empty array, when no drives are found; DriveLetter holds the
        /// drive's Name as DriveInfo gives it, such as "C:\".
        /// </summary>
        public static FileSystemInfo[] GetFileSystemInfo()
        {
            FileSystemInfo[] retVal = null;
            // DriveFormat throws IOException for a drive that is not ready, such as an empty
            // optical drive, so such a drive is reported as "Not Ready".
            DriveInfo[] drives = DriveInfo.GetDrives();

            if (drives != null && drives.Length > 0)
            {
                retVal = new FileSystemInfo[drives.Length];
                for (int i = 0; i < retVal.Length; i++)
                {
                    retVal[i] = new FileSystemInfo();
                    retVal[i].DriveLetter = drives[i].Name;
                    retVal[i].FileSystem = drives[i].IsReady ? drives[i].DriveFormat : "Not Ready";
                }
            }

            return retVal;
        }
    }
}
