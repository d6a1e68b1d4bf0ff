/*
 * Holds shared string constants: short client identifiers, plus registry key paths and value names
 * that the install-folder lookup and other registry checks read.
 */
namespace Shared
{
    public static class Clients
    {
        public const string CEB = "CEB"; // Channel Embedded (CE)
        public const string CWA = "CWA"; // Workspace App (Windows)
    }

    public static class RegistryConstants
    {
        public const string InstallFolder = "InstallFolder"; // For valid Workspace installation retrieval
        /// <summary>
        /// ReceiverInfo reads this subkey from both the LocalMachine and CurrentUser hives, with
        /// InstallFolder as the value name.
        /// </summary>
        public const string ClientInstallPath = @"Software\Obrotro\Install\ICA Client"; // For registry checking of Workspace install path
        public const string AppProtectionPath = @"SYSTEM\CurrentControlSet\Services\appprotectionsvc";
        public const string USBFilterDriverName = "ctxapusbfilter";
        public const string AppProtectionRegistryPath = @"Software\Obrotro\AppProtection";
        /// <summary>
        /// Windows keeps SYSTEM\CurrentControlSet\Services under HKEY_LOCAL_MACHINE, with one
        /// subkey per service or driver.
        /// </summary>
        public const string AppProtectionDriverRegistryPath = @"SYSTEM\CurrentControlSet\Services\ctxapdriver";
        public const string AppProtectionInjectionDriverRegistryPath = @"SYSTEM\CurrentControlSet\Services\ctxapinject";
        public const string AppProtectionUsbfilterRegistryPath = @"SYSTEM\CurrentControlSet\Services\ctxapusbfilter";
    }
}
