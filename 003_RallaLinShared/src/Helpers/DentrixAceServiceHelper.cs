/*
 * Controls the service named by ServiceName through KitServices and ServiceController, polling for
 * state changes rather than waiting on events. Stop and the stopped checks treat a missing service
 * or an unreadable status as already stopped, while Start and WaitForRunning treat a missing
 * service as failure. Every wait polls once a second and checks one last time after its deadline.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using RallaLin.Shared.Enums;
using RallaLin.Shared.ToolKits;

namespace RallaLin.Shared.Helpers
{
	public static class DentrixAceServiceHelper
	{
		public const string ServiceName = "DentrixACEServer";

		/// <summary>
		/// Issues a stop only when needed, then waits up to two minutes; the return value comes
		/// from the wait, not from the stop request.
		/// </summary>
		public static bool Stop()
		{
			if (!KitServices.DoesServiceExist(ServiceName))
				return true;

			if (IsFullyStopped())
				return true;

			IssueStopIfNeeded();
			return WaitForStopped(TimeSpan.FromMinutes(2));
		}

		public static bool Start()
		{
			if (!KitServices.DoesServiceExist(ServiceName))
				return false;

			if (IsRunning())
				return true;

			// ServiceStarted and ServiceNotStopped both count as success; any other status falls
			// back to reading the live state.
			ServiceStatus status = KitServices.StartService(ServiceName, false, true);
			if (status == ServiceStatus.ServiceStarted || status == ServiceStatus.ServiceNotStopped)
				return true;

			return IsRunning();
		}

		public static bool WaitForRunning(TimeSpan timeout)
		{
			if (!KitServices.DoesServiceExist(ServiceName))
				return false;

			DateTime deadline = DateTime.UtcNow + timeout;

			while (DateTime.UtcNow < deadline)
			{
				if (IsRunning())
					return true;

				Thread.Sleep(1000);
			}

			return IsRunning();
		}

		public static bool WaitForStopped(TimeSpan timeout)
		{
			if (!KitServices.DoesServiceExist(ServiceName))
				return true;

			if (IsFullyStopped())
				return true;

			DateTime deadline = DateTime.UtcNow + timeout;

			while (DateTime.UtcNow < deadline)
			{
				if (IsFullyStopped())
					return true;

				Thread.Sleep(1000);
			}

			return IsFullyStopped();
		}

		/// <summary>
		/// Swallows every exception so failure paths can still return their original error when the
		/// restart also fails.
		/// </summary>
		public static void TryRestartAfterFailure()
		{
			try
			{
				Start();
			}
			catch
			{
			}
		}

		public static string GetStatusText()
		{
			if (!KitServices.DoesServiceExist(ServiceName))
				return "Not installed";

			try
			{
				using (ServiceController sc = new ServiceController(ServiceName))
					return sc.Status.ToString();
			}
			catch (Exception ex)
			{
				return "Error: " + ex.Message;
			}
		}

		private static void IssueStopIfNeeded()
		{
			if (IsFullyStopped())
				return;

			// Tries KitServices first. If that reports neither stopped nor not running, it calls
			// ServiceController.Stop directly unless the service is already stopped or
			// stop-pending. Errors are ignored because WaitForStopped decides the outcome.
			ServiceStatus status = KitServices.StopService(ServiceName, false, true);
			if (status == ServiceStatus.ServiceStopped || status == ServiceStatus.ServiceNotRunning)
				return;

			try
			{
				using (ServiceController sc = new ServiceController(ServiceName))
				{
					if (sc.Status == ServiceControllerStatus.Stopped)
						return;

					if (sc.Status != ServiceControllerStatus.StopPending)
						sc.Stop();
				}
			}
			catch
			{
			}
		}

		public static bool IsRunning()
		{
			if (!KitServices.DoesServiceExist(ServiceName))
				return false;

			try
			{
				// ContinuePending counts as running, so a resuming service ends WaitForRunning
				// early.
				using (ServiceController sc = new ServiceController(ServiceName))
					return sc.Status == ServiceControllerStatus.Running
							|| sc.Status == ServiceControllerStatus.ContinuePending;
			}
			catch
			{
				return false;
			}
		}

		public static bool IsFullyStopped()
		{
			if (!KitServices.DoesServiceExist(ServiceName))
				return true;

			try
			{
				using (ServiceController sc = new ServiceController(ServiceName))
					return sc.Status == ServiceControllerStatus.Stopped;
			}
			catch
			{
				return true;
			}
		}
	}
}
