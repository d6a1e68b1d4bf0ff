/*
 * Tests of the client's install lookup, version reading, trace switches, log file paths and
 * persistent tracing, run against the client's registry keys in both the machine and user hives
 * and against folders made by Collector. Every test starts from empty keys: the constructor clears
 * them, and Dispose clears them again after the test, so a value written by one test does not
 * reach the next. Tests that need an install first write its folder with SetInstallFolder, because
 * the calls under test find the install through that registry value. Persistent tracing is driven
 * through the built program with Collector.Launch, and its result is checked through the provider
 * file it writes and the session it registers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CtxUtility;
using Microsoft.Win32;
using Rem.BusinessLogic;
using Shared;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The client's install, trace switches and persistent tracing, on the client's registry keys.
    /// </summary>
    [Collection("Client install")]
    public sealed class ClientTests : IDisposable
    {
        /// <summary>
        /// Provider GUIDs for the two provider files; Both is listed in each file, so the tests can
        /// check that it appears only once in the merged list.
        /// </summary>
        const string Hdx = "5edb4c4e-e68c-4a52-b59f-0ee15641544b";
        const string Receiver = "9a6ed9b6-9876-4a6c-b7f1-f1151dad222c";
        const string Both = "0b0c7f5e-1f2a-4b4f-9d1e-3a6c2e8f7d10";

        /// <summary>
        /// The test output folder; the CdfTraceProviders.ctl written here supplies the Hdx list,
        /// and the version test copies its assemblies as client files.
        /// </summary>
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test. Dispose is
        /// called first to remove keys left by an aborted run, and LOCALAPPDATA is pinned so the
        /// default trace folders asserted below are known.
        /// </summary>
        public ClientTests()
        {
            Dispose();
            Environment.SetEnvironmentVariable("LOCALAPPDATA", "/tmp/localappdata");
        }

        public void Dispose()
        {
            // Passing false for throwOnMissingSubKey lets this run when the key is absent, as it
            // is on the constructor's first call.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Obrotro", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Obrotro", false);
        }

        /// <summary>
        /// Writes the InstallFolder value under the client install key of the given hive; the
        /// install lookups read it from there.
        /// </summary>
        static void SetInstallFolder(RegistryKey root, string folder)
        {
            CtxRegistry.SetValue(root, RegistryConstants.ClientInstallPath, RegistryConstants.InstallFolder, folder, RegistryValueKind.String);
        }

        /// <summary>
        /// Returns the first tab-separated field of each line, in file order. The test's provider
        /// files put a braced GUID and a name on each line, yet the expected results are bare
        /// GUIDs, so the program must write each GUID alone before the first tab.
        /// </summary>
        static string[] Providers(string ctlFile)
        {
            return File.ReadAllLines(ctlFile).Select(line => line.Split('\t')[0]).ToArray();
        }

        [Fact]
        public void PersistentTracingStartsWithTheProvidersOfTheCategory()
        {
            string install = Collector.NewFolder();
            SetInstallFolder(Registry.LocalMachine, install + "/");
            // The install folder's file lists Receiver and Both, while the file in the output
            // folder lists Hdx and Both.
            File.WriteAllText(Path.Combine(install, "ReceiverTraceProviders.ctl"), $"{{{Receiver}}} Receiver Provider\n{{{Both}}} Shared Provider\n");
            File.WriteAllText(Path.Combine(Bin, "CdfTraceProviders.ctl"), $"{{{Hdx}}} Hdx Provider\n{{{Both}}} Common Provider\n");
            string dir = Collector.NewFolder();
            string ctl = Path.Combine(dir, "TraceProviders.ctl");

            // "All Modules" merges both files. The output folder's providers come first (Hdx,
            // Both), then those from the install that are not yet listed, which gives Hdx, Both,
            // Receiver.
            Assert.Equal("", Collector.Launch("Example.exe", $"start \"{dir}\" \"All Modules\""));
            Assert.Equal(new[] { Hdx, Both, Receiver }, Providers(ctl));
            // Start registers the session under the WMI autologger key, with RcvrLogs.etl in the
            // given folder as its log file.
            Assert.Equal(Path.Combine(dir, "RcvrLogs.etl"), Collector.RegisteredSession(PersistentCDFTracing.TraceSessionName));

            // Each start rewrites the provider file for its category: HDX takes only the output
            // folder's list, and Receiver UI only the install's list.
            Assert.Equal("", Collector.Launch("Example.exe", $"start \"{dir}\" HDX"));
            Assert.Equal(new[] { Hdx, Both }, Providers(ctl));
            Assert.Equal("", Collector.Launch("Example.exe", $"start \"{dir}\" \"Receiver UI\""));
            Assert.Equal(new[] { Receiver, Both }, Providers(ctl));

            // Stop removes the autologger registration, so its FileName reads back as null.
            Assert.Equal("", Collector.Launch("Example.exe", $"stop \"{dir}\""));
            Assert.Null(Collector.RegisteredSession(PersistentCDFTracing.TraceSessionName));
        }

        [Fact]
        public void TraceCategoryLabels()
        {
            // Labels match exactly: "hdx" in lower case is not taken as HDX and yields All.
            Assert.Equal(ReceiverTraceCategory.All, PersistentCDFTracing.GetTraceCategoryFromString("All Modules"));
            Assert.Equal(ReceiverTraceCategory.HDX, PersistentCDFTracing.GetTraceCategoryFromString("HDX"));
            Assert.Equal(ReceiverTraceCategory.NonHDX, PersistentCDFTracing.GetTraceCategoryFromString("Receiver UI"));
            Assert.Equal(ReceiverTraceCategory.All, PersistentCDFTracing.GetTraceCategoryFromString("hdx"));
        }

        [Fact]
        public void InstallPathPrefersTheMachineInstall()
        {
            // With no install value in either hive the path is "" rather than null, and the
            // install does not count as non-admin.
            Assert.Equal("", ReceiverInfo.GetInstallPath());
            Assert.False(ReceiverInfo.IsNonAdminInstall());

            // An install in the user hive alone is found and marks a non-admin install.
            SetInstallFolder(Registry.CurrentUser, "/user/");
            Assert.Equal("/user/", ReceiverInfo.GetInstallPath());
            Assert.True(ReceiverInfo.IsNonAdminInstall());

            // Once both hives hold a folder, the machine one wins and the install is no longer
            // non-admin.
            SetInstallFolder(Registry.LocalMachine, "/machine/");
            Assert.Equal("/machine/", ReceiverInfo.GetInstallPath());
            Assert.False(ReceiverInfo.IsNonAdminInstall());
        }

        /// <summary>
        /// Builds "major.minor.build.private" from a file's version resource, the same form
        /// GetReceiverVersion returns.
        /// </summary>
        static string Version(string file)
        {
            FileVersionInfo v = FileVersionInfo.GetVersionInfo(file);
            return $"{v.FileMajorPart}.{v.FileMinorPart}.{v.FileBuildPart}.{v.FilePrivatePart}";
        }

        [Fact]
        public void ReceiverVersionComesFromTheClientFiles()
        {
            string install = Collector.NewFolder();
            // The Receiver subfolder is made so that client files can be copied into it.
            Directory.CreateDirectory(Path.Combine(install, "Receiver"));
            SetInstallFolder(Registry.LocalMachine, install + "/");
            // Three assemblies from the output folder are copied under the client file names; only
            // their version resources are read.
            string wfica = Path.Combine(Bin, "xunit.assert.dll"), receiver = Path.Combine(Bin, "CdfCollector.exe"), prefPanel = Path.Combine(Bin, "Newtonsoft.Json.dll");
            // With none of the files present, both calls return null.
            Assert.Null(ReceiverInfo.GetReceiverVersion());
            Assert.Null(ReceiverInfo.GetReceiverVersionInfo());

            // With wfica32.exe alone, its own version is returned.
            File.Copy(wfica, Path.Combine(install, "wfica32.exe"));
            Assert.Equal(Version(wfica), ReceiverInfo.GetReceiverVersion());
            Assert.Equal(FileVersionInfo.GetVersionInfo(wfica).FileVersion, ReceiverInfo.GetReceiverVersionInfo().FileVersion);

            // Receiver/Receiver.exe, once present, takes precedence over wfica32.exe.
            File.Copy(receiver, Path.Combine(install, "Receiver", "Receiver.exe"));
            Assert.Equal(Version(receiver), ReceiverInfo.GetReceiverVersion());

            File.Copy(prefPanel, Path.Combine(install, "Receiver", "PrefPanel.exe"));
            FileVersionInfo p = FileVersionInfo.GetVersionInfo(prefPanel), w = FileVersionInfo.GetVersionInfo(wfica);
            Assert.Equal($"{p.FileMajorPart}.{p.FileMinorPart}.{w.FileBuildPart}.{w.FilePrivatePart}", ReceiverInfo.GetReceiverVersion());
            Assert.Equal(FileVersionInfo.GetVersionInfo(receiver).FileVersion, ReceiverInfo.GetReceiverVersionInfo().FileVersion);

            // Without wfica32.exe there are no build and private parts to borrow, so
            // PrefPanel.exe's full version is returned.
            File.Delete(Path.Combine(install, "wfica32.exe"));
            Assert.Equal(Version(prefPanel), ReceiverInfo.GetReceiverVersion());
        }

        [Fact]
        public void TraceSwitchesAreWrittenAndReadBack()
        {
            SetInstallFolder(Registry.LocalMachine, "/machine/");
            ReceiverTrace trace = new ReceiverTrace(5);

            // The install value sits in the machine hive, so setting the switch stores 1 there.
            trace.AppReceiverTrace = true;
            Assert.Equal(1, CtxRegistry.GetValue(Registry.LocalMachine, ReceiverTrace.CITRIXKEYNAME, ReceiverTrace.APPRCVRTRACEVALUENAME));
            Assert.True(trace.AppReceiverTrace);

            // With only the tracing value present, LoggingMode reads as "Normal".
            CtxRegistry.SetValue(Registry.LocalMachine, ReceiverTrace.AUTHMGRKEYNAME, ReceiverTrace.AUTHMGRTRACEVALUENAME, "False", RegistryValueKind.String);
            Assert.Equal("Normal", trace.GetAuthManagerTraceSettings().LoggingMode);
            trace.SetAuthManagerTraceSettings(new AuthManagerTraceSettings { Tracing = true, SdkTracing = false, LoggingMode = "Secure" });
            // Unlike the app switch, which is stored as a number, this tracing switch is stored as
            // the string "True".
            Assert.Equal("True", CtxRegistry.GetValue(Registry.LocalMachine, ReceiverTrace.AUTHMGRKEYNAME, ReceiverTrace.AUTHMGRTRACEVALUENAME));
            AuthManagerTraceSettings authManager = trace.GetAuthManagerTraceSettings();
            Assert.Equal((true, false, "Secure"), (authManager.Tracing, authManager.SdkTracing, authManager.LoggingMode));
            // The folder is LOCALAPPDATA from the constructor plus a backslash-separated relative
            // path, which Path.Combine keeps as written.
            Assert.Equal(Path.Combine("/tmp/localappdata", "Obrotro\\AuthManager\\Tracing"), authManager.TraceDir);

            // Before any SelfService folder is set, the default lies under LOCALAPPDATA.
            Assert.Equal(Path.Combine("/tmp/localappdata", "Obrotro\\SelfService"), trace.GetSSPTraceSettings().TraceDir);
            string dir = Collector.NewFolder();
            // The folder given is a parent: the value read back adds SelfService to it, and that
            // folder exists afterwards.
            trace.SetSSPTraceSettings(new SSPTraceSettings { Tracing = false, AuxTracing = true, TraceConfiguration = "Verbose", TraceDir = dir });
            Assert.Equal("False", CtxRegistry.GetValue(Registry.LocalMachine, ReceiverTrace.SSPKEYNAME, ReceiverTrace.SSPTRACEVALUENAME));
            SSPTraceSettings selfService = trace.GetSSPTraceSettings();
            Assert.Equal((false, true, "Verbose"), (selfService.Tracing, selfService.AuxTracing, selfService.TraceConfiguration));
            Assert.Equal(Path.Combine(dir, "SelfService"), selfService.TraceDir);
            Assert.True(Directory.Exists(selfService.TraceDir));
        }

        [Fact]
        public void APerUserInstallKeepsItsSwitchesInTheUserHive()
        {
            // With only the user hive naming an install, the switch goes to the user hive and
            // nothing is written to the machine hive.
            SetInstallFolder(Registry.CurrentUser, "/user/");
            new ReceiverTrace(5).AppReceiverTrace = true;

            Assert.Equal(1, CtxRegistry.GetValue(Registry.CurrentUser, ReceiverTrace.CITRIXKEYNAME, ReceiverTrace.APPRCVRTRACEVALUENAME));
            Assert.Null(CtxRegistry.GetValue(Registry.LocalMachine, ReceiverTrace.CITRIXKEYNAME, ReceiverTrace.APPRCVRTRACEVALUENAME));
        }

        [Fact]
        public void LogFilePathsNeedDesktopLock()
        {
            // Without the DesktopLock key under the install key, no paths are listed.
            Assert.Empty(RemUtility.GetLogFilePaths("AppData", "/target", "a.log"));

            // Creating the key is enough; it needs no values.
            Registry.LocalMachine.CreateSubKey(@"Software\Obrotro\Install\DesktopLock").Dispose();
            var paths = RemUtility.GetLogFilePaths("AppData", "/target", "a.log");

            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // There is one entry per folder in the profiles' parent. Each key is the file under
            // that profile's subfolder, and each value is the target file prefixed with the
            // profile folder's name, so /home/u1/AppData/a.log maps to /target/u1_a.log.
            Assert.Equal(Directory.GetParent(profile).GetDirectories().Length, paths.Count);
            Assert.Equal(Path.Combine("/target", Path.GetFileName(profile) + "_a.log"), paths[Path.Combine(profile, "AppData", "a.log")]);
        }
    }
}
