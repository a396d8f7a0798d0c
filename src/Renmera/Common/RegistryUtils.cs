using Microsoft.Win32;

namespace Renmera.Common
{
    /// <summary>
    /// Reads values from the registry.
    /// </summary>
    public static class RegistryUtils
    {
        /// <summary>
        /// The string value under a full key path such as "HKEY_LOCAL_MACHINE\Software\...";
        /// the default when the key or the value is missing.
        /// </summary>
        public static string GetStringValue(string keyPath, string valueName, string defaultValue)
        {
            object value = Registry.GetValue(keyPath, valueName, defaultValue);
            return value == null ? defaultValue : value.ToString();
        }
    }
}
