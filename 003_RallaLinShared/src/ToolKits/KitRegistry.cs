/*
 * Reads and writes registry values under baseKey\subKey in the given hive and view. A missing key
 * or value reads as an empty string, or as null through GetRegistryObjectValue; a failed write
 * returns false.
 */
using System;
using Microsoft.Win32;

namespace RallaLin.Shared.ToolKits
{
    public static class KitRegistry
    {
        public static string GetRegistryValue(RegistryHive hive, string baseKey, string subKey, string valueName, RegistryView view)
        {
            return GetRegistryObjectValue(hive, baseKey, subKey, valueName, view)?.ToString() ?? string.Empty;
        }

        public static object GetRegistryObjectValue(RegistryHive hive, string baseKey, string subKey, string valueName, RegistryView view)
        {
            using (var root = RegistryKey.OpenBaseKey(hive, view))
            using (var key = root.OpenSubKey(GetKeyPath(baseKey, subKey)))
            {
                return key?.GetValue(valueName);
            }
        }

        public static bool SetRegistryValue(RegistryHive hive, string baseKey, string subKey, string valueName, object value, RegistryValueKind kind, RegistryView view)
        {
            try
            {
                using (var root = RegistryKey.OpenBaseKey(hive, view))
                using (var key = root.CreateSubKey(GetKeyPath(baseKey, subKey)))
                {
                    key.SetValue(valueName, value, kind);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Joins the two parts with one backslash, so a baseKey ending in a backslash is accepted.
        /// </summary>
        private static string GetKeyPath(string baseKey, string subKey)
        {
            return string.IsNullOrEmpty(subKey) ? baseKey : baseKey.TrimEnd('\\') + "\\" + subKey;
        }
    }
}
