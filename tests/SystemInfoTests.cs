/*
 * Tests of system information. SystemInfoWMITests compares each SystemInfoWMI result with
 * /proc/meminfo, /etc/os-release, the .NET environment, the Windows Forms primary screen or
 * DriveInfo. SystemInfoTests writes its own values under three machine-hive keys, checks what
 * SystemInfo reads from them, and deletes the keys again in finally. It also sets and restores the
 * two processor architecture variables to check Is64BitMachine.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Rem.BusinessLogic;
using Xunit;

namespace Tests
{
    public class SystemInfoWMITests
    {
        static string ReadValue(string path, string name, char separator)
        {
            // Takes the first line that starts with the name followed by the separator or a space,
            // and returns the trimmed text after the first separator. "MemTotal:  2048 kB" gives
            // "2048 kB". First throws if no line matches.
            string line = File.ReadAllLines(path).First(l => l.StartsWith(name + separator) || l.StartsWith(name + " "));
            return line.Substring(line.IndexOf(separator) + 1).Trim();
        }

        [Fact]
        public void GetMemoryIsMemTotal()
        {
            long kilobytes = long.Parse(ReadValue("/proc/meminfo", "MemTotal", ':').Split(' ')[0]);
            // The value is in kB, so 2048 kB is expected as 2097152 bytes.
            Assert.Equal(kilobytes * 1024, SystemInfoWMI.GetMemory());
        }

        [Fact]
        public void GetProcessorInfoCountsTheCores()
        {
            SystemInfo.CPU cpu = SystemInfoWMI.GetProcessorInfo();
            // Expects one processor package, with as many cores as ProcessorCount.
            Assert.Equal(Environment.ProcessorCount, cpu.NumberOfCores);
            Assert.Equal(1, cpu.NumberOfCPUs);
        }

        [Fact]
        public void GetOSInfoGivesTheNameAndVersion()
        {
            SystemInfo.OS os = SystemInfoWMI.GetOSInfo();
            // PRETTY_NAME is quoted in the file, so the quotes are trimmed.
            Assert.Equal(ReadValue("/etc/os-release", "PRETTY_NAME", '=').Trim('"'), os.Name);
            // The version text ends with one space after the OS version.
            Assert.Equal(Environment.OSVersion.Version + " ", os.Version);
        }

        [Fact]
        public void GetScreenInfoGivesThePrimaryScreen()
        {
            SystemInfo.Screen screen = Assert.Single(SystemInfoWMI.GetScreenInfo());
            Assert.Equal(System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width, screen.HorizontalResolution);
            Assert.Equal(System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height, screen.VerticalResolution);
        }

        [Fact]
        public void GetNetworkInfoSkipsLoopback()
        {
            SystemInfo.Network[] adapters = SystemInfoWMI.GetNetworkInfo();
            Assert.NotEmpty(adapters);
            // The loopback adapter named lo is left out, and every other adapter reports one of
            // the two states.
            Assert.DoesNotContain(adapters, a => a.Name == "lo");
            Assert.All(adapters, a => Assert.Contains(a.Status, new[] { "Connected", "Media disconnected" }));
        }

        [Fact]
        public void GetFileSystemInfoGivesOneEntryADrive()
        {
            // Expects one entry per drive, in the same order, with each DriveLetter equal to that
            // drive's Name.
            Assert.Equal(DriveInfo.GetDrives().Select(d => d.Name), SystemInfoWMI.GetFileSystemInfo().Select(f => f.DriveLetter));
        }
    }

    /// <summary>
    /// Tests in the same named collection run one at a time, which matters because this class
    /// deletes and writes machine keys.
    /// </summary>
    [Collection("System registry")]
    public class SystemInfoTests
    {
        const string WindowsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        const string JavaKey = @"SOFTWARE\JavaSoft\Java Runtime Environment";
        const string ProcessorKey = @"Hardware\Description\System\CentralProcessor";

        [Fact]
        public void RegistryValuesAreReadAndMissingOnesAreEmpty()
        {
            // The keys are deleted first so that missing values can be checked: strings read as ""
            // and numbers as 0.
            foreach (string key in new[] { WindowsKey, JavaKey, ProcessorKey })
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            Assert.Equal("", SystemInfo.GetOSName());
            Assert.Equal("", SystemInfo.GetJavaVersion());
            SystemInfo.CPU none = SystemInfo.GetProcessorInfo();
            Assert.Equal(("", 0, 0), (none.MainCPU, none.NumberOfCores, none.Speed));

            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(WindowsKey))
                    key.SetValue("ProductName", "Windows 10 Pro");
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(JavaKey))
                    key.SetValue("CurrentVersion", "1.8");
                // Subkey 0 gives the name and speed. The empty subkey 1 counts only toward the
                // cores, so two subkeys give NumberOfCores 2.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ProcessorKey + @"\0"))
                {
                    key.SetValue("ProcessorNameString", "Test CPU");
                    key.SetValue("~MHz", 2400, RegistryValueKind.DWord);
                }
                Registry.LocalMachine.CreateSubKey(ProcessorKey + @"\1").Dispose();

                Assert.Equal("Windows 10 Pro", SystemInfo.GetOSName());
                Assert.Equal("1.8", SystemInfo.GetJavaVersion());
                SystemInfo.CPU cpu = SystemInfo.GetProcessorInfo();
                Assert.Equal(("Test CPU", 2, 2400), (cpu.MainCPU, cpu.NumberOfCores, cpu.Speed));
            }
            finally
            {
                // Removed even when an assertion failed, so later runs start without these keys.
                foreach (string key in new[] { WindowsKey, JavaKey, ProcessorKey })
                    Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
        }

        [Fact]
        public void GetScreenInfoListsTheScreens()
        {
            SystemInfo.Screen screen = Assert.Single(SystemInfo.GetScreenInfo());
            Assert.True(screen.IsPrimary);
            // The name must hold no NUL character.
            Assert.DoesNotContain("\0", screen.Name);
            Assert.Equal(System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width, screen.HorizontalResolution);
        }

        [Fact]
        public void Is64BitMachineReadsBothArchitectureVariables()
        {
            string architecture = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
            string wow64 = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432");
            try
            {
                Environment.SetEnvironmentVariable("PROCESSOR_ARCHITEW6432", null);
                Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", null);
                // With neither variable set, the machine counts as 32-bit.
                Assert.False(SystemInfo.Is64BitMachine());
                Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", "x86");
                Assert.False(SystemInfo.Is64BitMachine());
                // PROCESSOR_ARCHITEW6432 set to AMD64 makes the machine 64-bit even while
                // PROCESSOR_ARCHITECTURE is x86, as for a 32-bit process on a 64-bit machine.
                Environment.SetEnvironmentVariable("PROCESSOR_ARCHITEW6432", "AMD64");
                Assert.True(SystemInfo.Is64BitMachine());
                Environment.SetEnvironmentVariable("PROCESSOR_ARCHITEW6432", null);
                // ARM64 in PROCESSOR_ARCHITECTURE alone also counts as 64-bit.
                Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", "ARM64");
                Assert.True(SystemInfo.Is64BitMachine());
            }
            finally
            {
                // Both variables are restored, since the whole process shares them.
                Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", architecture);
                Environment.SetEnvironmentVariable("PROCESSOR_ARCHITEW6432", wow64);
            }
        }
    }
}
