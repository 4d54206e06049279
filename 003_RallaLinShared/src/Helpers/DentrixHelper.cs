/*
 * Finds the installed practice software's folders, version and install type by reading values
 * under one registry key in the 32-bit view. The database folder comes from the database server's
 * ctsrvr.cfg first, then from registry and common-path fallbacks. The nested Snapshot class
 * launches Snapshot.exe, polls DSF.ini for a Date/Time entry no earlier than the run start minus a
 * slack, and can fall back to scanning dsf.log for a success line. RunAndVerifyAsync runs those
 * steps in order. The nested DocFiles class maps positive document IDs to seven-character base-36
 * file names and to Rpstry/Bin folders picked from the ID's low byte.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RallaLin.Shared.Enums;
using RallaLin.Shared.Objects;
using RallaLin.Shared.ToolKits;
using Microsoft.Win32;

// ReSharper disable once CheckNamespace
namespace RallaLin.Shared.Helpers
{
    /// <summary>
    /// Contains helper methods that are directly related to Dentrix Enterprise or Dentrix Ascend.
    /// </summary>
    public static class DentrixHelper
    {
        /// <summary>
        /// File-name glob patterns, one per data file type, handed out as-is by
        /// GetDataFileExtensions.
        /// </summary>
        public static readonly string[] DataFileExtensions = { "*.dat", "*.idx" };
        /// <summary>
        /// Every registry read and write in this class resolves names under this key, so changing
        /// it at run time redirects all of them.
        /// </summary>
        public static string DtxKey = @"SOFTWARE\Dentrix Dental Systems, Inc.\Dentrix";
        /// <summary>
        /// Threshold for GetDatabaseDataPath: installed versions at or above it use the
        /// DentrixSQL.DBS folder under the DB path; older ones use the registry Path value.
        /// </summary>
        private const string G5MinimumVersion = "15.0.0";
        /// <summary>
        /// Registry value name that SetLastTaskRunDate writes under the General subkey.
        /// </summary>
        public static string LastTaskRunDateValueName = "LastTaskRunDate";

        /// <summary>
        /// Registry key: Documents folder path (e.g., %UserProfile%\Documents\Dentrix)
        /// </summary>
        public static string GetDocPath(bool noPathOverride = false)
        {
            // All reads use RegistryView.Registry32, so on 64-bit Windows they resolve against the
            // 32-bit (WOW6432Node) view of HKLM.
            var val = KitRegistry.GetRegistryValue(RegistryHive.LocalMachine, DtxKey, "General", "DocPath", RegistryView.Registry32);
            // Trailing slashes are stripped so callers can pass the result straight to
            // KitFileSystem.Combine without doubling separators.
            return val.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Trim();
        }

        /// <summary>
        /// Registry key: Data folder where Dentrix SQL DB files (DentrixSQL.DBS) are actually stored.
        /// </summary>
        public static string GetDentrixSQLPath(bool noPathOverride = false)
        {
            // Same pattern as GetDocPath but reads the General\Path value; GetDatabaseDataPath
            // falls back to it for installs below the version threshold.
            var val = KitRegistry.GetRegistryValue(RegistryHive.LocalMachine, DtxKey, "General", "Path", RegistryView.Registry32);
            return val.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Trim();
        }

        /// <summary>
        /// Registry key: Common dentrix path (UNC share, Maps to the Faircom DB location)
        /// </summary>
        public static string GetCommonPath()
        {
            // GetServerFilesPath, GetDbPath's last fallback and Snapshot.GetDsfIniPath all build
            // on this value.
            var val = KitRegistry.GetRegistryValue(RegistryHive.LocalMachine, DtxKey, "General", "CommonPath", RegistryView.Registry32);
            return val.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Trim();
        }

        /// <summary>
        /// Version string from DtxData.inf under the Dentrix SQL folder (e.g. 16.0.0.0), or empty if unavailable.
        /// </summary>
        public static string GetDtxDataVersion()
        {
            try
            {
                // A failure anywhere in the path lookup, file check or INI read lands in the catch
                // below and yields an empty string.
                var dtxDataFolder = GetDentrixSQLPath();
                var infPath = KitFileSystem.Combine(dtxDataFolder, "DtxData.inf");
                if (KitFileSystem.CheckIfPathExists(infPath))
                {
                    var ini = new IniFile(infPath);
                    // A missing or whitespace-only Data_Version falls through to the empty-string
                    // return, the same as a missing file.
                    var version = ini.IniReadValue("GENERAL", "Data_Version");
                    if (!string.IsNullOrWhiteSpace(version))
                    {
                        return version;
                    }
                }
            }
            catch (Exception)
            {
                // We do not want to bubble this up; caller will fall back to installed version
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets the Dentrix .DAT data directory.
        /// </summary>
        /// <returns></returns>
        public static string GetDatFilesPath()
        {
            // The folder name is appended to whatever GetDbPath resolves, so it inherits
            // GetDbPath's precedence of config file, then registry, then common-path parent.
            return KitFileSystem.Combine(GetDbPath(), "DentrixSQL.DBS");
        }

        /// <summary>
        /// Full path to the DSF (Database Snapshot / diagnostic backup) folder under DentrixSQL.DBS.
        /// </summary>
        public static string GetDsfFolderPath()
        {
            return KitFileSystem.Combine(GetDatFilesPath(), "DSF");
        }

        /// <summary>
        /// Array of Dentrix file extensions to include in backup locations.
        /// </summary>
        /// <returns></returns>
        public static string[] GetDataFileExtensions()
        {
            return DataFileExtensions;
        }

        /// <summary>
        /// The currently installed Dentrix version as a long number; e.g., 131087 = 20.23.226
        /// </summary>
        /// <returns>The version number as a long value</returns>
        public static long GetInstalledVersionLong()
        {
            // Any negative result from the conversion is clamped to 0, so callers never see a
            // negative version.
            long intVersion = KitConversion.ConvertVersionNumber(GetInstalledVersion());
            return intVersion >= 0 ? intVersion : 0;
        }

        /// <summary>
        /// The location of the DB .DAT files  for the install type. (This is not the actual location of the full DB    that requires an increased level of access.)
        /// </summary>
        public static string GetDatabaseDataPath()
        {
            var dtxVersion = GetInstalledVersion();
            // Example: installed version 16.1.0 is at least 15.0.0, so the result is
            // GetDbPath()\DentrixSQL.DBS; 14.2.0 returns the registry Path value instead.
            if (VersionNumberHelper.IsVersionAtLeast(dtxVersion, G5MinimumVersion))
            {
                return GetDatFilesPath();
            }

            return GetDentrixSQLPath();
        }

        /// <summary>
        /// Resolves the database folder in fixed precedence: LOCAL_DIRECTORY from ctsrvr.cfg, then
        /// the registry DBFolder value, then a DB folder beside the common path. The first
        /// non-blank one wins.
        /// </summary>
        public static string GetDbPath()
        {
            // Returns empty rather than throwing when the config file is missing or unreadable,
            // which is what lets the registry fallback run.
            var ctsrvrPath = GetDbPathFromCtsrvrCfg();
            if (!string.IsNullOrWhiteSpace(ctsrvrPath))
            {
                return ctsrvrPath;
            }

            // Fallback: Registry key: Dentrix > General > DBFolder
            var reg = KitRegistry.GetRegistryValue(RegistryHive.LocalMachine, DtxKey, "General", "DBFolder", RegistryView.Registry32);
            // Separators are trimmed before the blank check, so a value that is only a slash would
            // become empty and fall through to the last fallback.
            reg = reg.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Trim();
            if (!string.IsNullOrWhiteSpace(reg))
            {
                return reg;
            }

            // Example: a common path of \\SRV\Share\Common gives \\SRV\Share\DB.
            return KitFileSystem.Combine(KitFileSystem.GetParentFolder(GetCommonPath()), "DB");
        }

        /// <summary>
        /// ctsrvr.cfg LOCAL_DIRECTORY on the Faircom server. UNC {ConvertUrlShareAddress}\DATA is built elsewhere and is not this path.
        /// Newer Dentrix (e.g. G7) often sets LOCAL_DIRECTORY for Transfer Sync; registry DBFolder may be an internal mapped path.
        /// </summary>
        private static string GetDbPathFromCtsrvrCfg()
        {
            try
            {
                // The config file is located from the common path, so this reads the registry as
                // well: Server Files\Faircom_bin\ctsrvr.cfg beside the common folder.
                var ctsrvrCfgPath = KitFileSystem.Combine(GetServerFilesPath(), "Faircom_bin", "ctsrvr.cfg");
                if (!KitFileSystem.CheckIfPathExists(ctsrvrCfgPath))
                {
                    return string.Empty;
                }

                // ReadLines streams the file, so reading stops at the first usable LOCAL_DIRECTORY
                // line.
                var lines = File.ReadLines(ctsrvrCfgPath);
                foreach (var rawLine in lines)
                {
                    var line = rawLine.Trim();
                    // Lines starting with a semicolon are comments; the keyword is matched
                    // case-insensitively as a prefix of the trimmed line.
                    if (line.StartsWith(";") || !line.StartsWith("LOCAL_DIRECTORY", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Keyword and value must be separated by a space; a line with no space at all,
                    // such as one using only a tab, is skipped.
                    var spaceIndex = line.IndexOf(' ');
                    if (spaceIndex < 0)
                    {
                        continue;
                    }

                    // Example: "LOCAL_DIRECTORY   D:\Data\" yields "D:\Data". Everything after the
                    // first space is kept, so a value with inner spaces stays whole.
                    var value = line.Substring(spaceIndex).Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }
            catch
            {
                // Caller falls back to registry / UNC path
            }

            return string.Empty;
        }

        /// <summary>
        /// Path to the Dentrix Server Files folder on this machine (parent common path \ Server Files).
        /// </summary>
        public static string GetServerFilesPath()
        {
            // Example: a common path of \\SRV\Share\Common gives \\SRV\Share\Server Files.
            return KitFileSystem.Combine(KitFileSystem.GetParentFolder(GetCommonPath()), "Server Files");
        }

        public static string GetExePath()
        {
            // Snapshot.GetSnapshotExePath appends Snapshot.exe to this folder.
            var reg = KitRegistry.GetRegistryValue(RegistryHive.LocalMachine, DtxKey, "General", "ExePath", RegistryView.Registry32);
            return reg.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Trim();
        }

        public static string GetInstalledVersion()
        {
            return KitRegistry.GetRegistryValue(RegistryHive.LocalMachine, DtxKey, "General", "Installed Version", RegistryView.Registry32);
        }

        public static string GetEnterpriseInstallVersion()
        {
            return KitRegistry.GetRegistryValue(RegistryHive.LocalMachine, DtxKey, "Install", "InstallVersion", RegistryView.Registry32);
        }

        public static string GetInstallType()
        {
            return KitRegistry.GetRegistryValue(RegistryHive.LocalMachine, DtxKey, "General", "Install Type", RegistryView.Registry32);
        }

        public static string GetEnterpriseInstallType()
        {
            return KitRegistry.GetRegistryValue(RegistryHive.LocalMachine, DtxKey, "InstallManager", "InstallType", RegistryView.Registry32);
        }

        /// <summary>
        /// Dentrix version string for the selected datasource engine (Enterprise vs Ascend).
        /// </summary>
        public static string GetDtxVersionForEngine(DatabaseEngine engine)
        {
            // Only DatabaseEngine.Enterprise reads Install\InstallVersion; every other engine
            // value reads General\Installed Version.
            var version = engine == DatabaseEngine.Enterprise ? GetEnterpriseInstallVersion() : GetInstalledVersion();
            version = version?.Trim();
            // Null, blank or whitespace values become the literal "Unknown", so callers always get
            // display text.
            return string.IsNullOrWhiteSpace(version) ? "Unknown" : version;
        }

        /// <summary>
        /// Dentrix install type string for the selected datasource engine (Enterprise vs Ascend).
        /// </summary>
        public static string GetInstallTypeForEngine(DatabaseEngine engine)
        {
            // Follows the same engine split as GetDtxVersionForEngine: InstallManager\InstallType
            // for Enterprise, General\Install Type otherwise.
            var installType = engine == DatabaseEngine.Enterprise ? GetEnterpriseInstallType() : GetInstallType();
            installType = installType?.Trim();
            return string.IsNullOrWhiteSpace(installType) ? "Unknown" : installType;
        }

        public static string GetServerName()
        {
            return KitRegistry.GetRegistryValue(RegistryHive.LocalMachine, DtxKey, "General", "ServerMachineName", RegistryView.Registry32);
        }

        public static bool SetLastTaskRunDate(DateTime value)
        {
            // Only the date part is stored, so two runs on the same day write the same value.
            var dateValue = value.ToString("yyyy-MM-dd");
            // The success flag from KitRegistry.SetRegistryValue is passed back unchanged; nothing
            // is retried.
            return KitRegistry.SetRegistryValue(RegistryHive.LocalMachine, DtxKey, "General", LastTaskRunDateValueName, dateValue, RegistryValueKind.String, RegistryView.Registry32);
        }

        /// <summary>
        /// Utilities for the Dentrix DSF (Database Snapshot Folder) diagnostic backup and DSF.ini verification.
        /// </summary>
        public static class Snapshot
        {
            /// <summary>
            /// Returns null instead of throwing when the common path is blank or the lookup fails,
            /// and every caller treats null as "DSF.ini not found".
            /// </summary>
            public static string GetDsfIniPath()
            {
                try
                {
                    var commonPath = GetCommonPath();
                    if (string.IsNullOrWhiteSpace(commonPath))
                    {
                        return null;
                    }

                    // Example: common path \\SRV\Share\Common\ becomes
                    // \\SRV\Share\Common\DentrixSQL\DSF.ini.
                    return KitFileSystem.Combine(commonPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), "DentrixSQL", "DSF.ini");
                }
                catch
                {
                    return null;
                }
            }

            public static string GetDsfLogPath()
            {
                // The log lives under the documents path, not the common path, so it can sit on a
                // different machine than DSF.ini.
                return KitFileSystem.Combine(GetDocPath(), "Exports", "dsf.log");
            }

            /// <summary>
            /// Full path to Snapshot.exe under Dentrix ExePath (e.g. C:\Program Files\Dentrix\Snapshot.exe).
            /// </summary>
            public static string GetSnapshotExePath()
            {
                var exeDir = GetExePath();
                if (string.IsNullOrWhiteSpace(exeDir))
                {
                    // Null here makes IsSnapshotExeAvailable false and makes Run report that the
                    // executable was not found.
                    return null;
                }

                return KitFileSystem.Combine(exeDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), "Snapshot.exe");
            }

            public static bool IsSnapshotExeAvailable()
            {
                var path = GetSnapshotExePath();
                return !string.IsNullOrWhiteSpace(path) && KitFileSystem.CheckIfPathExists(path);
            }

            /// <summary>
            /// Latest Date/Time found across all sections of DSF.ini, in local time.
            /// </summary>
            public static bool TryGetLatestSnapshotLocalTime(out DateTime? lastLocal)
            {
                lastLocal = null;
                var iniPath = GetDsfIniPath();
                // Without the file there is nothing to read; the out value stays null and the
                // method returns false.
                if (string.IsNullOrEmpty(iniPath) || !File.Exists(iniPath))
                {
                    return false;
                }

                try
                {
                    // Delegates to the private overload, which scans every section and keeps the
                    // greatest Date/Time.
                    return TryGetLatestSnapshotLocalTime(new IniFile(iniPath), out lastLocal);
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Convenience overload using a local-time Date/Time pair in DSF.ini.
            /// </summary>
            public static bool TryGetSnapshotLocalTime(string sectionName, out DateTime? lastLocal)
            {
                lastLocal = null;
                if (string.IsNullOrWhiteSpace(sectionName))
                {
                    return false;
                }

                var iniPath = GetDsfIniPath();
                if (string.IsNullOrEmpty(iniPath) || !File.Exists(iniPath))
                {
                    return false;
                }

                try
                {
                    var ini = new IniFile(iniPath);
                    // Only the named section is read, after trimming; a section with no parseable
                    // Date/Time gives false and leaves lastLocal null.
                    if (!TryReadSectionDateTime(ini, sectionName.Trim(), out var ts))
                    {
                        return false;
                    }

                    lastLocal = ts;
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// True when <paramref name="lastLocal"/> is within <paramref name="maxAgeHours"/> of now. Zero or negative max age always passes.
            /// </summary>
            public static bool IsSnapshotFreshEnough(DateTime lastLocal, double maxAgeHours)
            {
                // A zero or negative limit turns the check off.
                if (maxAgeHours <= 0d)
                {
                    return true;
                }

                // Example: with maxAgeHours 24, a snapshot 30 hours old fails and one 23 hours old
                // passes. A future timestamp gives a negative difference and always passes.
                return DateTime.Now - lastLocal <= TimeSpan.FromHours(maxAgeHours);
            }

            /// <summary>
            /// Reads the latest snapshot time from DSF.ini and checks age in one call.
            /// </summary>
            public static bool IsSnapshotFreshEnough(double maxAgeHours, out DateTime? lastLocal)
            {
                lastLocal = null;
                // When the check is off, this returns true before reading DSF.ini, so lastLocal
                // stays null even if a snapshot exists.
                if (maxAgeHours <= 0d)
                {
                    return true;
                }

                // A missing file, unreadable INI or INI with no Date/Time entries counts as not
                // fresh.
                if (!TryGetLatestSnapshotLocalTime(out var latest) || latest == null)
                {
                    return false;
                }

                lastLocal = latest;
                return IsSnapshotFreshEnough(latest.Value, maxAgeHours);
            }

            /// <summary>
            /// Runs Snapshot.exe and waits for process exit only. Does not read DSF.ini or validate results.
            /// </summary>
            public static DentrixSnapshotRunResult Run(DentrixSnapshotRequest request = null)
            {
                // A null request falls back to DentrixSnapshotRequest.CreateDefault, whose
                // settings supply the command-line arguments.
                request = request ?? DentrixSnapshotRequest.CreateDefault();
                // RunStartedLocal is captured before the process starts; the INI checks later
                // accept only entries at or after this time minus the request's slack.
                var result = new DentrixSnapshotRunResult
                {
                    RunStartedLocal = DateTime.Now
                };

                try
                {
                    var exePath = GetSnapshotExePath();
                    if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
                    {
                        result.Detail = "Snapshot.exe was not found.";
                        return result;
                    }

                    // UseShellExecute must be false for CreateNoWindow to take effect, so the
                    // utility runs without a console window.
                    var psi = new ProcessStartInfo
                    {
                        FileName = exePath,
                        Arguments = request.BuildArguments(),
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    using (var process = Process.Start(psi))
                    {
                        if (process == null)
                        {
                            result.Detail = "Failed to start Snapshot.exe.";
                            return result;
                        }

                        result.ProcessStarted = true;
                        // Blocks with no timeout until Snapshot.exe exits, which is why RunAsync
                        // moves this call onto a pool thread.
                        process.WaitForExit();
                        result.ExitCode = process.ExitCode;

                        if (process.ExitCode != 0)
                        {
                            // A non-zero exit code is recorded in both ExitCode and Detail;
                            // DSF.ini is not looked at here.
                            result.Detail = $"Snapshot.exe exited with code {process.ExitCode}.";
                            return result;
                        }
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    // Exceptions are never rethrown; the message goes into Detail and the partly
                    // filled result is returned.
                    result.Detail = ex.Message;
                    return result;
                }
            }


            /// <summary>
            /// Runs Snapshot.exe on a background thread.
            /// </summary>
            public static async Task<DentrixSnapshotRunResult> RunAsync(DentrixSnapshotRequest request = null)
            {
                // Task.Run keeps the blocking WaitForExit off the caller's thread; the request, or
                // null, is passed through to Run unchanged.
                return await Task.Run(() => Run(request));
            }

            /// <summary>
            /// Verifies DSF.ini after Snapshot.exe succeeded (single read; no polling).
            /// </summary>
            public static bool TryVerifyIniAfterSnapshot(DateTime runStartedLocal, DentrixSnapshotRequest request, out string detail)
            {
                // A single read: a run whose INI write lands later fails here, which is why
                // WaitForIniAfterSnapshotAsync calls this in a loop.
                request = request ?? DentrixSnapshotRequest.CreateDefault();
                detail = null;

                var iniPath = GetDsfIniPath();
                if (string.IsNullOrEmpty(iniPath) || !File.Exists(iniPath))
                {
                    detail = "DSF.ini was not found.";
                    return false;
                }

                try
                {
                    var ini = new IniFile(iniPath);

                    // The status check runs first, so a failed Create or Restore status is
                    // reported even when the timestamps would pass.
                    if (request.RequireStatusSuccess && !TryVerifyStatusSection(ini, out detail))
                    {
                        return false;
                    }

                    // SpecificSection checks only the section the request names; any other mode
                    // accepts the newest Date/Time across all sections.
                    if (request.IniValidationMode == DentrixSnapshotIniValidationMode.SpecificSection)
                    {
                        return TryVerifySpecificSection(ini, request, runStartedLocal, out detail);
                    }

                    return TryVerifyLatestAnySection(ini, runStartedLocal, request.RunTimestampSlack, out detail);
                }
                catch (Exception ex)
                {
                    detail = ex.Message;
                    return false;
                }
            }

            /// <summary>
            /// Polls DSF.ini after Snapshot.exe because the engine may write the INI a moment later.
            /// </summary>
            public static async Task<bool> WaitForIniAfterSnapshotAsync(DateTime runStartedLocal, DentrixSnapshotRequest request = null, Action<string> onPollDetail = null)
            {
                request = request ?? DentrixSnapshotRequest.CreateDefault();

                // Each attempt verifies first and waits afterwards, so the worst case is
                // IniPollMaxAttempts reads plus the same number of delays, and zero attempts
                // returns false without reading.
                for (var attempt = 0; attempt < request.IniPollMaxAttempts; attempt++)
                {
                    if (TryVerifyIniAfterSnapshot(runStartedLocal, request, out var detail))
                    {
                        return true;
                    }

                    // The failure detail from each attempt goes to the callback and is otherwise
                    // discarded.
                    onPollDetail?.Invoke(detail);
                    await Task.Delay(request.IniPollIntervalMs).ConfigureAwait(false);
                }

                return false;
            }

            /// <summary>
            /// Polls DSF.ini until a snapshot that satisfies <paramref name="maxAgeHours"/> appears (for use after restore/CSI).
            /// Does not re-run Snapshot.exe. Returns false if the window elapses without a fresh enough read.
            /// </summary>
            public static async Task<bool> WaitForFreshSnapshotInIniAsync(double maxAgeHours, DentrixSnapshotRequest request = null)
            {
                // Defaults to DentrixSnapshotRequest.ForSqlDbc, not CreateDefault; only its poll
                // count and interval are used here.
                request = request ?? DentrixSnapshotRequest.ForSqlDbc();
                if (maxAgeHours <= 0d)
                {
                    return true;
                }

                for (var attempt = 0; attempt < request.IniPollMaxAttempts; attempt++)
                {
                    // Unlike WaitForIniAfterSnapshotAsync, this waits before each read, so the
                    // first check happens one interval after the call.
                    await Task.Delay(request.IniPollIntervalMs).ConfigureAwait(false);
                    // Freshness is judged against the current time, not against a run start,
                    // because no snapshot is launched here.
                    if (IsSnapshotFreshEnough(maxAgeHours, out _))
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Runs Snapshot.exe, then verifies the snapshot via DSF.ini (and optionally dsf.log on failure).
            /// </summary>
            public static async Task<DentrixSnapshotRunResult> RunAndVerifyAsync(DentrixSnapshotRequest request = null, Action<string> onPollDetail = null)
            {
                request = request ?? DentrixSnapshotRequest.CreateDefault();
                var result = await RunAsync(request).ConfigureAwait(false);
                // When the process did not succeed, as judged by the result's ProcessSucceeded,
                // the result is returned with Detail from Run and no INI or log check.
                if (!result.ProcessSucceeded)
                {
                    return result;
                }

                // Polls using the start time recorded before launch, so entries older than that
                // run, minus slack, cannot verify it.
                result.IniVerified = await WaitForIniAfterSnapshotAsync(result.RunStartedLocal, request, onPollDetail).ConfigureAwait(false);
                if (result.IniVerified)
                {
                    return result;
                }

                // The polling loop does not keep its last failure message, so DSF.ini is read once
                // more to fill Detail with the current reason.
                if (!TryVerifyIniAfterSnapshot(result.RunStartedLocal, request, out var iniFailureDetail))
                {
                    result.Detail = iniFailureDetail;
                }

                if (request.ValidateLogOnIniFailure)
                {
                    // LogVerified is set only when the request asks for the log fallback;
                    // otherwise it keeps its default.
                    result.LogVerified = IsLogSnapshotSuccessful();
                    if (!result.LogVerified && string.IsNullOrEmpty(result.Detail))
                    {
                        // The generic message is used only when the extra INI read left Detail
                        // empty, so a specific INI reason is never overwritten.
                        result.Detail = "DSF.ini and dsf.log validation failed.";
                    }
                }

                return result;
            }

            public static bool IsLogSnapshotSuccessful(string logPath = null)
            {
                try
                {
                    // With no path given, the log under the documents path is used.
                    logPath = logPath ?? GetDsfLogPath();

                    // Faircom-based (server snapshot) validation differs for version 15+
                    var serverBasedSnapshot = int.TryParse(GetInstalledVersion().Split('.')[0], out var version) && version > 14;
                    // Example: installed version "16.2.0" parses major 16, so the server-snapshot
                    // success line is required; "14.1" or an unparseable version uses the older
                    // completion line. Any exception yields false.
                    return ValidateLogSuccess(serverBasedSnapshot, logPath);
                }
                catch
                {
                    return false;
                }
            }

            public static bool ValidateLogSuccess(bool serverBasedSnapshot, string path)
            {
                try
                {
                    // Lines are reversed so index 0 is the newest line and the scan below finds
                    // the most recent run first.
                    var log = File.ReadAllLines(path).Reverse().ToList();
                    var loopMax = 0;
                    var hasStartEntry = false;

                    if (log.Count == 0)
                    {
                        return false;
                    }

                    foreach (var item in log)
                    {
                        // loopMax ends up as the number of lines written after the newest
                        // "Snapshot started", which limits the success search to that run.
                        if (item.IndexOf("Snapshot started", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            hasStartEntry = true;
                            break;
                        }

                        loopMax++;
                    }

                    if (!hasStartEntry)
                    {
                        return false;
                    }

                    // Example: lines [A, Snapshot started, B, success] reverse to [success, B,
                    // Snapshot started, A], loopMax is 2, and only the two newest lines are
                    // searched.
                    for (var i = 0; i < loopMax; i++)
                    {
                        if (serverBasedSnapshot)
                        {
                            // Server-based runs need the server's created-file line; the
                            // completion line alone does not count for them.
                            if (log[i].IndexOf("Server: Successfully created a snapshot file.", StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                continue;
                            }

                            return true;
                        }

                        // Non-server runs accept the completion line instead.
                        if (log[i].IndexOf("Completed Snapshot Create/Restore process", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return true;
                        }
                    }
                }
                catch
                {
                    // An unreadable or missing log counts as failure, the same as a log without a
                    // success line.
                    return false;
                }

                return false;
            }

            private static bool TryVerifyStatusSection(IniFile ini, out string detail)
            {
                detail = null;
                // A missing key gives null after the null-safe Trim, and the message shows it as
                // empty quotes.
                var statusCreate = ini.IniReadValue("Status", "Create")?.Trim();
                var statusRestore = ini.IniReadValue("Status", "Restore")?.Trim();

                // Create must equal "success" ignoring case, and an absent Create value fails.
                if (!string.Equals(statusCreate, "success", StringComparison.OrdinalIgnoreCase))
                {
                    detail = $"Snapshot status Create is not success (current: '{statusCreate}').";
                    return false;
                }

                // Restore is optional: blank passes, but any non-blank value other than "success"
                // fails.
                if (!string.IsNullOrEmpty(statusRestore) && !string.Equals(statusRestore, "success", StringComparison.OrdinalIgnoreCase))
                {
                    detail = $"Snapshot status Restore is not success (current: '{statusRestore}').";
                    return false;
                }

                return true;
            }

            private static bool TryVerifySpecificSection(IniFile ini, DentrixSnapshotRequest request, DateTime runStartedLocal, out string detail)
            {
                detail = null;
                // The section name comes from the request; its Date/Time pair must exist and parse
                // before the age check runs.
                var section = request.ResolveIniSectionName();
                if (!TryReadSectionDateTime(ini, section, out var sectionTime))
                {
                    detail = $"{section} section in DSF.ini does not contain a recent Date/Time yet.";
                    return false;
                }

                // Example: a run started at 10:00:00 with 2 minutes of slack accepts entries
                // stamped 09:58:00 or later.
                var earliest = runStartedLocal - request.RunTimestampSlack;
                if (sectionTime < earliest)
                {
                    detail = $"{section} entry in DSF.ini is not from this run yet.";
                    return false;
                }

                return true;
            }

            private static bool TryVerifyLatestAnySection(IniFile ini, DateTime runStartedLocal, TimeSpan slack, out string detail)
            {
                detail = null;
                // Every section is a candidate, not only the snapshot sections, so any section
                // carrying both Date and Time keys can set the latest value.
                if (!TryGetLatestSnapshotLocalTime(ini, out var lastSnapshot) || lastSnapshot == null)
                {
                    detail = "No Date/Time entries found in DSF.ini.";
                    return false;
                }

                // Uses the same lower bound, run start minus slack, as TryVerifySpecificSection.
                var earliest = runStartedLocal - slack;
                if (lastSnapshot.Value < earliest)
                {
                    detail = "Latest snapshot entry in DSF.ini is not from this run yet.";
                    return false;
                }

                return true;
            }

            private static bool TryGetLatestSnapshotLocalTime(IniFile ini, out DateTime? lastLocal)
            {
                lastLocal = null;
                // A null list of section names is handled as an empty INI and gives false.
                var sectionNames = ini.GetSectionNames();
                if (sectionNames == null)
                {
                    return false;
                }

                DateTime? latest = null;
                foreach (var sectionName in sectionNames)
                {
                    if (string.IsNullOrWhiteSpace(sectionName))
                    {
                        continue;
                    }

                    if (!TryReadSectionDateTime(ini, sectionName, out var ts))
                    {
                        continue;
                    }

                    // Keeps the greatest timestamp; sections with a missing or unparseable
                    // Date/Time are skipped, not treated as errors.
                    if (latest == null || ts > latest.Value)
                    {
                        latest = ts;
                    }
                }

                if (latest == null)
                {
                    return false;
                }

                lastLocal = latest;
                return true;
            }

            private static bool TryReadSectionDateTime(IniFile ini, string section, out DateTime sectionTime)
            {
                sectionTime = default(DateTime);

                // Both keys are trimmed and must be non-empty; one alone is not enough.
                var date = ini.IniReadValue(section, "Date")?.Trim();
                var time = ini.IniReadValue(section, "Time")?.Trim();
                if (string.IsNullOrEmpty(date) || string.IsNullOrEmpty(time))
                {
                    return false;
                }

                // Date and time are joined with a space and parsed with the en-US culture, so
                // month-first order holds whatever the machine's culture is. AssumeLocal marks the
                // result as local time to match DateTime.Now comparisons.
                return DateTime.TryParse($"{date} {time}", IniDateCulture, DateTimeStyles.AssumeLocal, out sectionTime);
            }

            /// <summary>
            /// Declared after the methods but initialized when the class is first used, so it is
            /// set before any parse.
            /// </summary>
            private static readonly CultureInfo IniDateCulture = CultureInfo.GetCultureInfo("en-US");
        }

        /// <summary>
        /// Visibility (VIS) document files under DocFiles\Rpstry#\Bin#\DCxxxxxxx.ZED.
        /// </summary>
        public static class DocFiles
        {
            /// <summary>
            /// Prefix and extension wrap the seven-character encoded ID; TryDecodeEncodedDocId
            /// strips both when reading names back.
            /// </summary>
            public const string FilePrefix = "DC";
            public const string FileExtension = ".ZED";

            private const int Base36Radix = 36;
            private const int EncodedIdWidth = 7;
            /// <summary>
            /// Digit order for base 36: index is digit value, so 'A' is 10 and 'Z' is 35.
            /// </summary>
            private const string Base36Digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

            /// <summary>
            /// Parses a numeric DocID, full DC file name, or encoded doc ID.
            /// </summary>
            public static bool TryParseDocInput(string input, out long docId, out string error)
            {
                docId = 0;
                error = null;

                var trimmed = input?.Trim();
                if (string.IsNullOrWhiteSpace(trimmed))
                {
                    error = "Input is blank.";
                    return false;
                }

                // Plain decimal is tried first, so an all-digit input such as "0000019" is read as
                // decimal 19 and never reaches the base-36 decoder.
                if (long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out docId) && docId > 0)
                {
                    return true;
                }

                // Anything else goes to the base-36 decoder; a result of zero or less, for example
                // from "-5", is rejected with the generic message.
                if (!TryDecodeEncodedDocId(trimmed, out docId, out error) || docId <= 0)
                {
                    if (string.IsNullOrEmpty(error))
                    {
                        error = "Could not parse doc file name.";
                    }

                    return false;
                }

                return true;
            }

            /// <summary>
            /// Gets DocID from a numeric ID, DC file name, or encoded doc ID.
            /// </summary>
            public static long GetDocIdFromFileName(string input)
            {
                if (!TryParseDocInput(input, out var docId, out var error))
                {
                    // Throwing wrapper over TryParseDocInput, for callers that treat bad input as
                    // a programming error.
                    throw new ArgumentException(error ?? "Could not parse doc file name.", nameof(input));
                }

                return docId;
            }

            public static string GetDocFileName(long docId)
            {
                if (docId <= 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(docId), "Doc ID must be greater than zero.");
                }

                // Example: docId 45 encodes to "0000019", giving DC0000019.ZED.
                return FilePrefix + GetEncodedDocId(docId) + FileExtension;
            }

            /// <summary>
            /// Encodes Doc ID to a 7-character uppercase Base36 string (e.g. DocID 3 → "0000003").
            /// </summary>
            public static string GetEncodedDocId(long docId)
            {
                if (docId <= 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(docId), "Doc ID must be greater than zero.");
                }

                // Example: 45 is 1×36 + 9, giving "19", which is padded to "0000019". PadLeft
                // never truncates, so IDs of 36^7 or more give more than seven characters.
                return DecToBase(docId, Base36Radix).PadLeft(EncodedIdWidth, '0');
            }

            /// <summary>
            /// Rpstry{1–8}\Bin{1–8} folder pair for this doc ID.
            /// </summary>
            public static string GetRepositoryFolder(long docId)
            {
                if (docId <= 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(docId), "Doc ID must be greater than zero.");
                }

                // The low 4 bits, taken mod 8, pick Rpstry1–8; example: 45 is 0x2D, low nibble 13,
                // 13 % 8 = 5, giving Rpstry6.
                var rpstryNumber = ((docId & 0x0F) % 8) + 1;
                // Bits 4–7, taken mod 8, pick Bin1–8; for 45 the nibble is 2, giving Bin3. Bits
                // above the low byte never affect the folder.
                var binNumber = (((docId & 0xF0) >> 4) % 8) + 1;
                return KitFileSystem.Combine(
                    $"Rpstry{rpstryNumber}",
                    $"Bin{binNumber}");
            }

            /// <summary>
            /// Path relative to the DocFiles folder (e.g. Rpstry6\Bin2\DC0000003.ZED).
            /// </summary>
            public static string GetRelativeFilePath(long docId)
            {
                // The result starts with DocFiles; example: 45 gives
                // DocFiles\Rpstry6\Bin3\DC0000019.ZED.
                return KitFileSystem.Combine(
                    "DocFiles",
                    GetRepositoryFolder(docId),
                    GetDocFileName(docId));
            }

            /// <summary>
            /// Resolves relative path from numeric ID, DC file name, or encoded doc ID.
            /// </summary>
            public static bool TryGetRelativeFilePath(string input, out string relativePath, out string error)
            {
                relativePath = null;

                // TryParseDocInput only succeeds with a positive ID, so the throwing checks in
                // GetRelativeFilePath cannot fire here.
                if (!TryParseDocInput(input, out var docId, out error))
                {
                    return false;
                }

                relativePath = GetRelativeFilePath(docId);
                return true;
            }

            private static bool TryDecodeEncodedDocId(string input, out long docId, out string error)
            {
                docId = 0;
                error = null;

                // The prefix is compared after upper-casing, so "dc0000019.zed" is accepted too.
                var normalized = input.Trim().ToUpperInvariant();
                if (normalized.StartsWith(FilePrefix, StringComparison.Ordinal))
                {
                    normalized = normalized.Substring(FilePrefix.Length);
                }

                // Everything from the first dot on is dropped, which removes the extension
                // whatever it is.
                var dotIndex = normalized.IndexOf('.');
                if (dotIndex >= 0)
                {
                    normalized = normalized.Substring(0, dotIndex);
                }

                normalized = normalized.Trim();
                if (normalized.Length == 0)
                {
                    error = "Encoded doc file name is empty.";
                    return false;
                }

                // Only the last seven characters are kept, so a longer name decodes just its tail
                // and extra leading characters are ignored.
                if (normalized.Length > EncodedIdWidth)
                {
                    normalized = normalized.Substring(normalized.Length - EncodedIdWidth);
                }

                try
                {
                    // Any character outside 0–9 and A–Z makes BaseToDec throw; the message is
                    // passed back as the error.
                    docId = BaseToDec(normalized, Base36Radix);
                    return true;
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return false;
                }
            }

            /// <summary>
            /// Digits are filled into a 64-slot buffer from the end, which fits even a base-2
            /// rendering of a 64-bit value.
            /// </summary>
            private static string DecToBase(long decimalNumber, int radix)
            {
                if (radix < 2 || radix > Base36Digits.Length)
                {
                    throw new ArgumentException($"Radix must be between 2 and {Base36Digits.Length}.", nameof(radix));
                }

                if (decimalNumber == 0)
                {
                    return "0";
                }

                var bitPos = 63;
                long number = Math.Abs(decimalNumber);
                var temp = new char[64];

                while (number != 0)
                {
                    // Example: 45 in base 36 gives digit 9 first, then 1 from 45 / 36 = 1, and the
                    // loop stops at 0, so the text is "19".
                    var i = number % radix;
                    temp[bitPos--] = Base36Digits[(int)i];
                    number /= radix;
                }

                // Only the filled tail of the buffer is copied, from just past the last written
                // slot to the end.
                var ret = new string(temp, bitPos + 1, 64 - bitPos - 1);
                if (decimalNumber < 0)
                {
                    ret = "-" + ret;
                }

                return ret;
            }

            private static long BaseToDec(string number, int radix)
            {
                if (radix < 2 || radix > Base36Digits.Length)
                {
                    throw new ArgumentException($"Radix must be between 2 and {Base36Digits.Length}.", nameof(radix));
                }

                if (string.IsNullOrEmpty(number))
                {
                    return 0;
                }

                // Upper-casing lets lowercase letters match the digit table.
                number = number.ToUpperInvariant();
                long total = 0;
                long multiplier = 1;

                // Reads from the rightmost digit and multiplies the place value by the radix each
                // step; example: "1A" gives 10×1 + 1×36 = 46.
                for (var i = number.Length - 1; i >= 0; i--)
                {
                    var ch = number[i];
                    // A leading minus is only recognized in the first position and negates the sum
                    // built so far.
                    if (i == 0 && ch == '-')
                    {
                        total = -total;
                        break;
                    }

                    var digit = Base36Digits.IndexOf(ch);
                    if (digit < 0)
                    {
                        throw new ArgumentException("Invalid character in doc file name.", nameof(number));
                    }

                    // Decoded input is at most seven characters, and 36^7 is far below
                    // long.MaxValue, so this sum cannot overflow for those inputs.
                    total += digit * multiplier;
                    multiplier *= radix;
                }

                return total;
            }
        }
    }
}
