using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace RallaLin.Tests
{
    /// <summary>
    /// One thread runs the Windows Forms work of every test and pumps messages in between, as a
    /// tool's UI thread does; Mono's Windows Forms stalls when several threads take turns at it.
    /// </summary>
    internal static class UiThread
    {
        private static readonly Lazy<Control> Marshaller = new Lazy<Control>(Start);

        public static T Run<T>(Func<T> work)
        {
            T result = default(T);
            Run(() => { result = work(); });
            return result;
        }

        public static void Run(Action work)
        {
            Exception error = null;
            Marshaller.Value.Invoke((Action)(() =>
            {
                try { work(); }
                catch (Exception ex) { error = ex; }
            }));
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Shows a dialog on the UI thread and answers it from a timer that its modal loop runs,
        /// as a user would; an error in the answer closes the dialog and is thrown afterwards.
        /// </summary>
        public static T Answer<T>(Action<Form> answer, Func<T> show)
        {
            return Run(() =>
            {
                Exception error = null;
                Form before = Application.OpenForms.Cast<Form>().LastOrDefault();
                using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    timer.Tick += (sender, args) =>
                    {
                        Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault();
                        if (dialog == null || dialog == before || !dialog.Visible) return;
                        timer.Stop();
                        try { answer(dialog); }
                        catch (Exception ex) { error = ex; dialog.Close(); }
                    };
                    timer.Start();
                    T result = show();
                    if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
                    return result;
                }
            });
        }

        private static Control Start()
        {
            Control control = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                control = new Control();
                control.CreateControl();
                ready.Set();
                Application.Run();
            })
            { IsBackground = true, Name = "Test UI" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return control;
        }
    }
}
