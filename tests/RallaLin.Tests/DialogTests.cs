/*
 * Tests that drive modal WinForms dialogs and the InactivityTimer. UiThread.Answer runs the second
 * delegate, hands the dialog form it opens to the first delegate, and returns the second
 * delegate's result. The first delegate answers the dialog by filling in controls and clicking its
 * accept or cancel button. Each test works inside a TempFolder, which the using block disposes at
 * the end.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;
using RallaLin.Shared.Helpers;
using RallaLin.Shared.Objects;
using Xunit;

namespace RallaLin.Tests
{
    public class DialogTests
    {
        [Fact]
        public void FileDialogsReturnTheChosenPathOrNull()
        {
            using (var folder = new TempFolder())
            {
                string notes = folder.File("notes.txt", "x");
                // Choose types notes.txt into the file name box and accepts. The result must be
                // the full path that folder.File returned, and a cancelled dialog gives null.
                Assert.Equal(notes, UiThread.Answer(d => Choose(d, "notes.txt"), () => DialogHelper.ShowFileBrowse(folder.Path, "txt", "Text files|*.txt")));
                Assert.Null(UiThread.Answer(Cancel, () => DialogHelper.ShowFileBrowse(folder.Path, "txt", "Text files|*.txt")));
                // The save dialog returns the combined path even though new.txt does not exist
                // yet.
                Assert.Equal(Path.Combine(folder.Path, "new.txt"), UiThread.Answer(d => Choose(d, "new.txt"), () => DialogHelper.ShowFileSave(folder.Path, "txt", "Text files|*.txt")));
                Assert.Null(UiThread.Answer(Cancel, () => DialogHelper.ShowFileSave(folder.Path, "txt", "Text files|*.txt")));
            }
        }

        /// <summary>
        /// Set up as DialogHelper.ShowFolderBrowse does; that method itself cannot load on Mono,
        /// because its error branch names LoggingHelper.ShowMessage, whose signature holds a WPF
        /// Window.
        /// </summary>
        [Fact]
        public void FolderBrowserStartsAtTheFolderAndReturnsTheChoice()
        {
            using (var folder = new TempFolder())
            {
                Directory.CreateDirectory(Path.Combine(folder.Path, "Data"));
                // This is the project's own FolderBrowserDialog, not the WinForms one. The first
                // run shows the description as the title.
                var browser = new RallaLin.Shared.Objects.FolderBrowser.FolderBrowserDialog { SelectedPath = folder.Path, UseDescriptionForTitle = true, Description = "Pick the data folder" };
                string title = null, shownPath = null;
                // The delegate records the title and the path box, then selects the Data entry in
                // the list and accepts. SelectedPath must become folder\Data.
                Assert.Equal(DialogResult.OK, UiThread.Answer(dialog =>
                {
                    title = dialog.Text;
                    shownPath = dialog.Controls.OfType<TextBox>().Single().Text;
                    dialog.Controls.OfType<ListBox>().Single().SelectedItem = "Data";
                    ((Button)dialog.AcceptButton).PerformClick();
                }, browser.ShowDialog));
                Assert.Equal("Pick the data folder", title);
                Assert.Equal(folder.Path, shownPath);
                Assert.Equal(Path.Combine(folder.Path, "Data"), browser.SelectedPath);

                // With UseDescriptionForTitle off, the title falls back to "Browse For Folder" and
                // the description shows in a visible label. Cancelling keeps Data from the first
                // run.
                browser.UseDescriptionForTitle = false;
                bool descriptionShown = false;
                Assert.Equal(DialogResult.Cancel, UiThread.Answer(dialog =>
                {
                    title = dialog.Text;
                    descriptionShown = dialog.Controls.OfType<Label>().Single().Visible;
                    Cancel(dialog);
                }, browser.ShowDialog));
                Assert.Equal("Browse For Folder", title);
                Assert.True(descriptionShown);
                Assert.Equal(Path.Combine(folder.Path, "Data"), browser.SelectedPath);
            }
        }

        [Fact]
        public void InactivityTimerFiresEachSpanUntilStopped()
        {
            // Both threads use ticks, but the test thread reads it only after Join.
            var ticks = new List<long>();
            var watch = Stopwatch.StartNew();
            // A zero span makes no timer: it never ticks, and stopping or starting it does nothing.
            var none = new InactivityTimer(0);
            none.TimeOutReached += (s, e) => ticks.Add(-1);
            none.StopTimer();
            none.StartTimer();
            var thread = new Thread(() =>
            {
                // The timer is made on the thread that then runs the dispatcher. The asserts
                // expect a span of 1 to tick about once a second.
                var timer = new InactivityTimer(1);
                timer.TimeOutReached += (s, e) =>
                {
                    ticks.Add(watch.ElapsedMilliseconds);
                    // After the second tick the timer is stopped, and a DispatcherTimer restarts
                    // it two seconds later. The third gap is therefore about 2 s of pause plus 1 s
                    // of span. For example, ticks at 1000, 2000 and 5000 ms pass all three ranges.
                    if (ticks.Count == 2)
                    {
                        timer.StopTimer();
                        var resume = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(2) };
                        resume.Tick += (a, b) => { resume.Stop(); timer.StartTimer(); };
                        resume.Start();
                    }
                    else if (ticks.Count == 3)
                    {
                        // Shutting the dispatcher down ends Dispatcher.Run, so the thread exits
                        // and Join can return.
                        Dispatcher.CurrentDispatcher.InvokeShutdown();
                    }
                };
                Dispatcher.Run();
            });
            thread.Start();

            // The 20-second limit makes a timer that never fires often enough fail the test
            // instead of blocking it.
            Assert.True(thread.Join(20000));
            Assert.Equal(3, ticks.Count);
            Assert.InRange(ticks[0], 900, 3000);
            Assert.InRange(ticks[1] - ticks[0], 900, 3000);
            Assert.InRange(ticks[2] - ticks[1], 2900, 6000);
        }

        /// <summary>
        /// Mono's file dialogs are forms; the file name box is the one editable combo box.
        /// </summary>
        private static void Choose(Form dialog, string fileName)
        {
            // The exact-type check skips ComboBox subclasses, and Single throws unless exactly one
            // editable box remains.
            dialog.Controls.OfType<ComboBox>().Single(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = fileName;
            ((Button)dialog.AcceptButton).PerformClick();
        }

        /// <summary>
        /// Clicking the form's CancelButton closes the dialog with DialogResult.Cancel.
        /// </summary>
        private static void Cancel(Form dialog) => ((Button)dialog.CancelButton).PerformClick();
    }
}
