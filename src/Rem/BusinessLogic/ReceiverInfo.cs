/*
 * Reads the client's install folder from the registry and works out the installed client version
 * from the file version data of executables in that folder. GetInstallPath supplies the folder to
 * both version methods and prefers the machine-wide registry value over the per-user one.
 * IsNonAdminInstall reads the same two values to detect an install that exists only for the
 * current user. The version methods append file names directly to the folder string, so the stored
 * folder must end with a path separator.
 */
using CtxUtility;
using Logging;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Rem.BusinessLogic
{
    public class ReceiverInfo
    {
        /// <summary>
        /// Reads the InstallFolder value from LocalMachine and tries CurrentUser only when that
        /// result is null; if both are null it returns an empty string, never null.
        /// </summary>
        public static string GetInstallPath()
        {
            string installPath = string.Empty;
            var receiverPath = CtxRegistry.GetValue(
                Registry.LocalMachine,
                Shared.RegistryConstants.ClientInstallPath,
                Shared.RegistryConstants.InstallFolder);
            if (receiverPath is null)
            {
                receiverPath = CtxRegistry.GetValue(
                    Registry.CurrentUser,
                    Shared.RegistryConstants.ClientInstallPath,
                    Shared.RegistryConstants.InstallFolder);
            }
            if (receiverPath is not null)
            {
                installPath = receiverPath.ToString();
            }
            return installPath;
        }

        public static bool IsNonAdminInstall()
        {
            bool isNonAdminInstall = false;
            var adminInstallPath = CtxRegistry.GetValue(
                Registry.LocalMachine,
                Shared.RegistryConstants.ClientInstallPath,
                Shared.RegistryConstants.InstallFolder);
            var userInstallPath = CtxRegistry.GetValue(
                Registry.CurrentUser,
                Shared.RegistryConstants.ClientInstallPath,
                Shared.RegistryConstants.InstallFolder);

            // True only when the machine-wide value is missing and the per-user value exists; when
            // both exist, the machine install takes precedence and the result is false.
            if (adminInstallPath is null && userInstallPath is not null)
            {
                isNonAdminInstall = true;
            }

            return isNonAdminInstall;
        }

        /// <summary>
        /// Builds a four-part dotted version string. It returns an empty string when no install
        /// folder is found, but null when the fallback finds neither Receiver\Receiver.exe nor
        /// wfica32.exe, so callers must handle both.
        /// </summary>
        public static string GetReceiverVersion()
        {
            string version = string.Empty;
            FileVersionInfo versionInfo = null;
            string receiverInstallPath = GetInstallPath();

            if (!string.IsNullOrEmpty(receiverInstallPath))
            {
                string filePath = receiverInstallPath + "Receiver\\" + "PrefPanel.exe";
                FileVersionInfo prefPanelVersionInfo = null;
                if (File.Exists(filePath))
                {
                    prefPanelVersionInfo = FileVersionInfo.GetVersionInfo(filePath);
                }

                if (prefPanelVersionInfo != null)
                {
                    // Major and minor parts come from PrefPanel.exe
                    version = prefPanelVersionInfo.FileMajorPart.ToString() + "." + prefPanelVersionInfo.FileMinorPart.ToString() + ".";
                    // Build and private parts come from wfica32.exe when it exists, otherwise from PrefPanel.exe
                    filePath = receiverInstallPath + "wfica32.exe";
                    if (File.Exists(filePath))
                    {
                        FileVersionInfo icaVersionInfo = FileVersionInfo.GetVersionInfo(filePath);
                        version = version + icaVersionInfo.FileBuildPart.ToString() + "." + icaVersionInfo.FilePrivatePart.ToString();
                    }
                    else
                    {
                        version = version + prefPanelVersionInfo.FileBuildPart.ToString() + "." + prefPanelVersionInfo.FilePrivatePart.ToString();
                    }
                }
                else
                {
                    // For Receiver 4.6.1
                    filePath = receiverInstallPath + "Receiver\\" + "Receiver.exe";
                    // Receiver install location can be changed, so fall back to wfica32.exe
                    if (!File.Exists(filePath))
                    {
                        filePath = receiverInstallPath + "wfica32.exe";
                        if (!File.Exists(filePath))
                        {
                            return null;
                        }
                    }

                    // This runs only after a File.Exists check has passed, and all four parts come
                    // from that one file.
                    versionInfo = FileVersionInfo.GetVersionInfo(filePath);
                    if (versionInfo != null)
                    {
                        version = versionInfo.FileMajorPart.ToString() + "." + versionInfo.FileMinorPart.ToString() + "." + versionInfo.FileBuildPart.ToString() + "." + versionInfo.FilePrivatePart.ToString();
                    }
                }
            }
            else
            {
                // Just log the event and continue if the Receiver install path can not be retrieved
                IncidentLog.AddInfo(MethodBase.GetCurrentMethod().Name, "Receiver install path can not be retrieved");
            }

            return version;
        }

        /// <summary>
        /// Uses only the Receiver.exe then wfica32.exe lookup, without the PrefPanel.exe step, so
        /// for the same install it can report a different version from GetReceiverVersion. It
        /// returns null when the folder is missing or when neither file exists.
        /// </summary>
        public static FileVersionInfo GetReceiverVersionInfo()
        {
            FileVersionInfo versionInfo = null;
            string receiverInstallPath = GetInstallPath();

            if (!string.IsNullOrEmpty(receiverInstallPath))
            {
                // For Receiver 4.6.1
                string filePath = receiverInstallPath + "Receiver\\" + "Receiver.exe";
                // Receiver install location can be changed, so fall back to wfica32.exe
                if (!File.Exists(filePath))
                {
                    filePath = receiverInstallPath + "wfica32.exe";
                    if (!File.Exists(filePath))
                    {
                        return null;
                    }
                }

                versionInfo = FileVersionInfo.GetVersionInfo(filePath);
            }
            else
            {
                // Just log the event and continue if the Receiver install path can not be retrieved
                IncidentLog.AddInfo(MethodBase.GetCurrentMethod().Name, "Receiver install path can not be retrieved");
            }

            // When the folder is missing, the log entry above is written and this is still null.
            return versionInfo;
        }
    }
}
