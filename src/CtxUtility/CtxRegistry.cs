using Microsoft.Win32;

namespace CtxUtility
{
    /// <summary>
    /// Reads and writes single registry values below a root key.
    /// </summary>
    public static class CtxRegistry
    {
        /// <summary>
        /// Returns null when the key or the value is missing.
        /// </summary>
        public static object GetValue(RegistryKey root, string subKey, string valueName)
        {
            using (RegistryKey key = root.OpenSubKey(subKey))
            {
                return key?.GetValue(valueName);
            }
        }

        /// <summary>
        /// Creates the key when needed. A String value is stored as value.ToString(), as Windows
        /// does, so a bool is written as "True" or "False".
        /// </summary>
        public static void SetValue(RegistryKey root, string subKey, string valueName, object value, RegistryValueKind kind)
        {
            using (RegistryKey key = root.CreateSubKey(subKey))
            {
                key.SetValue(valueName, kind == RegistryValueKind.String ? value?.ToString() : value, kind);
            }
        }

        /// <summary>
        /// Returns 0 when the key is missing.
        /// </summary>
        public static int GetSubKeyCount(RegistryKey root, string subKey)
        {
            using (RegistryKey key = root.OpenSubKey(subKey))
            {
                return key?.SubKeyCount ?? 0;
            }
        }
    }
}
