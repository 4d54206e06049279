/*
 * Logs messages to a size-rotated text file and shows them as dialogs. InitializeLogger copies
 * caller overrides into the shared StaticVariables.LoggingVars, applies a one-shot debug flag from
 * the registry and prepares the folder. LogMessage, ShowMessage and ShowAutoCloseMessage all go
 * through ShowOrLogMessage. That method filters by level, records LastError, appends the line
 * through RecordInLog and WriteLogLine, and shows a dialog on the WPF dispatcher unless in service
 * mode. When any file step fails with access denied, logging moves once, for the rest of the
 * process, to a per-tool temp folder. _logLock serializes folder preparation, writing and opening
 * the log.
 */
using RallaLin.Shared.Enums;
using RallaLin.Shared.Objects;
using RallaLin.Shared.ToolKits;
using RallaLin.Shared.Variables;
using Microsoft.Win32;
using System;
using System.Windows;

namespace RallaLin.Shared.Helpers
{
    public static class LoggingHelper
    {
        /// <summary>
        /// Win32 ERROR_ACCESS_DENIED, compared by IsAccessDenied with the low 16 bits of an
        /// exception's HResult.
        /// </summary>
        private const int Win32AccessDenied = 5;
        /// <summary>
        /// Set to every message at or above the minimum level, whether or not the file write
        /// succeeds.
        /// </summary>
        public static string LastError = string.Empty;
        private static readonly object _logLock = new object();
        /// <summary>
        /// Set before PrepareLogFolder runs, so if folder preparation throws, later messages do not
        /// retry initialization.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// A C# lock is reentrant on the same thread. A MessageBox shown while writing pumps
        /// messages and can start another log call on that thread, and this flag drops such nested
        /// lines instead.
        /// </summary>
        private static bool _isRecording;
        /// <summary>
        /// Never reset, so TrySwitchToTempLogFolder can redirect the folder at most once per
        /// process.
        /// </summary>
        private static bool _usingTempFallback;

        /// <summary>
        /// A null or blank override leaves the current setting as it is, but showAllErrorMessages
        /// is always overwritten, so calling again with defaults turns it off.
        /// </summary>
        public static void InitializeLogger(LogLevel? minimumLogLevelToLog = null,
            string logFolderOverride = null,
            string logFileNameOverride = null,
            string logExtensionOverride = null,
            string logLineOverride = null,
            bool showAllErrorMessages = false)
        {
            if (minimumLogLevelToLog != null)
            {
                StaticVariables.LoggingVars.MinimumLogLevelToLog = minimumLogLevelToLog.Value;
            }

            if (!string.IsNullOrWhiteSpace(logFolderOverride))
            {
                StaticVariables.LoggingVars.LogFolder = logFolderOverride;
            }

            if (!string.IsNullOrWhiteSpace(logExtensionOverride))
            {
                StaticVariables.LoggingVars.LogFileExtension = logExtensionOverride;
            }

            if (!string.IsNullOrWhiteSpace(logLineOverride))
            {
                StaticVariables.LoggingVars.LogLineOverride = logLineOverride;
            }

            if (!string.IsNullOrWhiteSpace(logFileNameOverride))
            {
                StaticVariables.LoggingVars.LogFileNameOverride = logFileNameOverride;
            }

            StaticVariables.LoggingVars.ShowAllErrorMessages = showAllErrorMessages;
            // Runs after the overrides, so a set registry flag lowers the minimum level to Debug
            // even when the caller passed a higher level.
            GetDebugSettingsFromRegistry();
            _initialized = true;

            lock (_logLock)
            {
                // Locked because preparation may rotate files or change LogFolder, just as
                // concurrent writes do.
                PrepareLogFolder();
            }
        }

        /// <summary>
        /// A one-shot switch: if the 32-bit view value is exactly "1", this run logs at Debug level
        /// and the value is written back as 0, so the next start logs normally. Any other value,
        /// including a missing one, changes nothing.
        /// </summary>
        private static void GetDebugSettingsFromRegistry()
        {
            var debugVal = KitRegistry.GetRegistryValue(RegistryHive.LocalMachine,
                LoggingVariables.DebugKey,
                EnvironmentVariables.CurrentTitleCompressed,
                "Debug",
                RegistryView.Registry32);

            if (debugVal != "1")
            {
                return;
            }

            StaticVariables.LoggingVars.MinimumLogLevelToLog = LogLevel.Debug;

            KitRegistry.SetRegistryValue(RegistryHive.LocalMachine,
                LoggingVariables.DebugKey,
                EnvironmentVariables.CurrentTitleCompressed,
                "Debug",
                "0",
                RegistryValueKind.DWord,
                RegistryView.Registry32);
        }

        /// <summary>
        /// Each tool gets its own folder under the user's temp path, keyed by the compressed title.
        /// </summary>
        private static string GetTempLogFolder()
        {
            return System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                "PritaRex Support",
                EnvironmentVariables.CurrentTitleCompressed);
        }

        /// <summary>
        /// Walks the whole InnerException chain. For example, an IOException with HResult
        /// 0x80070005 masks to 5 and counts as access denied.
        /// </summary>
        private static bool IsAccessDenied(Exception ex)
        {
            for (var current = ex; current != null; current = current.InnerException)
            {
                if (current is UnauthorizedAccessException)
                {
                    return true;
                }

                if ((current.HResult & 0xFFFF) == Win32AccessDenied)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Refuses when a switch already happened or when the current folder already equals the
        /// temp folder, ignoring case. Otherwise it changes LogFolder for all later writes and
        /// hands back the old folder for the redirect warning.
        /// </summary>
        private static bool TrySwitchToTempLogFolder(out string originalFolder)
        {
            originalFolder = StaticVariables.LoggingVars.LogFolder;
            var tempFolder = GetTempLogFolder();

            if (_usingTempFallback || string.Equals(originalFolder, tempFolder, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            _usingTempFallback = true;
            StaticVariables.LoggingVars.LogFolder = tempFolder;
            return true;
        }

        /// <summary>
        /// Clean-up and rotation are retried once in the temp folder after access denied. Access
        /// denied that cannot be redirected, or that repeats on the retry, is swallowed, while any
        /// other exception reaches the caller of InitializeLogger.
        /// </summary>
        private static void PrepareLogFolder()
        {
            try
            {
                CleanupLegacyLogFiles();
                RotateLogIfNeeded(GetActiveLogPath());
            }
            catch (Exception ex)
            {
                // Other errors are rethrown; access denied with no further switch available ends
                // preparation silently.
                if (!IsAccessDenied(ex) || !TrySwitchToTempLogFolder(out _))
                {
                    if (IsAccessDenied(ex))
                    {
                        return;
                    }

                    throw;
                }

                try
                {
                    CleanupLegacyLogFiles();
                    RotateLogIfNeeded(GetActiveLogPath());
                }
                catch (Exception retryEx)
                {
                    if (!IsAccessDenied(retryEx))
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Creating the folder on every call does nothing when it exists and guarantees that the
        /// later file operations have a directory.
        /// </summary>
        private static string GetActiveLogPath()
        {
            System.IO.Directory.CreateDirectory(StaticVariables.LoggingVars.LogFolder);
            return System.IO.Path.Combine(StaticVariables.LoggingVars.LogFolder, StaticVariables.LoggingVars.LogFileName);
        }

        /// <summary>
        /// Creates an empty file if none exists. Access denied is rethrown so callers can fall back
        /// to temp. Other errors either show a dialog and return null, or are wrapped and thrown in
        /// service mode.
        /// </summary>
        private static string GetLogFileName()
        {
            var logFile = string.Empty;
            try
            {
                logFile = GetActiveLogPath();

                if (!System.IO.File.Exists(logFile))
                {
                    using (var stream = System.IO.File.CreateText(logFile))
                    {
                        stream.AutoFlush = true;
                    }
                }

                return logFile;
            }
            catch (Exception ex)
            {
                if (IsAccessDenied(ex))
                {
                    throw;
                }

                if (!StaticVariables.ServiceMode)
                {
                    MessageBox.Show("Error creating logfile\r\nPath: " + logFile + "\r\n" + ex.Message + "\r\n" + (ex.InnerException != null ? ex.InnerException.Message : ""), "Error");
                }
                else
                {
                    throw new Exception("Error creating LogFile", ex);
                }
            }

            return null;
        }

        /// <summary>
        /// Deletes files named after the compressed title with the pattern title_*.log. Every
        /// failure, access denied included, is swallowed, so clean-up alone never triggers the temp
        /// fallback.
        /// </summary>
        private static void CleanupLegacyLogFiles()
        {
            try
            {
                var logFolder = StaticVariables.LoggingVars.LogFolder;
                if (!System.IO.Directory.Exists(logFolder))
                {
                    return;
                }

                var oldPattern = EnvironmentVariables.CurrentTitleCompressed + "_*.log";
                foreach (var oldFile in System.IO.Directory.GetFiles(logFolder, oldPattern))
                {
                    System.IO.File.Delete(oldFile);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// For example, "tool.log" and 3 give "tool.log.3".
        /// </summary>
        private static string GetRotatedLogPath(string logPath, int rotationNumber)
        {
            return string.Format("{0}.{1}", logPath, rotationNumber);
        }

        /// <summary>
        /// Once the file reaches 10485760 bytes (10 MiB), backup .9 is dropped and the others shift
        /// up one number. The active file becomes .1 and a new empty one replaces it, which keeps
        /// at most nine backups. Missing numbers are skipped: with only .1 and .2 present, .2
        /// becomes .3, .1 becomes .2 and the log becomes .1.
        /// </summary>
        private static void RotateLogIfNeeded(string logPath)
        {
            if (!System.IO.File.Exists(logPath))
            {
                return;
            }

            var info = new System.IO.FileInfo(logPath);
            if (info.Length < 10485760L)
            {
                return;
            }

            var oldestLogPath = GetRotatedLogPath(logPath, 9);
            if (System.IO.File.Exists(oldestLogPath))
            {
                System.IO.File.Delete(oldestLogPath);
            }

            // Counting down matters because File.Move throws when the target exists; moving .1 to
            // .2 first would collide with the existing .2.
            for (var rotationNumber = 8; rotationNumber >= 1; rotationNumber--)
            {
                var currentRotationPath = GetRotatedLogPath(logPath, rotationNumber);
                if (!System.IO.File.Exists(currentRotationPath))
                {
                    continue;
                }

                var nextRotationPath = GetRotatedLogPath(logPath, rotationNumber + 1);
                System.IO.File.Move(currentRotationPath, nextRotationPath);
            }

            var firstRotationPath = GetRotatedLogPath(logPath, 1);
            System.IO.File.Move(logPath, firstRotationPath);

            // The using disposes the stream at once, so the new empty file is not left open for
            // the append that follows.
            using (System.IO.File.Create(logPath))
            {
            }
        }

        /// <summary>
        /// Returns whether the line reached a file; empty input and nested calls return false.
        /// </summary>
        private static bool RecordInLog(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return false;
            }

            lock (_logLock)
            {
                if (_isRecording)
                {
                    return false;
                }

                _isRecording = true;
                try
                {
                    return WriteLogLine(line);
                }
                finally
                {
                    _isRecording = false;
                }
            }
        }

        /// <summary>
        /// Obtaining the file and the rotate-and-append step each get one temp-folder retry after
        /// access denied. redirectedFrom is set only by the call that performed the switch, so the
        /// redirect warning is written once, as the first entry in the new folder. Any access
        /// denied that remains ends in the outer catch and returns false.
        /// </summary>
        private static bool WriteLogLine(string line)
        {
            var logFile = string.Empty;
            string redirectedFrom = null;

            try
            {
                try
                {
                    logFile = GetLogFileName();
                }
                catch (Exception ex)
                {
                    if (!IsAccessDenied(ex) || !TrySwitchToTempLogFolder(out redirectedFrom))
                    {
                        throw;
                    }

                    logFile = GetLogFileName();
                }

                // Null comes back from GetLogFileName after it has already shown its error dialog.
                if (string.IsNullOrEmpty(logFile))
                {
                    return false;
                }

                try
                {
                    RotateLogIfNeeded(logFile);
                    AppendLogLine(logFile, line, redirectedFrom);
                    return true;
                }
                catch (Exception firstWriteEx)
                {
                    if (!IsAccessDenied(firstWriteEx) || !TrySwitchToTempLogFolder(out redirectedFrom))
                    {
                        throw;
                    }

                    // _usingTempFallback is now true, so a further access denied here cannot
                    // switch again and falls through to the outer catch, which returns false.
                    logFile = GetLogFileName();
                    RotateLogIfNeeded(logFile);
                    AppendLogLine(logFile, line, redirectedFrom);
                    return true;
                }
            }
            catch (Exception ex)
            {
                if (IsAccessDenied(ex))
                {
                    return false;
                }

                if (!StaticVariables.ServiceMode)
                {
                    MessageBox.Show("Error writing to log\r\nPath: " + logFile + "\r\n" + ex.Message + "\r\n" + (ex.InnerException != null ? ex.InnerException.Message : ""), "Error");
                }
                else
                {
                    throw new Exception("Error writing to LogFile", ex);
                }
            }

            return false;
        }

        /// <summary>
        /// LoggingVars.LogLine is used as a string.Format pattern with the text as argument 0. The
        /// redirect warning, when present, goes into the same writer ahead of the message.
        /// </summary>
        private static void AppendLogLine(string logPath, string line, string redirectedFrom)
        {
            using (var writer = System.IO.File.AppendText(logPath))
            {
                if (!string.IsNullOrEmpty(redirectedFrom))
                {
                    var warningLine = "Warning\tOriginal log path was not writable (Access Denied). Logging redirected from '" +
                                      redirectedFrom + "' to '" + StaticVariables.LoggingVars.LogFolder + "'.";
                    writer.WriteLine(string.Format(StaticVariables.LoggingVars.LogLine, warningLine));
                }

                // Flattens every entry to one physical line. "\r\n" is replaced first so that a
                // Windows line break becomes one "|" rather than two; "a\r\nb" becomes "a|b".
                var singleLineMessage = line.Replace("\r\n", "|").Replace("\r", "|").Replace("\n", "|");
                writer.WriteLine(string.Format(StaticVariables.LoggingVars.LogLine, singleLineMessage));
            }
        }

        /// <summary>
        /// A dialog appears only when ShowAllErrorMessages is set and the level passes the minimum;
        /// otherwise the message is only logged, and the level filter inside ShowOrLogMessage still
        /// applies.
        /// </summary>
        public static void LogMessage(LogLevel level, string message, Exception exceptionDetail = null)
        {
            if (StaticVariables.LoggingVars.ShowAllErrorMessages && level >= StaticVariables.LoggingVars.MinimumLogLevelToLog)
            {
                ShowOrLogMessage(level, true, true, message, null, 0, null, null, exceptionDetail);
            }
            else
            {
                ShowOrLogMessage(level, false, true, message, null, 0, null, null, exceptionDetail);
            }
        }

        /// <summary>
        /// Differs from ShowMessage only by its 5000 ms default timeout.
        /// </summary>
        public static void ShowAutoCloseMessage(LogLevel level, string message, string caption = null, int timeOut = 5000,
            Exception exceptionDetail = null, string moduleNumber = null, string errorNumber = null, System.Windows.Window parentWindow = null)
        {
            ShowOrLogMessage(level, true, true, message, caption, timeOut, moduleNumber, errorNumber, exceptionDetail, parentWindow);
        }

        public static void ShowMessage(LogLevel level, string message, string caption = null, int timeOut = 0,
            Exception exceptionDetail = null, string moduleNumber = null, string errorNumber = null, System.Windows.Window parentWindow = null)
        {
            ShowOrLogMessage(level, true, true, message, caption, timeOut, moduleNumber, errorNumber, exceptionDetail, parentWindow);
        }

        /// <summary>
        /// Initializes with defaults on first use. The minimum level filters LastError and the
        /// file, but not the dialog, which appears for any level when showError is set outside
        /// service mode. The exception message and inner message are added to the text, while the
        /// stack trace goes only to the log and the informative box.
        /// </summary>
        private static void ShowOrLogMessage(LogLevel level, bool showError, bool logError, string message,
            string caption = null, int timeOut = 0, string moduleNumber = null, string errorNumber = null, Exception exceptionDetail = null, System.Windows.Window parentWindow = null)
        {
            if (!_initialized)
            {
                InitializeLogger();
            }

            if (level >= StaticVariables.LoggingVars.MinimumLogLevelToLog)
            {
                LastError = message;
            }

            var messageToShow = message;

            if (exceptionDetail != null)
            {
                messageToShow += "\r\nError: " + exceptionDetail.Message;

                if (exceptionDetail.InnerException != null)
                {
                    messageToShow += "\r\nExtended: " + exceptionDetail.InnerException.Message;
                }
            }

            if (logError && level >= StaticVariables.LoggingVars.MinimumLogLevelToLog)
            {
                // The entry has the form level, tab, text, and on the next line the stack trace;
                // for example "Error\tSave failed\r\nError: x\r\n   at ..." becomes one line after
                // AppendLogLine flattens it.
                RecordInLog(level + "\t" + messageToShow + (exceptionDetail != null ? "\r\n" + exceptionDetail.StackTrace : ""));
            }

            if (showError && !StaticVariables.ServiceMode)
            {
                // Invoke is synchronous: it moves the dialog to the UI thread, so worker threads
                // can call this, and the caller waits until the dialog is closed.
                // Application.Current must exist.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // A positive timeOut, as ShowAutoCloseMessage passes, selects the auto-closing
                    // box; otherwise the informative box shows the module and error numbers.
                    if (timeOut > 0)
                    {
                        AutoClosingMessageBox.Show(messageToShow, caption, timeOut, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.DialogResult.None);
                    }
                    else
                    {
                        InformativeMessageBoxHelper.Show(messageToShow, caption, System.Windows.Forms.MessageBoxButtons.OK, ConvertToFormsIcons(level), moduleNumber, errorNumber, exceptionDetail?.StackTrace, parentWindow);
                    }
                });
            }
        }

        /// <summary>
        /// Levels other than the four listed map to MessageBoxIcon.None.
        /// </summary>
        private static System.Windows.Forms.MessageBoxIcon ConvertToFormsIcons(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Error:
                {
                    return System.Windows.Forms.MessageBoxIcon.Hand;
                }
                case LogLevel.Info:
                {
                    return System.Windows.Forms.MessageBoxIcon.Asterisk;
                }

                case LogLevel.Warning:
                {
                    return System.Windows.Forms.MessageBoxIcon.Exclamation;
                }

                case LogLevel.Debug:
                {
                    return System.Windows.Forms.MessageBoxIcon.Question;
                }

                default:
                {
                    return System.Windows.Forms.MessageBoxIcon.None;
                }
            }
        }

        /// <summary>
        /// Opens the file inside the lock so a rotation or folder switch cannot happen at the same
        /// time. After access denied it switches to the temp folder once and opens the file there,
        /// which GetLogFileName creates if needed; other exceptions propagate.
        /// </summary>
        public static void OpenLogInNotepad()
        {
            lock (_logLock)
            {
                try
                {
                    KitProcesses.LaunchNotepad(GetLogFileName());
                }
                catch (Exception ex)
                {
                    if (!IsAccessDenied(ex) || !TrySwitchToTempLogFolder(out _))
                    {
                        throw;
                    }

                    KitProcesses.LaunchNotepad(GetLogFileName());
                }
            }
        }
    }
}
