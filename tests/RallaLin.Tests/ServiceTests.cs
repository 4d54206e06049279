/*
 * Drives KitServices and DentrixAceServiceHelper through a full service life cycle and checks each
 * return value and status text. ScOnPathFixture is built once for ServiceTests before its tests
 * and puts the test output folder at the front of PATH, so a service-control executable placed
 * there is found before any other. Each test deletes its service in finally, and the first also
 * deletes it up front, so an entry left by an earlier failed run does not break creation.
 */
using System;
using System.IO;
using RallaLin.Shared.Enums;
using RallaLin.Shared.Helpers;
using RallaLin.Shared.ToolKits;
using Xunit;

namespace RallaLin.Tests
{
    /// <summary>
    /// Puts the test folder, where the SC.EXE stand-in is built off Windows, at the front of PATH.
    /// </summary>
    public sealed class ScOnPathFixture
    {
        public ScOnPathFixture()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // PATH is changed for the whole process and not restored, so later tests in the same
            // run see it too.
            Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }
    }

    public class ServiceTests : IClassFixture<ScOnPathFixture>
    {
        /// <summary>
        /// Both KitServices tests use this name, so each depends on the other's cleanup.
        /// </summary>
        private const string Name = "RallaLinTestService";

        [Fact]
        public void KitServicesCreateControlAndDeleteAService()
        {
            // The result is ignored; this only clears an entry that may be left over.
            KitServices.DeleteService(Name);
            try
            {
                // demand maps to Manual, and the path with a space is stored quoted in ImagePath.
                KitServices.CreateService(Name, @"C:\Tools\test svc.exe", "Test Service", "Made by a test", "demand", "Tcpip/Dhcp");
                // Existence is checked by name without regard to case.
                Assert.True(KitServices.DoesServiceExist(Name.ToLowerInvariant()));
                Assert.Equal("\"C:\\Tools\\test svc.exe\"", TestRegistry.GetMachine(@"SYSTEM\CurrentControlSet\Services\" + Name, "ImagePath"));
                Assert.Equal("Made by a test", TestRegistry.GetMachine(@"SYSTEM\CurrentControlSet\Services\" + Name, "Description"));
                Assert.Equal(ServiceStartModeEx.Manual, KitServices.GetServiceStartMode(Name));
                Assert.Equal("Stopped", KitServices.GetCurrentState(Name));
                Assert.False(KitServices.IsServiceRunning(Name));

                // Results depend on state: stopping a stopped service gives ServiceNotRunning,
                // starting a running one ServiceNotStopped, and RestartService reports
                // ServiceStarted whether it was running or stopped.
                Assert.Equal(ServiceStatus.ServiceNotRunning, KitServices.StopService(Name));
                Assert.Equal(ServiceStatus.ServiceStarted, KitServices.StartService(Name));
                Assert.Equal(ServiceStatus.ServiceNotStopped, KitServices.StartService(Name));
                Assert.Equal("Running", KitServices.GetCurrentState(Name));
                Assert.True(KitServices.IsServiceRunning(Name));
                Assert.Equal(ServiceStatus.ServiceStarted, KitServices.RestartService(Name));
                Assert.Equal(ServiceStatus.ServiceStopped, KitServices.StopService(Name));
                Assert.Equal(ServiceStatus.ServiceStarted, KitServices.RestartService(Name));
                Assert.Equal(ServiceStatus.ServiceStopped, KitServices.StopService(Name));

                // Each mode set is read back unchanged, and the loop leaves the service Disabled.
                foreach (ServiceStartModeEx mode in new[] { ServiceStartModeEx.Boot, ServiceStartModeEx.System, ServiceStartModeEx.Automatic, ServiceStartModeEx.DelayedAutomatic, ServiceStartModeEx.Disabled })
                {
                    Assert.True(KitServices.SetServiceStartMode(Name, mode));
                    Assert.Equal(mode, KitServices.GetServiceStartMode(Name));
                }

                // A disabled service fails to start with ErrorStarting and an error text beginning
                // Error 1058.
                Assert.Equal(ServiceStatus.ErrorStarting, KitServices.StartService(Name, out string disabledError, false, false));
                Assert.StartsWith("Error 1058: ", disabledError);
            }
            finally
            {
                Assert.True(KitServices.DeleteService(Name));
            }

            // After deletion every query reports absence: state text, Undefined mode, a refused
            // mode change and ServiceNotFound with a message naming the service.
            Assert.False(KitServices.DoesServiceExist(Name));
            Assert.Equal("Service Does Not Exist", KitServices.GetCurrentState(Name));
            Assert.Equal(ServiceStartModeEx.Undefined, KitServices.GetServiceStartMode(Name));
            Assert.False(KitServices.SetServiceStartMode(Name, ServiceStartModeEx.Manual));
            Assert.Equal(ServiceStatus.ServiceNotFound, KitServices.StartService(Name, out string missing));
            Assert.Equal("Service '" + Name + "' was not found.", missing);
            Assert.Equal(ServiceStatus.ServiceNotFound, KitServices.StopService(Name, out _));
        }

        [Fact]
        public void CreatedServicesGetEachStartModeAndDriversAreNotServices()
        {
            try
            {
                // delayed-auto maps to DelayedAutomatic.
                KitServices.CreateService(Name, "/bin/true", Name, "x", "delayed-auto");
                Assert.Equal(ServiceStartModeEx.DelayedAutomatic, KitServices.GetServiceStartMode(Name));
                KitServices.DeleteService(Name);

                // With useQuotesOnPath false, ImagePath is stored exactly as given.
                KitServices.CreateService(Name, "/bin/true", Name, "x", "auto", useQuotesOnPath: false);
                Assert.Equal(ServiceStartModeEx.Automatic, KitServices.GetServiceStartMode(Name));
                Assert.Equal("/bin/true", TestRegistry.GetMachine(@"SYSTEM\CurrentControlSet\Services\" + Name, "ImagePath"));
                KitServices.DeleteService(Name);

                // A kernel-type entry is not reported by DoesServiceExist, yet GetServiceStartMode
                // still returns System for it.
                KitServices.CreateService(Name, "/bin/true", Name, "x", "system", serviceType: "kernel");
                Assert.False(KitServices.DoesServiceExist(Name));
                Assert.Equal(ServiceStartModeEx.System, KitServices.GetServiceStartMode(Name));
            }
            finally
            {
                // The registry key is removed directly, whatever kind of entry was created.
                TestRegistry.DeleteMachineTree(@"SYSTEM\CurrentControlSet\Services\" + Name);
            }
        }

        [Fact]
        public void DentrixAceServiceHelperStopsAndStartsTheServer()
        {
            const string ace = DentrixAceServiceHelper.ServiceName;
            // Without the ACE service, the status reads Not installed, Stop and IsFullyStopped
            // report true, Start, IsRunning and WaitForRunning report false, and
            // TryRestartAfterFailure returns without throwing.
            Assert.Equal("Not installed", DentrixAceServiceHelper.GetStatusText());
            Assert.True(DentrixAceServiceHelper.Stop());
            Assert.True(DentrixAceServiceHelper.IsFullyStopped());
            Assert.False(DentrixAceServiceHelper.Start());
            Assert.False(DentrixAceServiceHelper.IsRunning());
            Assert.False(DentrixAceServiceHelper.WaitForRunning(TimeSpan.FromSeconds(5)));
            DentrixAceServiceHelper.TryRestartAfterFailure();

            try
            {
                // Created as auto-start but not yet started, so the status reads Stopped and a
                // wait for running times out.
                KitServices.CreateService(ace, "/bin/true", "Dentrix ACE Server", "ACE", "auto");
                Assert.Equal("Stopped", DentrixAceServiceHelper.GetStatusText());
                Assert.False(DentrixAceServiceHelper.WaitForRunning(TimeSpan.FromSeconds(1)));

                Assert.True(DentrixAceServiceHelper.Start());
                Assert.True(DentrixAceServiceHelper.IsRunning());
                Assert.False(DentrixAceServiceHelper.IsFullyStopped());
                Assert.Equal("Running", DentrixAceServiceHelper.GetStatusText());
                // Starting a service that is already running still returns true.
                Assert.True(DentrixAceServiceHelper.Start());
                Assert.True(DentrixAceServiceHelper.WaitForRunning(TimeSpan.FromSeconds(1)));
                Assert.False(DentrixAceServiceHelper.WaitForStopped(TimeSpan.FromSeconds(1)));

                Assert.True(DentrixAceServiceHelper.Stop());
                Assert.True(DentrixAceServiceHelper.IsFullyStopped());
                Assert.True(DentrixAceServiceHelper.WaitForStopped(TimeSpan.FromSeconds(1)));

                // After a stop, TryRestartAfterFailure brings the service back to running.
                DentrixAceServiceHelper.TryRestartAfterFailure();
                Assert.True(DentrixAceServiceHelper.IsRunning());
            }
            finally
            {
                KitServices.DeleteService(ace);
            }
        }
    }
}
