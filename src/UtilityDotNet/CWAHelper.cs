/*
 * Checks whether a machine-wide DesktopLock install key is present in the registry under
 * HKEY_LOCAL_MACHINE.
 */
using Microsoft.Win32;

namespace UtilityDotNet
{
    public class CWAHelper
    {
        private const string DesktopLockKeyName = @"Software\Obrotro\Install\DesktopLock";

        /// <summary>
        /// True when the machine-wide DesktopLock key exists.
        /// </summary>
        public bool IsDesktopLockConfigured()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(DesktopLockKeyName))
            {
                // OpenSubKey gives null for a missing key, so presence alone decides and none of
                // the key's values are read.
                return key != null;
            }
        }
    }
}
