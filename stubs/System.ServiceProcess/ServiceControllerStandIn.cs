/*
 * STAND-IN for System.ServiceProcess.ServiceController (the Windows service control manager),
 * which Mono does not implement: only the members the RallaLin projects call. A service is a key
 * under HKLM\SYSTEM\CurrentControlSet\Services whose Type value marks an own- or shared-process
 * service, as SC.EXE create writes it; drivers are not listed. Its state is the value
 * StandInState of that key (a missing value means Stopped), so every process sees the same state.
 * Nothing is executed: Start moves a stopped service straight to Running and Stop a running one
 * to Stopped. As on Windows, starting a disabled or running service, stopping a stopped one, or
 * reaching a missing one throws InvalidOperationException around a Win32Exception.
 */
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message) { }
    }

    public class ServiceController : IDisposable
    {
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
        private const string StateValue = "StandInState";
        private const int ServiceTypeMask = 0x30;
        private const int DisabledStart = 4;

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        public static ServiceController[] GetServices()
        {
            using (RegistryKey services = Registry.LocalMachine.OpenSubKey(ServicesKey))
            {
                if (services == null) return new ServiceController[0];
                return services.GetSubKeyNames()
                    .Where(name => { using (RegistryKey key = services.OpenSubKey(name)) return IsService(key); })
                    .Select(name => new ServiceController(name))
                    .ToArray();
            }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                using (RegistryKey key = OpenService(false))
                {
                    return (ServiceControllerStatus)Convert.ToInt32(key.GetValue(StateValue, (int)ServiceControllerStatus.Stopped));
                }
            }
        }

        public void Start()
        {
            using (RegistryKey key = OpenService(true))
            {
                if (Convert.ToInt32(key.GetValue("Start", 0)) == DisabledStart)
                    throw Failure("start", 1058, "The service cannot be started, either because it is disabled or because it has no enabled devices associated with it.");
                if (Status != ServiceControllerStatus.Stopped)
                    throw Failure("start", 1056, "An instance of the service is already running.");
                key.SetValue(StateValue, (int)ServiceControllerStatus.Running, RegistryValueKind.DWord);
            }
        }

        public void Stop()
        {
            using (RegistryKey key = OpenService(true))
            {
                if (Status == ServiceControllerStatus.Stopped)
                    throw Failure("stop", 1062, "The service has not been started.");
                key.SetValue(StateValue, (int)ServiceControllerStatus.Stopped, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Polls the state four times a second; throws TimeoutException when it has not been reached
        /// within the timeout.
        /// </summary>
        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= deadline)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }

        public void Close() { }

        public void Dispose() { }

        private static bool IsService(RegistryKey key) =>
            key != null && (Convert.ToInt32(key.GetValue("Type", 0)) & ServiceTypeMask) != 0;

        private RegistryKey OpenService(bool writable)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + ServiceName, writable);
            if (IsService(key)) return key;
            key?.Dispose();
            throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.",
                new Win32Exception(1060, "The specified service does not exist as an installed service."));
        }

        private InvalidOperationException Failure(string action, int code, string message) =>
            new InvalidOperationException("Cannot " + action + " " + ServiceName + " service on computer '.'.", new Win32Exception(code, message));
    }
}
