/*
 * Shows a standard Windows Forms message box that closes itself after a timeout. The private
 * constructor starts a one-shot threading timer and then blocks in MessageBox.Show. If the timer
 * fires first, its callback runs on a pool thread, finds the dialog by its caption, sends it
 * WM_CLOSE and records the timer result. Show runs all this on the calling thread; ShowAsync runs
 * it on a thread-pool thread.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RallaLin.Shared.Objects
{
    public class AutoClosingMessageBox
    {
        private System.Threading.Timer? _timeoutTimer;
        private string? _caption;
        private DialogResult _result;
        private DialogResult _timerResult;
        private volatile bool _timedOut;

        private const int WM_CLOSE = 16;

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindow(string? lpClassName, string lpWindowName);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern nint SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        private AutoClosingMessageBox(string text, string? caption, int timeout, MessageBoxButtons buttons = MessageBoxButtons.OK, DialogResult timerResult = DialogResult.None)
        {
            // The box is shown with an empty caption for null, and FindWindow must look for that
            // one, since a null name would match any dialog.
            _caption = caption ?? string.Empty;
            // Fires once after timeout milliseconds; a period of Timeout.Infinite prevents
            // repeats.
            _timeoutTimer = new System.Threading.Timer(OnTimerElapsed, null, timeout, Timeout.Infinite);
            _timerResult = timerResult;

            // Disposing the timer when Show returns keeps it from firing after the user has
            // already answered.
            using (_timeoutTimer) {
                DialogResult shown = MessageBox.Show(text, caption ?? string.Empty, buttons);
                // Closing the box reports a result of its own, which must not replace the timer's.
                _result = _timedOut ? _timerResult : shown;
            }
        }

        public static DialogResult Show(string text, string? caption, int timeout, MessageBoxButtons buttons = MessageBoxButtons.OK, DialogResult timerResult = DialogResult.None)
        {
            return new AutoClosingMessageBox(text, caption, timeout, buttons, timerResult)._result;
        }
        /// <summary>
        /// The dialog runs on a pool thread, so the caller's thread is not blocked. The task
        /// completes with the button pressed or the timer result.
        /// </summary>
        public static Task<DialogResult> ShowAsync(string text, string? caption, int timeout, MessageBoxButtons buttons = MessageBoxButtons.OK, DialogResult timerResult = DialogResult.None)
        {
            return Task.Run(() =>
            {
                return new AutoClosingMessageBox(text, caption, timeout, buttons, timerResult)._result;
            });
        }

        private void OnTimerElapsed(object? state)
        {
            // Looks up the dialog by the class string and the caption passed to Show. If no window
            // is found, nothing is closed.
            IntPtr mbWnd = FindWindow("#32770", _caption);
            if (mbWnd != IntPtr.Zero) {
                _timedOut = true;
                SendMessage(mbWnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            }
            _timeoutTimer?.Dispose();
            _result = _timerResult;
        }
    }
}
