/*
 * Raises TimeOutReached when no input has restarted a WPF DispatcherTimer within the configured
 * number of seconds. PreProcessInput is meant to be attached as an input handler, and each call
 * restarts the countdown.
 */
using System;
using System.Windows.Input;
using System.Windows.Threading;

namespace RallaLin.Shared.Objects
{
    public class InactivityTimer
    {
        private readonly DispatcherTimer _idleTimer;

        public EventHandler TimeOutReached;

        public void PreProcessInput(object sender, PreProcessInputEventArgs e)
        {
            if (_idleTimer == null)
                return;
            // Disabling and re-enabling restarts the interval from zero.
            _idleTimer.IsEnabled = false;
            _idleTimer.IsEnabled = true;
        }

        public InactivityTimer(int inactivitySpanSeconds)
        {
            // A zero or negative span creates no timer, so the start, stop and input members then
            // do nothing.
            if (inactivitySpanSeconds <= 0)
                return;

            // Created on the constructing thread's dispatcher and running at once. It keeps
            // ticking every interval, so TimeOutReached repeats until the timer is stopped or
            // reset.
            _idleTimer = new DispatcherTimer
            {
                Interval = new TimeSpan(0, 0, inactivitySpanSeconds),
                IsEnabled = true
            };
            _idleTimer.Tick += Idle_Tick;
        }

        public void StopTimer()
        {
            _idleTimer?.Stop();
        }
        public void StartTimer()
        {
            _idleTimer?.Start();
        }

        private void Idle_Tick(object? sender, EventArgs e)
        {
            TimeOutReached?.Invoke(sender, e);
        }
    }
}
