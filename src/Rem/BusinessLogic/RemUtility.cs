/*
 * Provides static Windows helpers: it resolves folder and tool paths, parses GUID strings,
 * compares version strings, formats the local UTC offset, creates and copies directories, and
 * builds lists of log locations to collect. Most methods stand alone, and failures are written to
 * IncidentLog. Several methods return a fallback value (empty string, Guid.Empty, false or an
 * empty collection) instead of throwing, so callers must check for it. GetLogFilePaths also
 * depends on the shared static helper instance, which decides whether per-profile logs are
 * gathered at all.
 */
using Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using UtilityDotNet;

namespace Rem.BusinessLogic
{
#pragma warning disable CA1416 // Validate platform compatibility
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class RemUtility
    {
        /// <summary>
        /// One instance is shared by all calls, and only GetLogFilePaths uses it.
        /// </summary>
        static CWAHelper cwaHelper = new CWAHelper();
        #region File Path
        /// <summary>
        /// Get the folder path of the Temp Directory folder
        /// </summary>
        public static string GetTempFolderPath()
        {
            return Path.GetTempPath();
        }

        /// <summary>
        /// Returns the entry assembly name
        /// </summary>
        /// <returns>The entry assembly name</returns>
        public static string GetEntryAssemblyName()
        {
            return Assembly.GetEntryAssembly().GetName().Name;
        }
        /// <summary>
        /// Returns the entry assembly location
        /// </summary>
        public static string GetEntryAssemblyLocation()
        {
            // This is the directory of the entry executable, not of this assembly, and
            // GetCdfCollectorPath builds on it.
            return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        }

        /// <summary>
        /// Get the CdfCollector.Exe assembly location
        /// </summary>
        public static string GetCdfCollectorPath()
        {
            // Only the path is built; whether the file exists is not checked here.
            return Path.Combine(GetEntryAssemblyLocation(), "CdfCollector.exe");
        }

        /// <summary>
        /// Get Local AppData folder
        /// </summary>
        public static string GetLocalAppDataFolder()
        {
            string localAppDataFolder = "";
            // On Vista or later the value comes from the LOCALAPPDATA variable, otherwise from the
            // special folder lookup.
            if (SystemInfo.IsWinVistaOrHigher())
            {
                localAppDataFolder = Environment.ExpandEnvironmentVariables(@"%LOCALAPPDATA%");
            }
            else
            {
                localAppDataFolder = Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            }
            return localAppDataFolder;
        }

        /// <summary>
        /// function used to get the logman path
        /// </summary>
        /// <returns></returns>
        public static string GetLogmanAppPath()
        {
            string envVariable = Environment.ExpandEnvironmentVariables(@"%SYSTEMROOT%");
            // Callers get an empty string instead of an exception and must check for it.
            if (string.IsNullOrEmpty(envVariable))
            {
                IncidentLog.AddError(MethodBase.GetCurrentMethod().Name, @"Error: Expanding environment variable SYSTEMROOT");
                return string.Empty;
            }

            // For example, a SYSTEMROOT of C:\Windows gives C:\Windows\system32\logman.exe.
            return Path.Combine(envVariable, @"system32\logman.exe");
        }

        #endregion

        #region Core Functionality

        /// <summary>
        /// IsInRole checks the current process token, so a member of Administrators running without
        /// elevation under UAC gets false.
        /// </summary>
        public static bool IsAdministrator()
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Returns a Guid object for the specified guid string
        /// </summary>
        /// <param name="guidStr">A guid string</param>
        /// <returns>Returns a Guid object, Guid.Empty if failed</returns>
        public static Guid ParseGuid(string guidStr)
        {
            try
            {
                // A null or empty string returns Guid.Empty without logging; only strings that
                // fail to parse are logged.
                if (string.IsNullOrEmpty(guidStr))
                {
                    // Invalid Guid string
                    return Guid.Empty;
                }
                //If Guid string is in the form of {xxxxx,xxxx,xxxx,xx,xx,xx,xx,xx,xx,xx,xx}" (i.e with a curly bracket at the begining
                //and end of the string and each section has comma instead of hiphen), convert to the propre form by replacing comma with hiphen 
                guidStr = guidStr.Replace(',', '-');

                // After the comma replacement, a string such as
                // {xxxxxxxx,xxxx,xxxx,xxxx,xxxxxxxxxxxx} is in the braced hyphen form that the
                // Guid constructor accepts.
                return new Guid(guidStr);
            }
            catch (FormatException e)
            {
                IncidentLog.AddError(MethodBase.GetCurrentMethod().Name, "{0} can not be converted to a guid object. Error: {1}", guidStr, e.Message);
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Collapses each run of spaces to a single space by repeating the replace; for example,
        /// four spaces become two and then one. Leading and trailing single spaces and tabs are
        /// left as they are, and null becomes empty.
        /// </summary>
        public static string Trim(string aStr)
        {
            if (string.IsNullOrEmpty(aStr)) return string.Empty;

            while (aStr.Contains("  "))
            {
                aStr = aStr.Replace("  ", " ");
            }
            return aStr;
        }

        /// <summary>
        /// Compare 2 versions (eg. 1.0.1.2 and 1.0.1.3)
        /// </summary>
        /// <param name="ver1">ver1</param>
        /// <param name="ver2">ver2</param>
        /// <returns>-1 if ver1 < ver2; 0 if ver1 == ver2; 1 if ver1 > ver2</returns>
        public static int CompareVersion(string ver1, string ver2)
        {
            // Version throws on a null or malformed string. Parts are compared numerically, so
            // 1.0.10 is greater than 1.0.9, and "1.0" is less than "1.0.0" because an absent part
            // ranks lowest.
            Version v1 = new Version(ver1);
            Version v2 = new Version(ver2);

            if (v1 == v2)
                return 0;
            else if (v1 > v2)
                return 1;
            else
                return -1;
        }

        public static string GetTimeZone()
        {
            // BaseUtcOffset is the standard offset, so daylight saving is not reflected. For
            // example, 330 minutes gives sign '+', 5 hours and 30 minutes, which yields
            // "UTC+05:30", and -300 gives "UTC-05:00".
            int d = (int)TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes;
            if (d == 0)
                return "UTC";

            char sign = d > 0 ? '+' : '-';
            d = Math.Abs(d);
            int hours = d / 60;
            int minutes = d % 60;
            return "UTC" + sign + hours.ToString("d2") + ":" + minutes.ToString("d2");
        }

        /// <summary>
        /// Create directory if not exist.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool CreateDirectory(string path)
        {
            try
            {
                // Returns true when the folder already exists or was created. Access denial is
                // logged and rethrown, a too-long path is logged and returns false, and any other
                // exception propagates.
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
            }
            catch (UnauthorizedAccessException ex)
            {
                IncidentLog.AddError(MethodBase.GetCurrentMethod().Name, "The caller does not have the required permission");
                throw ex;
            }
            catch (System.IO.PathTooLongException)
            {
                IncidentLog.AddError(MethodBase.GetCurrentMethod().Name, "File path is too long. Path: {0}", path);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copy a folder (ie. the folder and all subfolders and files in the folder) to a specified location
        /// </summary>
        /// <param name="source">Source folder</param>
        /// <param name="target">Target folder</param>
        public static void CopyFilesRecursively(DirectoryInfo source, DirectoryInfo target)
        {
            // Subfolders are handled first; CreateSubdirectory returns the existing folder if one
            // is already there.
            foreach (DirectoryInfo dir in source.GetDirectories())
                CopyFilesRecursively(dir, target.CreateSubdirectory(dir.Name));
            foreach (FileInfo file in source.GetFiles())
            {
                // CopyTo without an overwrite flag throws if the target already holds a file of
                // the same name.
                var copiedFile = file.CopyTo(Path.Combine(target.FullName, file.Name));
                // Resetting to Normal clears attributes such as read-only on each copy.
                copiedFile.Attributes = FileAttributes.Normal;
            }
        }

        public static void CopyDirectory(string sourceFolder, string targetFolder)
        {
            DirectoryInfo source = new DirectoryInfo(sourceFolder);
            DirectoryInfo target = new DirectoryInfo(targetFolder);
            CopyFilesRecursively(source, target);
        }

        /// <summary>
        /// Entries come in x64 then x86 order, each pairing an Obrotro\Logs folder with its bitness
        /// label.
        /// </summary>
        public static IReadOnlyList<(string sirtuLogPath, string bitness)> GetProgramFilesLogPaths()
        {
            var logPaths = new List<(string sirtuLogPath, string bitness)>();

            AddObrotroLogPath(
                logPaths,
                Environment.GetEnvironmentVariable("ProgramW6432"),
                "x64");

            AddObrotroLogPath(
                logPaths,
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                "x86");

            return logPaths;
        }

        private static void AddObrotroLogPath(
            List<(string sirtuLogPath, string bitness)> logPaths,
            string? programFilesRoot,
            string bitness)
        {
            // A missing root, such as an unset variable, adds nothing.
            if (string.IsNullOrEmpty(programFilesRoot))
            {
                return;
            }

            var obrotroLogsPath = Path.Combine(programFilesRoot, "Obrotro", "Logs");

            // The duplicate check ignores case. When both roots resolve to the same folder, only
            // the first entry, labelled x64, is kept.
            foreach (var (existingPath, _) in logPaths)
            {
                if (string.Equals(existingPath, obrotroLogsPath, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            logPaths.Add((obrotroLogsPath, bitness));
        }

        public static string GetWinDriverFolderLogPath()
        {
            return Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.Windows), "INF");
        }

        public static string GetWinPantherFolderLogPath()
        {
            return Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.Windows), "Panther");
        }

        public static string GetOldWinDriverFolderLogPath()
        {
            // Substring(0, 3) keeps the drive root; for example, C:\Windows\system32 becomes C:\,
            // which gives C:\windows.old\INF.
            return Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.System).Substring(0, 3), @"windows.old\INF");
        }

        public static Dictionary<string, string> GetLogFilePaths(string sourceFolder, string targetFolder, string logFileName)
        {
            var logFilePaths = new Dictionary<string, string>();

            // Per-profile logs are gathered only when desktop lock is configured; otherwise the
            // dictionary is returned empty.
            if (!cwaHelper.IsDesktopLockConfigured())
            {
                IncidentLog.AddInfo(MethodBase.GetCurrentMethod().Name, "Desktop lock is not configured so not collecting user specific logs.");
                return logFilePaths;
            }
            try
            {
                var upDirectoryPath = new DirectoryInfo(Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile));
                // The parent of the current user's profile, for example C:\Users, is scanned, and
                // every subfolder in it is treated as a profile.
                var parentDirectory = upDirectoryPath.Parent;
                if (parentDirectory != null)
                {
                    var upSubDirectories = parentDirectory.GetDirectories();
                    foreach (DirectoryInfo upSub in upSubDirectories)
                    {
                        var sourceFile = Path.Combine(Path.Combine(upSub.FullName, sourceFolder), logFileName);
                        // For a profile folder UserA and logFileName app.log, the source is
                        // C:\Users\UserA\<sourceFolder>\app.log and the target is
                        // <targetFolder>\UserA_app.log. Source files are not checked for
                        // existence, and the indexer overwrites an existing key.
                        var destinationFile = Path.Combine(targetFolder, upSub.Name + "_" + logFileName);
                        logFilePaths[sourceFile] = destinationFile;
                    }
                }
                
            }
            catch (Exception ex)
            {
                // Entries added before the failure are still returned.
                IncidentLog.AddError(MethodBase.GetCurrentMethod().Name, $@"Error occurred while creating log file path dictionary: {ex}.");
            }
            return logFilePaths;
        }
        #endregion
    }
#pragma warning restore CA1416 // Validate platform compatibility
}
