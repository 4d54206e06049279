/*
 * Checks the helpers that read install paths, versions, flags and file lists from the registry,
 * from configuration files and from embedded resources. Most tests open a TestRegistry and a
 * TempFolder, write just the values a helper reads, then assert on its output, so trimming,
 * trailing-slash removal and fallback order are pinned by example. Tests that touch keys outside
 * those helpers save the old value first and, in finally, restore it or delete the tree when there
 * was none.
 */
using System;
using System.IO;
using RallaLin.OperatingSystem.ToolKits;
using RallaLin.Shared.Enums;
using RallaLin.Shared.Helpers;
using RallaLin.Shared.ToolKits;
using Xunit;

namespace RallaLin.Tests
{
    public class RegistryHelpersTests
    {
        [Fact]
        public void DentrixHelperReadsAndWritesItsRegistryKey()
        {
            using (var registry = new TestRegistry())
            {
                // With nothing written, version and install type read as Unknown and the numeric
                // version as 0.
                Assert.Equal("Unknown", DentrixHelper.GetDtxVersionForEngine(DatabaseEngine.Core));
                Assert.Equal("Unknown", DentrixHelper.GetInstallTypeForEngine(DatabaseEngine.Enterprise));
                Assert.Equal(0L, DentrixHelper.GetInstalledVersionLong());

                // Values carry leading spaces and trailing slashes so the getters below show both
                // removed: " /docs/Dentrix/" reads as /docs/Dentrix.
                registry.Dentrix("General", "DocPath", " /docs/Dentrix/");
                registry.Dentrix("General", "Path", "/data/sql/");
                registry.Dentrix("General", "CommonPath", "/srv/share/Common/");
                registry.Dentrix("General", "ExePath", " /apps/dentrix/");
                registry.Dentrix("General", "Installed Version", "14.2.0");
                registry.Dentrix("General", "Install Type", " Server ");
                registry.Dentrix("General", "ServerMachineName", "SRV1");
                registry.Dentrix("Install", "InstallVersion", "22.1");
                registry.Dentrix("InstallManager", "InstallType", "Workstation");

                Assert.Equal("/docs/Dentrix", DentrixHelper.GetDocPath());
                Assert.Equal("/data/sql", DentrixHelper.GetDentrixSQLPath());
                Assert.Equal("/srv/share/Common", DentrixHelper.GetCommonPath());
                Assert.Equal("/apps/dentrix", DentrixHelper.GetExePath());
                Assert.Equal("SRV1", DentrixHelper.GetServerName());
                // The engine picks the source: Core reads General\Installed Version and
                // General\Install Type, Enterprise reads Install\InstallVersion and
                // InstallManager\InstallType.
                Assert.Equal("14.2.0", DentrixHelper.GetDtxVersionForEngine(DatabaseEngine.Core));
                Assert.Equal("22.1", DentrixHelper.GetDtxVersionForEngine(DatabaseEngine.Enterprise));
                Assert.Equal("Server", DentrixHelper.GetInstallTypeForEngine(DatabaseEngine.Core));
                Assert.Equal("Workstation", DentrixHelper.GetInstallTypeForEngine(DatabaseEngine.Enterprise));
                // The stored 14.2.0 gives the same number as ConvertVersionNumber of 14.2.
                Assert.Equal(KitConversion.ConvertVersionNumber("14.2"), DentrixHelper.GetInstalledVersionLong());

                // Below 15.0.0 the data path is the registry Path; from 15.0.0 on, DentrixSQL.DBS under the DB path.
                Assert.Equal("/data/sql", DentrixHelper.GetDatabaseDataPath());
                registry.Dentrix("General", "Installed Version", "15.0.0");
                // DBFolder is written with a trailing slash, which is gone once DentrixSQL.DBS is
                // appended.
                registry.Dentrix("General", "DBFolder", "/srv/db/");
                Assert.Equal(Path.Combine("/srv/db", "DentrixSQL.DBS"), DentrixHelper.GetDatabaseDataPath());

                // Only the date part is stored, as yyyy-MM-dd; the 23:59 time of day does not
                // appear in the value.
                Assert.True(DentrixHelper.SetLastTaskRunDate(new DateTime(2026, 1, 2, 23, 59, 0)));
                Assert.Equal("2026-01-02", TestRegistry.Get(DentrixHelper.DtxKey + @"\General", "LastTaskRunDate"));
            }
        }

        [Fact]
        public void DbPathPrefersCtsrvrCfgThenDbFolderThenCommonPath()
        {
            using (var registry = new TestRegistry())
            using (var site = new TempFolder())
            {
                // CommonPath is site/Common; both the ctsrvr.cfg file under Server Files and the
                // last fallback, site/DB, are found in its parent folder.
                registry.Dentrix("General", "CommonPath", Path.Combine(site.Path, "Common"));
                registry.Dentrix("General", "DBFolder", "/registry/db/");
                // Only the last line supplies the path: the keyword matches without case after
                // leading spaces, and its value keeps the inner space but loses the trailing
                // slash; the commented line and the tab-separated line are not the source of the
                // result.
                string cfg = site.File(Path.Combine("Server Files", "Faircom_bin", "ctsrvr.cfg"),
                    "; LOCAL_DIRECTORY /commented\nLOCAL_DIRECTORY\t/tab-only\n  local_directory   /cfg/data dir/ \n");

                Assert.Equal("/cfg/data dir", DentrixHelper.GetDbPath());
                // The DSF folder is the DB path plus DentrixSQL.DBS\DSF.
                Assert.Equal(Path.Combine("/cfg/data dir", "DentrixSQL.DBS", "DSF"), DentrixHelper.GetDsfFolderPath());

                // With no usable LOCAL_DIRECTORY line, the registry DBFolder is used next,
                // trailing slash removed.
                File.WriteAllText(cfg, "; nothing usable\n");
                Assert.Equal("/registry/db", DentrixHelper.GetDbPath());

                // A DBFolder of just a slash is not taken, so the path falls back to DB beside the
                // Common folder.
                registry.Dentrix("General", "DBFolder", "/");
                Assert.Equal(Path.Combine(site.Path, "DB"), DentrixHelper.GetDbPath());
            }
        }

        [Fact]
        public void EasyDentalHelperReadsItsKey()
        {
            using (var registry = new TestRegistry())
            {
                // Nothing written yields a numeric version of 0.
                Assert.Equal(0L, EasyDentalHelper.GetInstalledVersionLong());

                // The leading space and trailing slashes are trimmed by the getters below.
                registry.EasyDental("Path", " /ezd/data/");
                registry.EasyDental("ExePath", "/ezd/exe/");
                registry.EasyDental("Installed Version", "23.2");
                registry.EasyDental("Install Type", "Server");

                Assert.Equal("/ezd/data", EasyDentalHelper.GetDatabaseDataPath());
                Assert.Equal("/ezd/exe", EasyDentalHelper.GetExePath());
                Assert.Equal("23.2", EasyDentalHelper.GetInstalledVersion());
                Assert.Equal("Server", EasyDentalHelper.GetInstallType());
                // The stored 23.2 gives the same number as ToSortableLong of 2023.2.
                Assert.Equal(EzdVersionNumberHelper.ToSortableLong("2023.2"), EasyDentalHelper.GetInstalledVersionLong());
                // The data file patterns are fixed and need no registry value.
                Assert.Equal(new[] { "*.dat", "*.idx" }, EasyDentalHelper.GetDataFileExtensions());
            }
        }

        [Fact]
        public void InstallDetectionSeesEachSignal()
        {
            using (var registry = new TestRegistry())
            {
                // With no values neither signal is present.
                Assert.False(DentrixInstallDetectionHelper.HasEnterpriseInstallSignal());
                Assert.False(DentrixInstallDetectionHelper.HasCoreInstallSignal());

                // Install\InstallDir alone marks Enterprise but not Core.
                registry.Dentrix("Install", "InstallDir", "/ent");
                Assert.True(DentrixInstallDetectionHelper.HasEnterpriseInstallSignal());
                Assert.False(DentrixInstallDetectionHelper.HasCoreInstallSignal());

                // General\ServerMachineName marks Core even when its value is empty, so the
                // value's presence counts, not its text.
                registry.Dentrix("General", "ServerMachineName", "");
                Assert.True(DentrixInstallDetectionHelper.HasEnterpriseInstallSignal());
                Assert.True(DentrixInstallDetectionHelper.HasCoreInstallSignal());
            }
        }

        [Fact]
        public void SupportToolsRegistryStoresAndResolvesTheDatabase()
        {
            string key = SupportToolsRegistryHelper.RegistryBaseKey + @"\" + SupportToolsRegistryHelper.GeneralSubKey;
            // The existing value is kept so finally can put it back; null means there was none and
            // the whole base key is deleted instead.
            object saved = TestRegistry.Get(key, SupportToolsRegistryHelper.DbLocationValueName);
            // The default directory is deleted afterwards only if it did not exist before the
            // test.
            bool defaultFolderExisted = Directory.Exists(SupportToolsRegistryHelper.DefaultDatabaseDirectory);
            try
            {
                using (var folder = new TempFolder())
                {
                    // An empty location makes GetDatabaseDirectory empty, while the schema cache
                    // path still falls back to the default directory.
                    TestRegistry.Set(key, SupportToolsRegistryHelper.DbLocationValueName, "");
                    Assert.Equal(string.Empty, SupportToolsRegistryHelper.GetDatabaseDirectory());
                    Assert.Equal(Path.Combine(SupportToolsRegistryHelper.DefaultDatabaseDirectory, "SchemaRegistryCache.bin"), SupportToolsRegistryHelper.GetSchemaRegistryCachePath());
                    // A location of only whitespace is refused.
                    Assert.False(SupportToolsRegistryHelper.SetDatabaseLocation(" "));

                    string db = Path.Combine(folder.Path, "sub", "db.bin");
                    // Surrounding spaces are trimmed before storing; the version-check cache path
                    // is the database file itself and the schema cache sits beside it.
                    Assert.True(SupportToolsRegistryHelper.SetDatabaseLocation("  " + db + " "));
                    Assert.Equal(db, SupportToolsRegistryHelper.GetDatabaseLocation());
                    Assert.Equal(db, SupportToolsRegistryHelper.GetVersionCheckCachePath());
                    Assert.Equal(Path.Combine(folder.Path, "sub"), SupportToolsRegistryHelper.GetDatabaseDirectory());
                    Assert.Equal(Path.Combine(folder.Path, "sub", "SchemaRegistryCache.bin"), SupportToolsRegistryHelper.GetSchemaRegistryCachePath());

                    // Before the file exists the database counts as unavailable, yet
                    // ResolveDatabasePath still returns the registered path.
                    Assert.False(SupportToolsRegistryHelper.IsRegisteredDatabaseAvailable());
                    Assert.Equal(db, SupportToolsRegistryHelper.ResolveDatabasePath());
                    File.WriteAllText(db, "x");
                    Assert.True(SupportToolsRegistryHelper.IsRegisteredDatabaseAvailable());

                    // Clearing the value again makes both resolution and the location fall back to
                    // DefaultDatabasePath, and the default directory exists afterwards.
                    TestRegistry.Set(key, SupportToolsRegistryHelper.DbLocationValueName, "");
                    Assert.Equal(SupportToolsRegistryHelper.DefaultDatabasePath, SupportToolsRegistryHelper.ResolveDatabasePath());
                    Assert.Equal(SupportToolsRegistryHelper.DefaultDatabasePath, SupportToolsRegistryHelper.GetDatabaseLocation());
                    Assert.True(Directory.Exists(SupportToolsRegistryHelper.DefaultDatabaseDirectory));
                }
            }
            finally
            {
                if (saved == null) TestRegistry.DeleteTree(SupportToolsRegistryHelper.RegistryBaseKey);
                else TestRegistry.Set(key, SupportToolsRegistryHelper.DbLocationValueName, saved);
                if (!defaultFolderExisted) Directory.Delete(SupportToolsRegistryHelper.DefaultDatabaseDirectory, true);
            }
        }

        [Fact]
        public void ExtractFolderTokensAndCommandsResolve()
        {
            using (var registry = new TestRegistry())
            {
                // ExePath values with and without a trailing slash both resolve to the bare
                // folder.
                registry.Dentrix("General", "ExePath", "/dtx/");
                registry.EasyDental("ExePath", "/ezd");

                // TryResolve trims the token but matches it with case: lowercase dtxprogfiles and
                // a blank token give null.
                Assert.Equal("/dtx", DownloadExtractFolderHelper.TryResolve(" DTXPROGFILES "));
                Assert.Equal("/ezd", DownloadExtractFolderHelper.TryResolve("EZDPROGFILES"));
                // HSINCPROGFILES resolves with no registry value written for it.
                Assert.EndsWith("WelveNex, Inc", DownloadExtractFolderHelper.TryResolve("HSINCPROGFILES"));
                Assert.Null(DownloadExtractFolderHelper.TryResolve("dtxprogfiles"));
                Assert.Null(DownloadExtractFolderHelper.TryResolve(" "));

                // A blank command gives an empty string.
                Assert.Equal(string.Empty, DownloadExtractFolderHelper.ResolveCommandPath(" ", "DTX"));
                // A leading token in a command matches in any case and overrides the default
                // product; the rest is combined with that folder, forward slashes turned into
                // backslashes.
                Assert.Equal(Path.Combine("/dtx", @"Tools\a.exe"), DownloadExtractFolderHelper.ResolveCommandPath("dtxprogfiles/Tools/a.exe", "EZD"));
                Assert.Equal(Path.Combine("/ezd", "b.exe"), DownloadExtractFolderHelper.ResolveCommandPath("EZDPROGFILES\\b.exe", null));
                // A bare file name goes under the third argument's folder when it is a known
                // token; for an unknown one the second argument is used, matched without case.
                Assert.Equal(Path.Combine(DownloadExtractFolderHelper.TryResolve("HSINCPROGFILES"), "setup.exe"), DownloadExtractFolderHelper.ResolveCommandPath("setup.exe", "EZD", "HSINCPROGFILES"));
                Assert.Equal(Path.Combine("/ezd", "setup.exe"), DownloadExtractFolderHelper.ResolveCommandPath("setup.exe", "ezd", "UNKNOWN"));
                // With no token and a null product, the command is trimmed and placed under the
                // DTXPROGFILES folder.
                Assert.Equal(Path.Combine("/dtx", "setup.exe"), DownloadExtractFolderHelper.ResolveCommandPath(" setup.exe ", null));
                // A path that starts with no token comes back with backslashes and no folder in
                // front.
                Assert.Equal(@"other\c.exe", DownloadExtractFolderHelper.ResolveCommandPath("other/c.exe", "DTX"));
            }
        }

        [Fact]
        public void OsFriendlyNameAlternateReadsProductName()
        {
            const string key = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            // ProductName is saved first; if it did not exist, the whole SOFTWARE\Microsoft tree
            // is deleted afterwards.
            object saved = TestRegistry.Get(key, "ProductName");
            try
            {
                TestRegistry.Set(key, "ProductName", "Windows 11 Pro");
                Assert.Equal("Windows 11 Pro", KitWmi.GetOsFriendlyNameAlternate());
            }
            finally
            {
                if (saved == null) TestRegistry.DeleteTree(@"SOFTWARE\Microsoft");
                else TestRegistry.Set(key, "ProductName", saved);
            }
        }

        [Fact]
        public void TransactionLogScanCountsCandidatesAndChecksThresholds()
        {
            using (var folder = new TempFolder())
            {
                // Logs of 10, 20 and 0 bytes with L names in mixed case sit beside FAIRCOM.FCS,
                // LOG.DAT, CTSTATUS.FCS and an old log inside _Moved.
                folder.File("L0000001.FCT", new string('x', 10));
                folder.File("l0000002.fcs", new string('x', 20));
                folder.File("L0000003.FCS", "");
                folder.File("FAIRCOM.FCS", "keep");
                folder.File("LOG.DAT", "data");
                folder.File("CTSTATUS.FCS", "status");
                folder.File(Path.Combine("_Moved", "L0000009.FCT"), "old");

                var scan = DentrixDbFolderHelper.ScanTransactionLogs(folder.Path);
                Assert.Null(scan.ErrorMessage);
                // Three files and 10+20+0=30 bytes: lowercase names and an empty log count, while
                // the other names and the _Moved subfolder do not.
                Assert.Equal(3, scan.FileCount);
                Assert.Equal(30L, scan.TotalBytes);

                var check = DentrixDbFolderHelper.CheckTransactionLogProblem(folder.Path);
                Assert.True(check.CanEvaluate);
                Assert.False(check.HasProblem);
                Assert.Equal("3 log file(s), " + KitConversion.ConvertToFriendlySizeExtended(30), check.SummaryMessage);

                // Five more empty logs make 8 files at 30 bytes, past the 7-file limit, so a
                // problem is reported though the size is far below CleanupThresholdBytes.
                for (int i = 4; i <= 8; i++) folder.File("L000000" + i + ".FCT", "");
                check = DentrixDbFolderHelper.CheckTransactionLogProblem(folder.Path);
                Assert.True(check.HasProblem);
                Assert.EndsWith(" — exceeds 7 files or " + KitConversion.ConvertToFriendlySizeExtended(DentrixDbFolderHelper.CleanupThresholdBytes) + ".", check.SummaryMessage);

                string missing = Path.Combine(folder.Path, "missing");
                // A folder that does not exist cannot be evaluated, and the message names the
                // missing path on its own line.
                check = DentrixDbFolderHelper.CheckTransactionLogProblem(missing);
                Assert.False(check.CanEvaluate);
                Assert.Equal("The database folder was not found:\r\n" + missing, check.SummaryMessage);
            }

            // Null never recommends a flush; exactly 7 files with exactly CleanupThresholdBytes is
            // not over either limit, one byte more is, and any ErrorMessage blocks it even at 99
            // files.
            Assert.False(DentrixDbFolderHelper.IsFlushRecommended(null));
            Assert.False(DentrixDbFolderHelper.IsFlushRecommended(new RallaLin.Shared.Objects.TransactionLogScanResult { FileCount = 7, TotalBytes = DentrixDbFolderHelper.CleanupThresholdBytes }));
            Assert.True(DentrixDbFolderHelper.IsFlushRecommended(new RallaLin.Shared.Objects.TransactionLogScanResult { TotalBytes = DentrixDbFolderHelper.CleanupThresholdBytes + 1 }));
            Assert.False(DentrixDbFolderHelper.IsFlushRecommended(new RallaLin.Shared.Objects.TransactionLogScanResult { FileCount = 99, ErrorMessage = "x" }));

            // Name checks: L.FC is not a log and XL01.FCT not a flush candidate; a .fcs other than
            // CTSTATUS is deletable in any case, a .DAT never is, and ctdbdict.FSD is preserved.
            Assert.False(DentrixDbFolderHelper.IsLTransactionLogFile("L.FC"));
            Assert.False(DentrixDbFolderHelper.IsFlushCandidateFile("XL01.FCT"));
            Assert.True(DentrixDbFolderHelper.IsDeletableFctOrFcsFile("TEMP.fcs"));
            Assert.False(DentrixDbFolderHelper.IsDeletableFctOrFcsFile("ctstatus.fcs"));
            Assert.False(DentrixDbFolderHelper.IsDeletableFctOrFcsFile("DATA.DAT"));
            Assert.True(DentrixDbFolderHelper.IsPreservedFile("ctdbdict.FSD"));
            // The archive folder is _Moved plus the given stamp; the display name has a stamp of
            // eight digits, T, then six digits.
            Assert.Equal(Path.Combine("/db", "_Moved", "20260101T000000"), DentrixDbFolderHelper.BuildArchiveFolderPath("/db", "20260101T000000"));
            Assert.Matches(@"^_Moved\\\d{8}T\d{6}$", DentrixDbFolderHelper.GetArchiveFolderDisplayName());
        }

        [Fact]
        public void TransactionLogScanWithoutAnyDatabaseFolderSaysSo()
        {
            using (new TestRegistry())
            {
                // With no values written, the parameterless scan has no folder to look in and
                // reports PathMissing with an error message.
                var scan = DentrixDbFolderHelper.ScanTransactionLogs();
                Assert.True(scan.PathMissing);
                Assert.StartsWith("The database folder was not found:", scan.ErrorMessage);
            }
        }

        [Fact]
        public void KitResourcesExtractAndReadEmbeddedText()
        {
            const string name = "RallaLin.Tests.sample.txt";
            using (var folder = new TempFolder())
            {
                string target = Path.Combine(folder.Path, "sample.txt");
                // ExtractResourceToFile returns the target path it wrote.
                Assert.Equal(target, KitResources.ExtractResourceToFile(typeof(RegistryHelpersTests), name, target));
                Assert.Equal("Embedded sample\nsecond line\n", File.ReadAllText(target));
            }

            string tempName = "RallaLinTests-" + Guid.NewGuid().ToString("N") + ".txt";
            // The temp variant writes under Path.GetTempPath with the given file name and returns
            // that path.
            string tempPath = KitResources.ExtractResourceToTempFile(typeof(RegistryHelpersTests), name, tempName);
            try
            {
                Assert.Equal(Path.Combine(Path.GetTempPath(), tempName), tempPath);
                File.WriteAllText(tempPath, "kept");
                // An existing file of that name is handed back untouched.
                Assert.Equal(tempPath, KitResources.ExtractResourceToTempFile(typeof(RegistryHelpersTests), name, tempName));
                Assert.Equal("kept", File.ReadAllText(tempPath));
            }
            finally
            {
                File.Delete(tempPath);
            }

            // A failed extraction leaves no file that a later call would hand back as extracted.
            // (Mono lacks the WPF assembly the error log names, so there the call throws.)
            string missingName = "RallaLinTests-" + Guid.NewGuid().ToString("N") + ".txt";
            // Record.Exception absorbs any throw, so only the absence of the file is checked.
            Record.Exception(() => KitResources.ExtractResourceToTempFile(typeof(RegistryHelpersTests), "missing.txt", missingName));
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), missingName)));

            Assert.Equal("Embedded sample\nsecond line\n", KitResources.GetEmbeddedResourceText(typeof(RegistryHelpersTests), name));
            Assert.Equal("Embedded sample\nsecond line\n", KitResources.GetResourceTextFileFromAlternateAssembly(typeof(RegistryHelpersTests), name));
            // Reading a resource that is not embedded throws InvalidOperationException rather than
            // returning empty text.
            Assert.Throws<InvalidOperationException>(() => KitResources.GetEmbeddedResourceText(typeof(RegistryHelpersTests), "missing.txt"));
        }
    }
}
