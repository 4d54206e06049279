/*
 * Changes a service's start mode through the service control manager by running
 * SC.EXE config <name> start= <mode>, so the change takes effect at once and reads back through
 * KitServices.GetServiceStartMode.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using RallaLin.Shared.Enums;

namespace RallaLin.Shared.Extensions
{
    public static class ServiceControllerExtensions
    {
        /// <summary>
        /// Throws ArgumentException for Undefined and InvalidOperationException when SC.EXE
        /// reports a failure.
        /// </summary>
        public static void SetStartMode(this ServiceController svc, ServiceStartModeEx mode)
        {
            string scMode;
            switch (mode)
            {
                case ServiceStartModeEx.Boot: scMode = "boot"; break;
                case ServiceStartModeEx.System: scMode = "system"; break;
                case ServiceStartModeEx.Automatic: scMode = "auto"; break;
                case ServiceStartModeEx.DelayedAutomatic: scMode = "delayed-auto"; break;
                case ServiceStartModeEx.Manual: scMode = "demand"; break;
                case ServiceStartModeEx.Disabled: scMode = "disabled"; break;
                default: throw new ArgumentException("Start mode " + mode + " cannot be set.", nameof(mode));
            }

            var info = new ProcessStartInfo
            {
                FileName = "SC.EXE",
                Arguments = "config \"" + svc.ServiceName + "\" start= " + scMode,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(output.Trim());
                }
            }
        }
    }
}
