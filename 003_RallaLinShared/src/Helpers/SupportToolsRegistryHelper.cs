/*
 * Stores and resolves the location of a shared database file under RegistryBaseKey\General in
 * HKLM, always through the 32-bit registry view. Readers trim the stored path and turn a missing
 * value into an empty string. ResolveDatabasePath falls back to a file under CommonApplicationData
 * when nothing is stored and writes that default back.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace RallaLin.Shared.Helpers
{
    /// <summary>
    /// Shared registry configuration helper.
    /// Centralizes database path settings for multiple support tools.
    /// </summary>
    public static class SupportToolsRegistryHelper
    {
        public const string RegistryBaseKey = @"SOFTWARE\PritaRex Support";
        public const string GeneralSubKey = "General";
        public const string DbLocationValueName = "DBLocation";
        public const string SwitchDatabaseFileName = "AzureVersions.bin";
        public const string SchemaRegistryCacheFileName = "SchemaRegistryCache.bin";

        /// <summary>
        /// Every read and write uses the 32-bit view, so 32-bit and 64-bit processes see the same
        /// value.
        /// </summary>
        private static readonly RegistryView RegistryView32 = RegistryView.Registry32;

        /// <summary>
        /// Under CommonApplicationData, which is usually C:\ProgramData; it is computed on every
        /// access rather than cached.
        /// </summary>
        public static string DefaultDatabaseDirectory =>
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PritaRex Support");

        public static string DefaultDatabasePath =>
            System.IO.Path.Combine(DefaultDatabaseDirectory, SwitchDatabaseFileName);

        /// <summary>
        /// Blank input is rejected without touching the registry; otherwise the trimmed path is
        /// stored as REG_SZ and the result of KitRegistry.SetRegistryValue is returned.
        /// </summary>
        public static bool SetDatabaseLocation(string databaseFilePath)
        {
            if (string.IsNullOrWhiteSpace(databaseFilePath))
            {
                return false;
            }

            return ToolKits.KitRegistry.SetRegistryValue(
                RegistryHive.LocalMachine,
                RegistryBaseKey,
                GeneralSubKey,
                DbLocationValueName,
                databaseFilePath.Trim(),
                RegistryValueKind.String,
                RegistryView32);
        }

        /// <summary>
        /// Trimmed on read, so "  D:\db.bin " gives "D:\db.bin"; a missing value gives an empty
        /// string, never null.
        /// </summary>
        public static string GetDatabaseLocation()
        {
            var configured = ToolKits.KitRegistry.GetRegistryValue(
                RegistryHive.LocalMachine,
                RegistryBaseKey,
                GeneralSubKey,
                DbLocationValueName,
                RegistryView32)?.Trim();

            return configured ?? string.Empty;
        }

        /// <summary>
        /// Returns an empty string when no location is stored, instead of the default directory.
        /// For example, "D:\data\db.bin" gives "D:\data".
        /// </summary>
        public static string GetDatabaseDirectory()
        {
            var configured = GetDatabaseLocation();
            if (string.IsNullOrWhiteSpace(configured))
            {
                return string.Empty;
            }

            return System.IO.Path.GetDirectoryName(configured) ?? string.Empty;
        }

        /// <summary>
        /// The cache path is the configured database file itself and is empty when nothing is
        /// stored.
        /// </summary>
        public static string GetVersionCheckCachePath()
        {
            return GetDatabaseLocation();
        }

        /// <summary>
        /// Unlike GetDatabaseDirectory, this falls back to DefaultDatabaseDirectory, so the result
        /// is never empty.
        /// </summary>
        public static string GetSchemaRegistryCachePath()
        {
            var databaseDirectory = GetDatabaseDirectory();
            if (string.IsNullOrWhiteSpace(databaseDirectory))
            {
                databaseDirectory = DefaultDatabaseDirectory;
            }

            return System.IO.Path.Combine(databaseDirectory, SchemaRegistryCacheFileName);
        }

        /// <summary>
        /// True only when a path is stored and that file exists; the default path is not
        /// considered.
        /// </summary>
        public static bool IsRegisteredDatabaseAvailable()
        {
            var configured = GetDatabaseLocation();
            return !string.IsNullOrWhiteSpace(configured) && File.Exists(configured);
        }

        /// <summary>
        /// Resolves the database path from registry.
        /// Falls back to ProgramData default only when no registry value exists.
        /// </summary>
        public static string ResolveDatabasePath()
        {
            // A stored path is used as is, with its folder created if missing, even when the file
            // itself does not exist.
            var configured = GetDatabaseLocation();
            if (!string.IsNullOrWhiteSpace(configured))
            {
                EnsureDatabaseDirectory(configured);
                return configured;
            }

            // The returned default does not depend on whether the registry write succeeded; if it
            // failed, later calls take this branch again.
            EnsureDatabaseDirectory(DefaultDatabasePath);
            SetDatabaseLocation(DefaultDatabasePath);
            return DefaultDatabasePath;
        }

        /// <summary>
        /// A bare file name has no directory part and is skipped; CreateDirectory also creates any
        /// missing parent folders.
        /// </summary>
        private static void EnsureDatabaseDirectory(string databaseFilePath)
        {
            var directory = System.IO.Path.GetDirectoryName(databaseFilePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }
    }
}
