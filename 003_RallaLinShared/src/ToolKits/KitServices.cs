/*
 * Controls Windows services: it checks whether they exist, starts, stops and restarts them,
 * reports their state as text, reads and sets the start mode, and creates and deletes them. Most
 * methods call DoesServiceExist first and then work through a ServiceController. Start and stop
 * wait up to 30 seconds for the target state and report the outcome as a ServiceStatus value
 * instead of throwing. Creation and deletion run SC.EXE with arguments built by QuoteArgument, and
 * the start mode is read straight from the service's registry key. RestartService and
 * DeleteService are built on StopService and StartService.
 */
using System;
using System.Text;
using Microsoft.Win32;
using RallaLin.Shared.Helpers;
using ServiceStartModeEx = RallaLin.Shared.Enums.ServiceStartModeEx;
using ServiceStatus = RallaLin.Shared.Enums.ServiceStatus;
using ServiceProcess = System.ServiceProcess;
using ServiceControllerExtensions = RallaLin.Shared.Extensions.ServiceControllerExtensions;
using ComponentModel = System.ComponentModel;
using LogLevel = RallaLin.Shared.Enums.LogLevel;
using System.Linq;

namespace RallaLin.Shared.ToolKits
{
    public static class KitServices
	{
		/// <summary>
		/// Determines if a service Exists
		/// </summary>
		/// <param name="serviceName"></param>
		/// <returns></returns>
		public static bool DoesServiceExist(string serviceName)
        {
            // GetServices lists services but not device drivers, so a driver name returns false.
            // The name match ignores case.
            foreach (var service in ServiceProcess.ServiceController.GetServices())
            {
                if (String.Compare(service.ServiceName, serviceName, StringComparison.CurrentCultureIgnoreCase) == 0)
                    return true;
            }

            return false;
        }

		/// <summary>
		/// Convenience overload to start a service without requiring the error output parameter.
		/// </summary>
		public static ServiceStatus StartService(string serviceName, bool showError = true, bool logError = true)
		{
			// The error text is discarded; use the out overload to get the reason for a failure.
			string ignored;
			return StartService(serviceName, out ignored, showError, logError);
		}

		/// <summary>
		/// Starts a Service.
		/// When returning ServiceStatus.ErrorStarting, <paramref name="errorMessage"/> contains the reason.
		/// </summary>
		public static ServiceStatus StartService(string serviceName, out string errorMessage, bool showError = true, bool logError = true)
		{
			errorMessage = null;
			// A missing service is reported as ServiceNotFound, with a message, before any
			// controller is opened.
			if (!DoesServiceExist(serviceName))
			{
				errorMessage = "Service '" + serviceName + "' was not found.";
				return ServiceStatus.ServiceNotFound;
			}
			try
			{
				using (var sc = new ServiceProcess.ServiceController(serviceName))
				{
					// Only Running counts as already started. A service that is Paused,
					// StartPending or StopPending goes on to Start, and if the controller refuses,
					// the catch returns ErrorStarting.
					if (sc.Status == ServiceProcess.ServiceControllerStatus.Running)
						return ServiceStatus.ServiceNotStopped;
					sc.Start();
					// If the service is not Running after 30 seconds, WaitForStatus throws a
					// timeout exception, which is also reported as ErrorStarting.
					sc.WaitForStatus(ServiceProcess.ServiceControllerStatus.Running, new TimeSpan(0, 0, 0, 30));
					return ServiceStatus.ServiceStarted;
				}
			}
			catch (Exception ex)
			{
				errorMessage = GetServiceErrorMessage(ex);
				if (logError)
				{
					LoggingHelper.LogMessage(
						LogLevel.Error, "Error starting service" + $"\r\nService: {serviceName}", ex);
				}
				return ServiceStatus.ErrorStarting;
			}
		}

		/// <summary>
		/// Convenience overload to stop a service without requiring the error output parameter.
		/// </summary>
		public static ServiceStatus StopService(string serviceName, bool showError = true, bool logError = true)
		{
			string ignored;
			return StopService(serviceName, out ignored, showError, logError);
		}

		/// <summary>
		/// Stops a Service.
		/// When returning ServiceStatus.ErrorStopping, <paramref name="errorMessage"/> contains the reason.
		/// </summary>
		public static ServiceStatus StopService(string serviceName, out string errorMessage, bool showError = true, bool logError = true)
		{
			errorMessage = null;
			if (!DoesServiceExist(serviceName))
			{
				errorMessage = "Service '" + serviceName + "' was not found.";
				return ServiceStatus.ServiceNotFound;
			}
			try
			{
				using (var sc = new ServiceProcess.ServiceController(serviceName))
				{
					// Any state other than Running, including Paused or StartPending, is reported
					// as ServiceNotRunning and no stop is attempted.
					if (sc.Status != ServiceProcess.ServiceControllerStatus.Running)
						return ServiceStatus.ServiceNotRunning;
					sc.Stop();
					// As with starting, a service that has not reached Stopped within 30 seconds
					// ends in the catch as ErrorStopping.
					sc.WaitForStatus(ServiceProcess.ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 0, 30));
					return ServiceStatus.ServiceStopped;
				}
			}
			catch (Exception ex)
			{
				errorMessage = GetServiceErrorMessage(ex);
				if (logError)
				{
					LoggingHelper.LogMessage(LogLevel.Error, "Error stopping service" + $"\r\nService: {serviceName}", ex);
				}
				return ServiceStatus.ErrorStopping;
			}
		}

		/// <summary>
		/// Determines if a service Is Running
		/// </summary>
		/// <param name="serviceName"></param>
		/// <returns></returns>
		/// <remarks></remarks>
		public static bool IsServiceRunning(string serviceName)
        {
            if (!DoesServiceExist(serviceName))
            {
                return false;
            }

            ServiceProcess.ServiceController sc = null;
            try
            {
                using (sc = new ServiceProcess.ServiceController(serviceName))
		        {
                    try
                    {
			            // Paused, StartPending and ContinuePending count as running along with
			            // Running. Stopped, StopPending and PausePending fall through to false.
			            if (sc.Status == ServiceProcess.ServiceControllerStatus.Running || sc.Status == ServiceProcess.ServiceControllerStatus.ContinuePending || sc.Status == ServiceProcess.ServiceControllerStatus.StartPending || sc.Status == ServiceProcess.ServiceControllerStatus.Paused)
                        {
                            return true;
                        }
                    }
                    catch { }
                }
            }
			catch { return false; }
            finally
            {
               sc?.Dispose();
               sc = null;
            }

            // Reached when the status is not one of the running states or reading it threw.
            return false;
        }

		/// <summary>
		/// Restarts a Service
		/// </summary>
		/// <param name="serviceName"></param>
		public static ServiceStatus RestartService(string serviceName)
		{
			// Uses the default overloads, so failures are logged and the error text is dropped.
			var stopResult = StopService(serviceName);
			// An already stopped service (ServiceNotRunning) still counts as stopped. Any other
			// result, such as ServiceNotFound or ErrorStopping, is returned unchanged and no start
			// is attempted.
			if (stopResult == ServiceStatus.ServiceNotRunning || stopResult == ServiceStatus.ServiceStopped)
			{
				var startResult = StartService(serviceName);
				// ServiceNotStopped means the service was already Running when StartService
				// checked, so it is folded into ServiceStarted.
				if (startResult == ServiceStatus.ServiceNotStopped || startResult == ServiceStatus.ServiceStarted)
				{
					return ServiceStatus.ServiceStarted;
				}
				return startResult;
			}
			return stopResult;
		}
        
		/// <summary>
		/// Sets the Start mode of a Service
		/// </summary>
		/// <param name="serviceName"></param>
		/// <param name="startupType"></param>
		/// <returns></returns>
		public static bool SetServiceStartMode(string serviceName, ServiceStartModeEx startupType)
        {
            if (!DoesServiceExist(serviceName))
            {
                return false;
            }

            // The controller is handed to the overload below, which closes it in every case.
            var svc = new ServiceProcess.ServiceController(serviceName);
            return SetServiceStartMode(svc, startupType);
        }

		/// <summary>
		/// Sets the Start mode of a Service
		/// </summary>
		/// <param name="svc"></param>
		/// <param name="startupType"></param>
		/// <returns></returns>
		public static bool SetServiceStartMode(ServiceProcess.ServiceController svc, ServiceStartModeEx startupType)
        {
            try
            {
				// Any exception from SetStartMode becomes a logged error and a false result.
				ServiceControllerExtensions.SetStartMode(svc, startupType);

			    return true;
		    } 
			catch (Exception ex) 
			{
			    LoggingHelper.LogMessage(LogLevel.Error, "Error setting Start Mode" + $"\r\nService: {svc.ServiceName}", ex);

                return false;
		    } 
			finally 
			{ 
				// Runs on success and on failure, so the controller passed in is always closed
				// when this method returns.
				svc.Close();
			}
        }

		/// <summary>
		/// Creates a service
		/// </summary>
		/// <param name="serviceName"></param>
		/// <param name="imagePath"></param>
		/// <param name="displayName"></param>
		/// <param name="description"></param>
		/// <param name="startupType"></param>
		/// <param name="dependOnService"></param>
		/// <param name="serviceType"></param>
		/// <param name="errorControl"></param>
		/// <param name="useQuotesOnPath"></param>
		public static void CreateService(string serviceName, string imagePath, string displayName, string description, string startupType = "auto", string dependOnService = null, string serviceType = "own", string errorControl = "normal", bool useQuotesOnPath = true)
		{
			// SC.EXE runs without a window and with its output redirected. Reading that output to
			// the end below makes each command finish before the next one starts.
			var info = new System.Diagnostics.ProcessStartInfo
                    {
                FileName = "SC.EXE", 
                CreateNoWindow = true, 
                UseShellExecute = false, 
                RedirectStandardOutput = true
            };
			//Create Service Command
			info.Arguments = $"Create {QuoteArgument(serviceName)}  binPath= {QuoteArgument(imagePath)} DisplayName= {QuoteArgument(displayName)} Type= {QuoteArgument(serviceType)} error= {QuoteArgument(errorControl)} start= {QuoteArgument(startupType)} {(string.IsNullOrEmpty(dependOnService) ? null : "depend= " + QuoteArgument(dependOnService))}";
			// SC.EXE expects each option as "name= value" with a space after the equals sign, and
			// an empty dependOnService leaves the depend= option out. The output is only read, not
			// inspected, so the method reports no result for the create.
			using (var process = System.Diagnostics.Process.Start(info))
				process.StandardOutput.ReadToEnd();
            
			//Create Service Description
			info.Arguments = "description " + QuoteArgument(serviceName) + " " + QuoteArgument(description);
			// Setting the description needs the service to exist, so it runs after the create
			// command.
			using (var process = System.Diagnostics.Process.Start(info))
				process.StandardOutput.ReadToEnd();

			// QuoteArgument's quotes are removed when SC.EXE parses its command line, so the
			// stored path has none. This block writes ImagePath again with the path wrapped in
			// literal quotes, for example C:\Tools\app.exe becomes "C:\Tools\app.exe".
			if (useQuotesOnPath)
			{
				// Rewrites only when the service's registry key exists, that is, when the create
				// command produced it. The key path is the same one GetServiceStartMode reads.
				using var serviceKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\services\" + serviceName);
				if (serviceKey != null)
				{
					KitRegistry.SetRegistryValue(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\services\", serviceName, "ImagePath", $"\"{imagePath}\"", RegistryValueKind.ExpandString, RegistryView.Default);
				}
			}
		}

		/// <summary>
		/// Deletes a service
		/// </summary>
		/// <param name="serviceName"></param>
		/// <returns></returns>
		public static bool DeleteService(string serviceName)
        {
            try
            {
                var info = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "SC.EXE",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                // The stop result is ignored, and StopService catches its own errors, so deletion
                // is attempted even when the stop failed or the service is missing.
                StopService(serviceName);
                info.Arguments = $"Delete {QuoteArgument(serviceName)}";
                using (var process = System.Diagnostics.Process.Start(info))
                    process.StandardOutput.ReadToEnd();
                // True means SC.EXE ran, not that the service was removed. False comes only from
                // an exception that escapes, such as SC.EXE failing to start.
                return true;
            }
			catch (Exception ex) 
			{
				LoggingHelper.LogMessage(LogLevel.Error, "Error Deleting Service" + $"\r\nService: {serviceName}", ex);

				return false;
            }
		}

		/// <summary>
		/// Gets the current state of the service
		/// </summary>
		/// <param name="serviceName"></param>
		/// <returns></returns>
		public static string GetCurrentState(string serviceName)
        {
		    // Returns fixed English text rather than an enum, so callers comparing the result must
		    // use exactly these spellings.
		    if (!DoesServiceExist(serviceName))
		    {
			    return "Service Does Not Exist";
		    }

            ServiceProcess.ServiceController sc = null;
		    try
		    {
                using (sc = new ServiceProcess.ServiceController(serviceName))
				{
                    try
                    {
					    // Every ServiceControllerStatus value has a case, so the fallback text
					    // below is reached only when reading Status throws.
					    switch (sc.Status)
					    {
						    case ServiceProcess.ServiceControllerStatus.Stopped:
							    return "Stopped";
						    case ServiceProcess.ServiceControllerStatus.StartPending:
							    return "Start Pending";
						    case ServiceProcess.ServiceControllerStatus.StopPending:
							    return "Stop Pending";
						    case ServiceProcess.ServiceControllerStatus.Running:
							    return "Running";
						    case ServiceProcess.ServiceControllerStatus.ContinuePending:
							    return "Continue Pending";
						    case ServiceProcess.ServiceControllerStatus.PausePending:
							    return "Pause Pending";
						    case ServiceProcess.ServiceControllerStatus.Paused:
							    return "Paused";
					    }
                    }
                    catch { } 
				}
		    }
		    catch{}
            finally
            {
               sc?.Dispose();
               sc = null;
            }
            return "Error Reading Status";
        }

		/// <summary>
		/// Gets the Start Mode of a service
		/// </summary>
		/// <param name="serviceName"></param>
		/// <returns></returns>
		public static ServiceStartModeEx GetServiceStartMode(string serviceName)
		{
            try
            {
				// Reads the registry directly rather than through ServiceController. A missing key
				// makes regKey and value null, and the method returns Undefined.
				var key = @"SYSTEM\CurrentControlSet\services\" + serviceName;
                using var regKey = Registry.LocalMachine.OpenSubKey(key);
                var value = regKey?.GetValue("Start");
                int retval;
                if (value != null && int.TryParse(value.ToString(), out retval))
                {
                    // Start values 0 to 4 map to Boot, System, Automatic, Manual and Disabled; any
                    // other number, or text that does not parse, gives Undefined.
                    switch (retval)
                    {
                        case 0:
                            return ServiceStartModeEx.Boot;
                        case 1:
                            return ServiceStartModeEx.System;
                        case 2:
                            int delayed;
                            // For Start 2, a DelayedAutostart value of 1 turns Automatic into
                            // DelayedAutomatic; a missing or different value stays Automatic.
                            var delayedvalue = regKey.GetValue("DelayedAutostart");
                            if (delayedvalue != null && int.TryParse(delayedvalue.ToString(), out delayed) && delayed == 1)
                                return ServiceStartModeEx.DelayedAutomatic;
                            return ServiceStartModeEx.Automatic;
                        case 3:
                            return ServiceStartModeEx.Manual;
                        case 4:
                            return ServiceStartModeEx.Disabled;
                    }
                }
			} 
			catch (Exception ex)
			{
				LoggingHelper.LogMessage(LogLevel.Error, "Error getting Start Mode" + $"\r\nService: {serviceName}", ex);
			}

			return ServiceStartModeEx.Undefined;
		}

		/// <summary>
		/// Extracts the underlying Win32 error message from a <see cref="ComponentModel.Win32Exception"/> chain.
		/// </summary>
		private static string GetServiceErrorMessage(Exception exception)
		{
			if (exception == null)
				return null;

			// ServiceController usually wraps the Win32Exception as the InnerException of an
			// InvalidOperationException, so the inner exception is tried first and then the
			// exception itself.
			var win32 = (exception.InnerException as ComponentModel.Win32Exception)
					 ?? (exception as ComponentModel.Win32Exception);

			if (win32 != null)
				return string.Format("Error {0}: {1}", win32.NativeErrorCode, win32.Message);

			return exception.Message;
		}

		/// <summary>
		/// Wraps a value in quotes as a single command line argument, escaping quotes and backslashes.
		/// </summary>
		private static string QuoteArgument(string value)
		{
			// Follows the Windows command-line rules, where backslashes are literal unless they
			// come before a quote. They are counted and written out only once the next character
			// is known.
			var sb = new StringBuilder("\"");
			var backslashes = 0;
			foreach (var ch in value ?? string.Empty)
			{
				if (ch == '\\')
				{
					backslashes++;
					continue;
				}
				if (ch == '"')
					sb.Append('\\', backslashes * 2 + 1);
				else
					sb.Append('\\', backslashes);
				backslashes = 0;
				sb.Append(ch);
			}
			// Trailing backslashes are doubled because the closing quote follows, so C:\dir\
			// becomes "C:\dir\\". Null or empty input gives "".
			sb.Append('\\', backslashes * 2);
			sb.Append('"');
			return sb.ToString();
		}
	}
}
