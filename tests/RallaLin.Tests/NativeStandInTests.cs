/*
 * Exercises IniFile, DentrixHelper.GetDtxDataVersion and AutoClosingMessageBox against real files
 * and a UI thread. Each test makes its own temporary folder and, where needed, registry values,
 * then asserts on what the helper returns. The IniFile test depends on call order: values are
 * written, read back, then overwritten, cleared and a whole section removed, so later asserts see
 * the effect of earlier writes.
 */
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using RallaLin.Shared.Helpers;
using RallaLin.Shared.Objects;
using Xunit;

namespace RallaLin.Tests
{
    public class NativeStandInTests
    {
        [Fact]
        public void IniFileWritesAndReadsEveryKind()
        {
            using (var folder = new TempFolder())
            {
                string path = Path.Combine(folder.Path, "settings.ini");
                var ini = new IniFile(path);
                // Before any write, GetSectionNames yields one empty name rather than an empty
                // array.
                Assert.Equal(new[] { string.Empty }, ini.GetSectionNames());

                Assert.True(ini.IniWriteValue("Main", "Name", "Alpha"));
                ini.IniWriteValue("Main", "On", (bool?)true);
                ini.IniWriteValue("Main", "Off", (bool?)false);
                // A null bool is still written as a key; the nullable reader gives null back for
                // it, not false.
                ini.IniWriteValue("Main", "Unset", (bool?)null);
                ini.IniWriteValue("Numbers", "Double", 1234.5);
                ini.IniWriteValue("Numbers", "Long", 9876543210L);
                ini.IniWriteValue("Numbers", "Int", -42);
                // A value with a thousands separator still parses as a double (1,234.5 reads as
                // 1234.5), while 12x makes the double and long readers return -1.
                ini.IniWriteValue("Numbers", "Thousands", "1,234.5");
                ini.IniWriteValue("Numbers", "Bad", "12x");
                ini.IniWriteValue("Notes", "Note", "  spaced note  ");
                Assert.True(File.Exists(path));

                // Section and key lookups ignore case, so MAIN/name finds Main/Name.
                Assert.Equal("Alpha", ini.IniReadValue("MAIN", "name"));
                Assert.Equal(string.Empty, ini.IniReadValue("Main", "Missing"));
                Assert.True(ini.IniReadBoolNullValue("Main", "On"));
                Assert.False(ini.IniReadBoolNullValue("Main", "Off"));
                Assert.Null(ini.IniReadBoolNullValue("Main", "Unset"));
                // Text that is not a boolean, such as Alpha, reads as null; the non-nullable
                // reader turns null into false.
                Assert.Null(ini.IniReadBoolNullValue("Main", "Name"));
                Assert.True(ini.IniReadBoolValue("Main", "On"));
                Assert.False(ini.IniReadBoolValue("Main", "Unset"));
                Assert.Equal(1234.5, ini.IniReadDoubleValue("Numbers", "Double"));
                Assert.Equal(1234.5, ini.IniReadDoubleValue("Numbers", "Thousands"));
                Assert.Equal(-1d, ini.IniReadDoubleValue("Numbers", "Bad"));
                Assert.Equal(9876543210L, ini.IniReadLongValue("Numbers", "Long"));
                Assert.Equal(-1L, ini.IniReadLongValue("Numbers", "Bad"));
                Assert.Equal(-42, ini.IniReadIntValue("Numbers", "Int"));
                // 9876543210 is beyond int range, so the int reader returns -1 instead of a
                // truncated number.
                Assert.Equal(-1, ini.IniReadIntValue("Numbers", "Long"));
                // IniReadValueNote trims the surrounding spaces and matches section and key
                // without case.
                Assert.Equal("spaced note", ini.IniReadValueNote("notes", "NOTE"));
                // Section names come back in the order they were first written.
                Assert.Equal(new[] { "Main", "Numbers", "Notes" }, ini.GetSectionNames());

                ini.IniWriteValue("Main", "Name", "Beta");
                // Writing a null string after Beta leaves the key reading as an empty string.
                ini.IniWriteValue("Main", "Name", (string)null);
                Assert.Equal(string.Empty, ini.IniReadValue("Main", "Name"));
                // The section-only overload removes all of Numbers; its keys then read as the -1
                // default while Main keeps its values.
                ini.IniWriteValue("Numbers");
                Assert.Equal(new[] { "Main", "Notes" }, ini.GetSectionNames());
                Assert.Equal(-1L, ini.IniReadLongValue("Numbers", "Long"));
                Assert.True(ini.IniReadBoolValue("Main", "On"));
            }
        }

        [Fact]
        public void SectionNamesGrowPastTheFirstBuffer()
        {
            using (var folder = new TempFolder())
            {
                var ini = new IniFile(Path.Combine(folder.Path, "many.ini"));
                // 120 sections give a long name list; the count and the last name show that none
                // are dropped at the end.
                for (int i = 0; i < 120; i++) ini.IniWriteValue("Section" + i, "Key", "Value");
                string[] names = ini.GetSectionNames();
                Assert.Equal(120, names.Length);
                Assert.Equal("Section119", names[119]);
            }
        }

        [Fact]
        public void DtxDataVersionComesFromDtxDataInf()
        {
            using (var registry = new TestRegistry())
            using (var folder = new TempFolder())
            {
                // The version is read from DtxData.inf in the folder named by General\Path; with
                // no such file the result is an empty string.
                registry.Dentrix("General", "Path", folder.Path);
                Assert.Equal(string.Empty, DentrixHelper.GetDtxDataVersion());

                folder.File("DtxData.inf", "[GENERAL]\r\nData_Version = 16.0.0.0\r\n");
                Assert.Equal("16.0.0.0", DentrixHelper.GetDtxDataVersion());

                // A key whose value is only spaces yields an empty string, so the value is
                // trimmed.
                folder.File("DtxData.inf", "[GENERAL]\r\nData_Version =  \r\n");
                Assert.Equal(string.Empty, DentrixHelper.GetDtxDataVersion());
            }
        }

        [Fact]
        public async Task AutoClosingMessageBoxReturnsTheTimersResult()
        {
            var watch = Stopwatch.StartNew();
            // The box closes itself after 800 ms and returns the configured Abort, not its OK
            // button's result; the 700 to 15000 ms range leaves slack for timers and slow runs.
            Assert.Equal(DialogResult.Abort, UiThread.Run(() => AutoClosingMessageBox.Show("Closing by itself", "RallaLin auto close", 800, MessageBoxButtons.OK, DialogResult.Abort)));
            Assert.InRange(watch.ElapsedMilliseconds, 700, 15000);

            watch.Restart();
            // ShowAsync returns before its 800 ms timer fires, so the task is still pending;
            // awaiting it yields Ignore.
            Task<DialogResult> pending = UiThread.Run(() => AutoClosingMessageBox.ShowAsync("Closing later", "RallaLin auto close async", 800, MessageBoxButtons.YesNo, DialogResult.Ignore));
            Assert.False(pending.IsCompleted);
            Assert.Equal(DialogResult.Ignore, await pending);
            Assert.InRange(watch.ElapsedMilliseconds, 700, 15000);
        }
    }
}
