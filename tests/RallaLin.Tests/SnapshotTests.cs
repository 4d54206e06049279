/*
 * Drives DentrixHelper.Snapshot end to end against a Site, which combines a temp folder with
 * registry keys the test owns and writes install paths and a version into them as each fact needs.
 * The facts run the snapshot utility and then check how success is judged from DSF.ini, through
 * its status lines and section Date/Time values, and from the DSF log. They cover polling and the
 * fallback from a stale INI entry to the log. Date and Time lines are written in en-US form, and
 * expected times are cut to whole seconds with Truncate because the INI keeps no fractions of a
 * second.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using RallaLin.Shared.Enums;
using RallaLin.Shared.Helpers;
using RallaLin.Shared.Objects;
using Xunit;

namespace RallaLin.Tests
{
    public class SnapshotTests
    {
        /// <summary>
        /// The log success line expected for 16.2.0 and 15.0; for installed version 14.1
        /// CompletionLine is expected instead, as the stale-entry and log facts show.
        /// </summary>
        private const string ServerLine = "Server: Successfully created a snapshot file.";
        private const string CompletionLine = "Completed Snapshot Create/Restore process";
        /// <summary>
        /// A fixed culture makes the lines read like "Date=1/2/2020" and "Time=10:00:00 AM"
        /// wherever the test runs.
        /// </summary>
        private static readonly CultureInfo EnUs = CultureInfo.GetCultureInfo("en-US");

        [Fact]
        public async Task RunStartsTheUtilityAndReportsItsOutcome()
        {
            using (var site = new Site())
            {
                // With no registry values the executable cannot be located, so nothing starts and
                // the INI cannot be verified.
                var missing = await DentrixHelper.Snapshot.RunAsync();
                Assert.Equal("Snapshot.exe was not found.", missing.Detail);
                Assert.False(missing.ProcessStarted || missing.ProcessSucceeded);
                Assert.False((await DentrixHelper.Snapshot.RunAndVerifyAsync()).IniVerified);

                // Pointing ExePath at the test's own output folder makes the executable available;
                // before any paths are registered it runs but exits with code 1, which is reported
                // as a failure.
                site.Registry.Dentrix("General", "ExePath", AppDomain.CurrentDomain.BaseDirectory);
                Assert.True(DentrixHelper.Snapshot.IsSnapshotExeAvailable());
                var unregistered = DentrixHelper.Snapshot.Run();
                Assert.True(unregistered.ProcessStarted);
                Assert.Equal(1, unregistered.ExitCode);
                Assert.Equal("Snapshot.exe exited with code 1.", unregistered.Detail);
                Assert.False(unregistered.ProcessSucceeded);

                // Once CommonPath, DocPath and the version are set, the run succeeds with no
                // Detail and writes a SWEEP entry.
                site.RegisterPaths("16.2.0");
                var done = await DentrixHelper.Snapshot.RunAsync(DentrixSnapshotRequest.ForDatabaseSweep());
                Assert.True(done.ProcessSucceeded);
                Assert.Null(done.Detail);
                Assert.True(DentrixHelper.Snapshot.TryGetSnapshotLocalTime("SWEEP", out DateTime? sweep));
                // The INI time has whole seconds only, so it can read just before RunStartedLocal;
                // the two-second slack covers that.
                Assert.InRange(sweep.Value, done.RunStartedLocal.AddSeconds(-2), DateTime.Now);
            }
        }

        [Fact]
        public async Task RunAndVerifyFindsThisRunInDsfIni()
        {
            using (var site = new Site())
            {
                site.RegisterPaths("16.2.0");
                site.Registry.Dentrix("General", "ExePath", AppDomain.CurrentDomain.BaseDirectory);

                // INI success alone makes the run Verified; the log is not consulted, so
                // LogVerified stays false.
                var quick = await DentrixHelper.Snapshot.RunAndVerifyAsync(DentrixSnapshotRequest.ForQuickSnapshot());
                Assert.True(quick.IniVerified && quick.Verified);
                Assert.False(quick.LogVerified);

                var sqlDbc = await DentrixHelper.Snapshot.RunAndVerifyAsync(DentrixSnapshotRequest.ForSqlDbc());
                Assert.True(sqlDbc.IniVerified);
                // The log at GetDsfLogPath records the run's start marker.
                Assert.Contains("Snapshot started", File.ReadAllText(DentrixHelper.Snapshot.GetDsfLogPath()));
            }
        }

        [Fact]
        public async Task AStaleIniEntryLeavesTheDecisionToDsfLog()
        {
            using (var site = new Site())
            {
                site.Registry.Dentrix("General", "ExePath", AppDomain.CurrentDomain.BaseDirectory);
                // The run does not refresh OLD, so the 2020 entry stays stale; two polls 20 ms
                // apart keep the wait short.
                var stale = new DentrixSnapshotRequest { IniSectionName = "OLD", IniPollMaxAttempts = 2, IniPollIntervalMs = 20 };

                // Both versions are tried because the success line expected in the log depends on
                // the installed version.
                foreach (string version in new[] { "16.2.0", "14.1" })
                {
                    site.RegisterPaths(version);
                    site.WriteIni("[OLD]", "Date=1/2/2020", "Time=10:00:00 AM");
                    var details = new List<string>();
                    // The callback gets one message per poll attempt, two here, and the last
                    // message becomes result.Detail.
                    var result = await DentrixHelper.Snapshot.RunAndVerifyAsync(stale, details.Add);
                    Assert.True(result.ProcessSucceeded);
                    Assert.False(result.IniVerified);
                    Assert.Equal(new[] { "OLD entry in DSF.ini is not from this run yet.", "OLD entry in DSF.ini is not from this run yet." }, details);
                    Assert.Equal("OLD entry in DSF.ini is not from this run yet.", result.Detail);
                    // With the INI check failed, the log decides, and a successful log still makes
                    // the run Verified.
                    Assert.True(result.LogVerified && result.Verified);
                    Assert.Contains(version == "14.1" ? CompletionLine : ServerLine, File.ReadAllText(DentrixHelper.Snapshot.GetDsfLogPath()));
                }

                // Turning off the log fallback turns a stale INI entry into a failed verification.
                stale.ValidateLogOnIniFailure = false;
                Assert.False((await DentrixHelper.Snapshot.RunAndVerifyAsync(stale)).Verified);
            }
        }

        [Fact]
        public void IniChecksApplyTheStatusAndTimeRules()
        {
            using (var site = new Site())
            {
                DateTime start = DateTime.Now;
                var request = DentrixSnapshotRequest.ForQuickSnapshot();
                // No registered paths and a DSF.ini that has not been written yet both give the
                // same not-found detail.
                Assert.False(DentrixHelper.Snapshot.TryVerifyIniAfterSnapshot(start, request, out string detail));
                Assert.Equal("DSF.ini was not found.", detail);

                site.RegisterPaths("16.2.0");
                Assert.False(DentrixHelper.Snapshot.TryVerifyIniAfterSnapshot(start, request, out detail));
                Assert.Equal("DSF.ini was not found.", detail);

                // A fresh QSU entry without a Status section fails the status rule with an empty
                // current value; RequireStatusSuccess false skips that rule.
                site.WriteIni("[QSU]", Date(start), Time(start));
                Assert.False(DentrixHelper.Snapshot.TryVerifyIniAfterSnapshot(start, request, out detail));
                Assert.Equal("Snapshot status Create is not success (current: '').", detail);
                Assert.True(DentrixHelper.Snapshot.TryVerifyIniAfterSnapshot(start, new DentrixSnapshotRequest { RequireStatusSuccess = false }, out _));

                // Status values compare without regard to case, so "Success" passes for Create and
                // the check fails on Restore.
                site.WriteIni("[Status]", "Create=Success", "Restore=failed", "[QSU]", Date(start), Time(start));
                Assert.False(DentrixHelper.Snapshot.TryVerifyIniAfterSnapshot(start, request, out detail));
                Assert.Equal("Snapshot status Restore is not success (current: 'failed').", detail);

                DateTime old = start.AddMinutes(-5);
                // A QSU entry one minute before start still counts as this run; Other is five
                // minutes old, and Half has a Date but no Time.
                site.WriteIni("[Status]", "Create=success", "Restore=success", "[QSU]", Date(start.AddMinutes(-1)), Time(start.AddMinutes(-1)), "[Other]", Date(old), Time(old), "[Half]", "Date=1/1/2030");
                Assert.True(DentrixHelper.Snapshot.TryVerifyIniAfterSnapshot(start, request, out _));
                // A named section that does not exist gives the recent Date/Time message.
                Assert.False(DentrixHelper.Snapshot.TryVerifyIniAfterSnapshot(start, new DentrixSnapshotRequest { IniSectionName = "Missing" }, out detail));
                Assert.Equal("Missing section in DSF.ini does not contain a recent Date/Time yet.", detail);
                // ForSqlDbc judges by the latest entry across all sections, here QSU at start
                // minus one minute; with start moved ten minutes later, that entry is too old and
                // the check fails.
                Assert.True(DentrixHelper.Snapshot.TryVerifyIniAfterSnapshot(start, DentrixSnapshotRequest.ForSqlDbc(), out _));
                Assert.False(DentrixHelper.Snapshot.TryVerifyIniAfterSnapshot(start.AddMinutes(10), DentrixSnapshotRequest.ForSqlDbc(), out detail));
                Assert.Equal("Latest snapshot entry in DSF.ini is not from this run yet.", detail);

                // Half is skipped because it lacks a Time, so the latest entry is QSU and not
                // Half's 2030 date.
                Assert.True(DentrixHelper.Snapshot.TryGetLatestSnapshotLocalTime(out DateTime? latest));
                Assert.Equal(Truncate(start.AddMinutes(-1)), latest);
                // Section names are trimmed before lookup, while a Date-only section and a blank
                // name both give false.
                Assert.True(DentrixHelper.Snapshot.TryGetSnapshotLocalTime(" Other ", out DateTime? other));
                Assert.Equal(Truncate(old), other);
                Assert.False(DentrixHelper.Snapshot.TryGetSnapshotLocalTime("Half", out _));
                Assert.False(DentrixHelper.Snapshot.TryGetSnapshotLocalTime(" ", out _));

                // With only a Status section there is no Date/Time pair at all.
                site.WriteIni("[Status]", "Create=success");
                Assert.False(DentrixHelper.Snapshot.TryVerifyIniAfterSnapshot(start, DentrixSnapshotRequest.ForSqlDbc(), out detail));
                Assert.Equal("No Date/Time entries found in DSF.ini.", detail);
            }
        }

        [Fact]
        public async Task FreshnessFollowsTheNewestEntry()
        {
            DateTime now = DateTime.Now;
            // Zero hours accepts any age; with 24 hours a 30-hour-old snapshot fails and a
            // 23-hour-old one passes.
            Assert.True(DentrixHelper.Snapshot.IsSnapshotFreshEnough(now.AddHours(-30), 0));
            Assert.False(DentrixHelper.Snapshot.IsSnapshotFreshEnough(now.AddHours(-30), 24));
            Assert.True(DentrixHelper.Snapshot.IsSnapshotFreshEnough(now.AddHours(-23), 24));

            using (var site = new Site())
            {
                site.RegisterPaths("16.2.0");
                var quickPoll = new DentrixSnapshotRequest { IniPollMaxAttempts = 2, IniPollIntervalMs = 20 };
                // With no DSF.ini, zero hours still passes with a null time and 24 hours fails;
                // the wait with zero returns true.
                Assert.True(DentrixHelper.Snapshot.IsSnapshotFreshEnough(0, out DateTime? none));
                Assert.Null(none);
                Assert.False(DentrixHelper.Snapshot.IsSnapshotFreshEnough(24, out _));
                Assert.True(await DentrixHelper.Snapshot.WaitForFreshSnapshotInIniAsync(0));

                DateTime old = now.AddHours(-30);
                site.WriteIni("[QSU]", Date(old), Time(old));
                // The stale time is handed back even when the check fails, cut to whole seconds,
                // and two polls do not change the outcome.
                Assert.False(DentrixHelper.Snapshot.IsSnapshotFreshEnough(24, out DateTime? stale));
                Assert.Equal(Truncate(old), stale);
                Assert.False(await DentrixHelper.Snapshot.WaitForFreshSnapshotInIniAsync(24, quickPoll));

                // A current SQLDBC entry is now the newest, so the old QSU entry no longer
                // decides.
                site.WriteIni("[QSU]", Date(old), Time(old), "[SQLDBC]", Date(now), Time(now));
                Assert.True(DentrixHelper.Snapshot.IsSnapshotFreshEnough(24, out _));
                Assert.True(await DentrixHelper.Snapshot.WaitForFreshSnapshotInIniAsync(24, quickPoll));
            }
        }

        [Fact]
        public void LogChecksLookOnlyAtTheNewestRun()
        {
            using (var site = new Site())
            {
                // The success line follows a start marker, with older text from an earlier run
                // before it.
                string log = site.Folder.File("dsf.log", string.Join("\n", "old run", "Snapshot started", "copying", ServerLine));
                // Passing true expects ServerLine, and passing false expects CompletionLine.
                Assert.True(DentrixHelper.Snapshot.ValidateLogSuccess(true, log));
                Assert.False(DentrixHelper.Snapshot.ValidateLogSuccess(false, log));

                site.Folder.File("dsf.log", string.Join("\n", "Snapshot started", CompletionLine));
                Assert.False(DentrixHelper.Snapshot.ValidateLogSuccess(true, log));
                Assert.True(DentrixHelper.Snapshot.ValidateLogSuccess(false, log));
                // Without the flag, the expected line follows Installed Version: 14.1 accepts
                // CompletionLine and 15.0 does not.
                site.Registry.Dentrix("General", "Installed Version", "14.1");
                Assert.True(DentrixHelper.Snapshot.IsLogSnapshotSuccessful(log));
                site.Registry.Dentrix("General", "Installed Version", "15.0");
                Assert.False(DentrixHelper.Snapshot.IsLogSnapshotSuccessful(log));

                // Only the newest run counts, so a later "Snapshot started" with no completion
                // after it fails even though an earlier run completed.
                site.Folder.File("dsf.log", string.Join("\n", "Snapshot started", CompletionLine, "Snapshot started", "copying"));
                Assert.False(DentrixHelper.Snapshot.ValidateLogSuccess(false, log));
                // A completion line with no start marker, an empty log and a missing file all
                // fail.
                site.Folder.File("dsf.log", CompletionLine);
                Assert.False(DentrixHelper.Snapshot.ValidateLogSuccess(false, log));
                site.Folder.File("dsf.log", "");
                Assert.False(DentrixHelper.Snapshot.ValidateLogSuccess(false, log));
                Assert.False(DentrixHelper.Snapshot.ValidateLogSuccess(false, Path.Combine(site.Folder.Path, "missing.log")));
                // The parameterless form returns false here, where no install paths are
                // registered.
                Assert.False(DentrixHelper.Snapshot.IsLogSnapshotSuccessful());
            }
        }

        private static string Date(DateTime value) => "Date=" + value.ToString("d", EnUs);

        private static string Time(DateTime value) => "Time=" + value.ToString("T", EnUs);

        /// <summary>
        /// Drops sub-second ticks, so 10:00:00.750 becomes 10:00:00 and matches the whole seconds
        /// read back from DSF.ini.
        /// </summary>
        private static DateTime Truncate(DateTime value) => value.AddTicks(-(value.Ticks % TimeSpan.TicksPerSecond));

        /// <summary>
        /// A practice site in a temp folder under a registry key of the test's own, which the
        /// snapshot stand-in is pointed at too.
        /// </summary>
        private sealed class Site : IDisposable
        {
            /// <summary>
            /// Creating the TestRegistry redirects DentrixHelper.DtxKey under the test root as soon
            /// as the Site is built.
            /// </summary>
            public readonly TestRegistry Registry = new TestRegistry();
            public readonly TempFolder Folder = new TempFolder();

            public Site()
            {
                // The redirected key path stays in RALLALIN_DTX_KEY for as long as the Site lives.
                Environment.SetEnvironmentVariable("RALLALIN_DTX_KEY", DentrixHelper.DtxKey);
            }

            /// <summary>
            /// Each call overwrites the three General values, so a fact can switch versions between
            /// runs.
            /// </summary>
            public void RegisterPaths(string version)
            {
                Registry.Dentrix("General", "CommonPath", Path.Combine(Folder.Path, "Common"));
                Registry.Dentrix("General", "DocPath", Path.Combine(Folder.Path, "Docs"));
                Registry.Dentrix("General", "Installed Version", version);
            }

            /// <summary>
            /// Writes DSF.ini under Common\DentrixSQL with CRLF line ends and a final line break,
            /// replacing any earlier content.
            /// </summary>
            public void WriteIni(params string[] lines) =>
                Folder.File(Path.Combine("Common", "DentrixSQL", "DSF.ini"), string.Join("\r\n", lines) + "\r\n");

            public void Dispose()
            {
                // The variable is cleared first, then the folder is deleted and the registry keys
                // are restored.
                Environment.SetEnvironmentVariable("RALLALIN_DTX_KEY", null);
                Folder.Dispose();
                Registry.Dispose();
            }
        }
    }
}
