/*
 * Helpers the tests share to run built programs, read autologger registrations and make temporary
 * folders. The static constructor sets SYSTEMROOT to stubs/logman/bin before any member runs.
 */
using System;
using System.IO;
using CtxUtility;
using Microsoft.Win32;

namespace Tests
{
    /// <summary>
    /// Runs CdfCollector.exe as PersistentCDFTracing does, with SYSTEMROOT at the logman stand-in.
    /// </summary>
    static class Collector
    {
        static Collector()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up until a folder holds Rem.slnx. The trailing separator is trimmed first,
            // because GetDirectoryName of a path ending in one returns the same folder.
            while (!File.Exists(Path.Combine(root, "Rem.slnx")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            Environment.SetEnvironmentVariable("SYSTEMROOT", Path.Combine(root, "stubs", "logman", "bin"));
        }

        /// <summary>
        /// "" when the program exits with 0, else its error text.
        /// </summary>
        public static string Launch(string program, string arguments)
        {
            return CtxUtils.LaunchProcess(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program), arguments, true, true);
        }

        public static string RegisteredSession(string name)
        {
            // Returns the named session's log file path, or null when the key or value is absent.
            return CtxRegistry.GetValue(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\WMI\Autologger\" + name, "FileName") as string;
        }

        public static string NewFolder()
        {
            // Each call makes a new empty folder, named by a GUID without hyphens.
            string dir = Path.Combine(Path.GetTempPath(), "Tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
