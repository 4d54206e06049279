/*
 * Finds, reports and clears transaction log and temporary files in the database folder while the
 * database service is stopped. ScanTransactionLogs collects the top-level files whose names start
 * with L and end in .FCT or .FCS, and CheckTransactionLogProblem turns that scan into a pass/fail
 * summary against a file-count and a byte threshold. The Run methods wrap the file work in a
 * stop-then-start sequence on the service helper. WipeDatabaseFolderFiles deletes deletable
 * FCT/FCS files and moves every other non-preserved file into a timestamped archive folder, while
 * DeleteFctOrFcsFiles only deletes. Every failure after the service has been stopped tries a
 * restart before returning, and progress goes both to an optional callback and to LoggingHelper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using RallaLin.Shared.Enums;
using RallaLin.Shared.Objects;
using RallaLin.Shared.ToolKits;

namespace RallaLin.Shared.Helpers
{
	public static class DentrixDbFolderHelper
	{
		/// <summary>
		/// A scan must have more files than this, not an equal number, for IsFlushRecommended to
		/// return true: 7 files passes and 8 files fails.
		/// </summary>
		public const int CleanupThresholdFileCount = 7;
		/// <summary>
		/// Compared with the summed positive sizes of the candidate files; exceeding either this or
		/// the file count is enough to recommend a flush.
		/// </summary>
		public const long CleanupThresholdBytes = 2362232012L;
		/// <summary>
		/// Length of the pause, counted in one-second steps, between the first start and the second
		/// stop in RunCleanupWithServiceCycle.
		/// </summary>
		public const int ServiceCycleWaitSeconds = 60;
		/// <summary>
		/// Archive folders are created under this name directly inside the database folder. Every
		/// scan uses non-recursive Directory.GetFiles, so files moved here are never picked up by
		/// later scans or cleanups.
		/// </summary>
		public const string MovedFolderName = "_Moved";
		/// <summary>
		/// Passed to TimeStampHelper to name each run's archive subfolder; T is not a .NET format
		/// specifier, so it appears literally between the date part and the time part.
		/// </summary>
		public const string MovedFolderTimestampFormat = "yyyyMMddTHHmmss";
		/// <summary>
		/// Prefix of the log that lists deleted files, which is written into the archive folder;
		/// the rest of the name comes from TimeStampHelper.GetTimeStampFolder.
		/// </summary>
		public const string DeletedLogFileNamePrefix = "FlushServerTempFiles_Deleted";
		/// <summary>
		/// Exact names, compared case-insensitively, that are never flush candidates and that
		/// WipeDatabaseFolderFiles leaves in place.
		/// </summary>
		private static readonly string[] PreservedFileNames =
		{
						"ctdbdict.fsd",
						"FAIRCOM.FCS"
				};
		/// <summary>
		/// FCT/FCS names that are never deleted. A name here that is not also preserved, such as
		/// CTSTATUS.FCS, is moved to the archive by WipeDatabaseFolderFiles and left alone by
		/// DeleteFctOrFcsFiles.
		/// </summary>
		private static readonly string[] NonDeletableFctOrFcsFileNames =
		{
				"FAIRCOM.FCS",
				"CTSTATUS.FCS"
		};

		/// <summary>
		/// Holds a deleted file's path and the size read just before deletion, because the size
		/// cannot be read afterward; it is used only to build the deleted-files log.
		/// </summary>
		private sealed class DeletedFileEntry
		{
		public DeletedFileEntry(string filePath, long sizeBytes)
		{
			FilePath = filePath;
			SizeBytes = sizeBytes;
		}

				public string FilePath { get; }
				public long SizeBytes { get; }
		}

		/// <summary>
		/// Fallback used by every public entry point when dbPath is null or whitespace.
		/// </summary>
		public static string ResolveDbPath() => DentrixHelper.GetDbPath();

		/// <summary>
		/// Lists candidate files and sums their sizes. On a blank path, a missing folder or an
		/// enumeration error it returns the result with ErrorMessage set rather than throwing.
		/// </summary>
		public static TransactionLogScanResult ScanTransactionLogs(string dbPath = null)
		{
			if (string.IsNullOrWhiteSpace(dbPath))
				dbPath = ResolveDbPath();

			TransactionLogScanResult result = new TransactionLogScanResult { DbPath = dbPath };

			if (string.IsNullOrWhiteSpace(dbPath))
			{
				result.ErrorMessage = "The Dentrix database folder could not be determined from the registry or configuration.";
				return result;
			}

			if (!KitFileSystem.CheckIfPathExists(dbPath, false))
			{
				result.ErrorMessage = "The database folder was not found:\r\n" + dbPath;
				return result;
			}

			try
			{
				// Non-recursive, so the archive subfolder is never scanned.
				foreach (string filePath in Directory.GetFiles(dbPath))
				{
					string fileName = Path.GetFileName(filePath);
					if (!IsFlushCandidateFile(fileName))
						continue;

					result.FilePaths.Add(filePath);
					// Files whose size cannot be read (null), and empty files, still count toward
					// FilePaths but add nothing to TotalBytes.
					long? size = KitFileSystem.GetFileSize(filePath);
					if (size.HasValue && size.Value > 0)
						result.TotalBytes += size.Value;
				}

				// Runs only after the loop finishes; if enumeration throws, FileCount is not
				// updated even though FilePaths may already hold entries.
				result.FileCount = result.FilePaths.Count;
			}
			catch (Exception ex)
			{
				LoggingHelper.LogMessage(LogLevel.Error, "Error scanning transaction log files", ex);
				result.ErrorMessage = "Could not read files in the database folder:\r\n" + ex.Message;
			}

			return result;
		}

		/// <summary>
		/// A candidate is an L-prefixed FCT/FCS file that is not preserved. For example,
		/// L0000003.FCT qualifies, FAIRCOM.FCS does not, and LOG.DAT fails on its extension.
		/// </summary>
		public static bool IsFlushCandidateFile(string fileName)
			=> IsLTransactionLogFile(fileName) && !IsPreservedFile(fileName);

		public static bool IsLTransactionLogFile(string fileName)
		{
			// Rejects null, blank and very short names before the prefix and extension tests.
			if (string.IsNullOrWhiteSpace(fileName) || fileName.Length < 4)
				return false;

			if (!fileName.StartsWith("L", StringComparison.OrdinalIgnoreCase))
				return false;

			return fileName.EndsWith(".FCT", StringComparison.OrdinalIgnoreCase)
					|| fileName.EndsWith(".FCS", StringComparison.OrdinalIgnoreCase);
		}

		public static bool IsFlushRecommended(TransactionLogScanResult scan)
		{
			// A null scan, or one with PathMissing set, never recommends a flush.
			if (scan == null || scan.PathMissing)
				return false;

			return scan.FileCount > CleanupThresholdFileCount
					|| scan.TotalBytes > CleanupThresholdBytes;
		}

		/// <summary>
		/// Scans once and builds a one-line summary; the threshold wording is appended only when
		/// there is a problem. For example, 9 files gives "9 log file(s), &lt;size&gt; — exceeds 7
		/// files or &lt;threshold size&gt;."
		/// </summary>
		public static TransactionLogProblemCheckResult CheckTransactionLogProblem(string dbPath = null)
		{
			if (string.IsNullOrWhiteSpace(dbPath))
				dbPath = ResolveDbPath();

			TransactionLogScanResult scan = ScanTransactionLogs(dbPath);
			// CanEvaluate follows PathMissing alone, not ErrorMessage.
			bool canEvaluate = !scan.PathMissing;
			bool hasProblem = canEvaluate && IsFlushRecommended(scan);
			string sizeText = FormatByteCount(scan.TotalBytes);
			string summary;

			if (!canEvaluate)
			{
				// Uses a generic message when the scan left no ErrorMessage.
				summary = scan.ErrorMessage ?? "Could not evaluate DB folder transaction logs.";
			}
			else if (hasProblem)
			{
				summary = scan.FileCount + " log file(s), " + sizeText
						+ " — exceeds "
						+ CleanupThresholdFileCount + " files or " + FormatByteCount(CleanupThresholdBytes) + ".";
			}
			else
			{
				summary = scan.FileCount + " log file(s), " + sizeText;
			}

			return new TransactionLogProblemCheckResult
			{
				DbPath = dbPath,
				Scan = scan,
				CanEvaluate = canEvaluate,
				HasProblem = hasProblem,
				SummaryMessage = summary
			};
		}

		/// <summary>
		/// Exact, case-insensitive name match; a null name matches nothing and returns false.
		/// </summary>
		public static bool IsPreservedFile(string fileName)
		{
			foreach (string preservedName in PreservedFileNames)
			{
				if (string.Equals(fileName, preservedName, StringComparison.OrdinalIgnoreCase))
					return true;
			}

			return false;
		}

		/// <summary>
		/// Tests the extension only, with no prefix rule, so it covers every FCT/FCS file and not
		/// just transaction logs.
		/// </summary>
		public static bool IsFctOrFcsFile(string fileName)
			=> fileName.EndsWith(".FCT", StringComparison.OrdinalIgnoreCase)
					|| fileName.EndsWith(".FCS", StringComparison.OrdinalIgnoreCase);

		/// <summary>
		/// True for any FCT/FCS file except the names in NonDeletableFctOrFcsFileNames; for
		/// example, LOG1.FCT and TEMP.FCS are deletable and CTSTATUS.FCS is not.
		/// </summary>
		public static bool IsDeletableFctOrFcsFile(string fileName)
		{
			if (!IsFctOrFcsFile(fileName))
				return false;

			foreach (string blockedName in NonDeletableFctOrFcsFileNames)
			{
				if (string.Equals(fileName, blockedName, StringComparison.OrdinalIgnoreCase))
					return false;
			}

			return true;
		}

		public static string GetArchiveTimestamp()
			=> TimeStampHelper.GetTimeStamp(MovedFolderTimestampFormat);

		/// <summary>
		/// Only builds the path (database folder, then _Moved, then the timestamp);
		/// TryCreateArchiveFolder is what creates it.
		/// </summary>
		public static string BuildArchiveFolderPath(string dbPath, string archiveTimestamp)
			=> Path.Combine(dbPath, MovedFolderName, archiveTimestamp);

		public static string FormatByteCount(long bytes)
			=> KitConversion.ConvertToFriendlySizeExtended(bytes);

		/// <summary>
		/// Reads a fresh timestamp on every call, so the text can differ from the folder a later
		/// cleanup actually creates.
		/// </summary>
		public static string GetArchiveFolderDisplayName()
			=> MovedFolderName + @"\" + GetArchiveTimestamp();

		/// <summary>
		/// Fixed sample in the archive timestamp format for display text; it refers to no real
		/// folder.
		/// </summary>
		public static string GetArchiveFolderDisplayExample()
			=> MovedFolderName + @"\20261008T114035";

		/// <summary>
		/// Runs a single stop, wipe, start and wait sequence. Stop returns true when the service is
		/// not installed, so files are still processed; Start then returns false, and the result
		/// reports a restart failure while keeping the file counts.
		/// </summary>
		public static DentrixDbFolderCleanupResult RunCleanup(string dbPath, Action<DentrixDbFolderProgressUpdate> progress = null)
		{
			if (string.IsNullOrWhiteSpace(dbPath))
				dbPath = ResolveDbPath();

			LogProgress(progress, "Stopping Dentrix ACE service...");
			if (!DentrixAceServiceHelper.Stop())
			{
				return Failure("Could not stop " + DentrixAceServiceHelper.ServiceName
						+ " (status: " + DentrixAceServiceHelper.GetStatusText()
						+ "). Run this tool as administrator and confirm everyone is out of Dentrix.");
			}

			// Runs only after Stop reports that the service is stopped, so the service is not
			// holding the database files open.
			DentrixDbFolderCleanupResult wipeResult = WipeDatabaseFolderFiles(dbPath, progress);
			if (!wipeResult.Success)
			{
				// Best-effort restart so the server is not left down
				DentrixAceServiceHelper.TryRestartAfterFailure();
				return wipeResult;
			}

			LogProgress(progress, "Starting Dentrix ACE service...");
			if (!DentrixAceServiceHelper.Start())
			{
				// Reuses the wipe result so MovedCount, DeletedCount and the paths still describe
				// what was done on disk, even though Success turns false.
				wipeResult.Success = false;
				wipeResult.ErrorMessage = "Files were processed but " + DentrixAceServiceHelper.ServiceName
						+ " could not be restarted (status: " + DentrixAceServiceHelper.GetStatusText() + ").";
				return wipeResult;
			}

			// Start can return before the service reaches Running, so this polls for up to two
			// minutes.
			if (!DentrixAceServiceHelper.WaitForRunning(TimeSpan.FromMinutes(2)))
			{
				wipeResult.Success = false;
				wipeResult.ErrorMessage = DentrixAceServiceHelper.ServiceName + " did not reach Running within two minutes.";
				return wipeResult;
			}

			wipeResult.Success = true;
			return wipeResult;
		}

		/// <summary>
		/// Uses the same service sequence as RunCleanup, but runs the optional callback while the
		/// service is down and then only deletes deletable FCT/FCS files. Nothing is archived and
		/// no deleted-files log is written.
		/// </summary>
		public static DentrixDbFolderCleanupResult RunDeleteOnlyCleanup(
				string dbPath,
				Action<DentrixDbFolderProgressUpdate> progress,
				Action stoppedServiceAction)
		{
			if (string.IsNullOrWhiteSpace(dbPath))
				dbPath = ResolveDbPath();

			LogProgress(progress, "Stopping Dentrix ACE service...");
			if (!DentrixAceServiceHelper.Stop())
			{
				return Failure("Could not stop " + DentrixAceServiceHelper.ServiceName
						+ " (status: " + DentrixAceServiceHelper.GetStatusText()
						+ "). Run this tool as administrator and confirm everyone is out of Dentrix.");
			}

			if (stoppedServiceAction != null)
			{
				try
				{
					// Runs on the calling thread while the service is stopped; any exception
					// aborts before files are touched and triggers a restart.
					stoppedServiceAction();
				}
				catch (Exception ex)
				{
					DentrixAceServiceHelper.TryRestartAfterFailure();
					return Failure("Could not complete the stopped-service repair step: " + ex.Message);
				}
			}

			DentrixDbFolderCleanupResult deleteResult = DeleteFctOrFcsFiles(dbPath, progress);
			if (!deleteResult.Success)
			{
				DentrixAceServiceHelper.TryRestartAfterFailure();
				return deleteResult;
			}

			LogProgress(progress, "Starting Dentrix ACE service...");
			if (!DentrixAceServiceHelper.Start())
			{
				deleteResult.Success = false;
				deleteResult.ErrorMessage = "Files were processed but "
						+ DentrixAceServiceHelper.ServiceName
						+ " could not be restarted (status: " + DentrixAceServiceHelper.GetStatusText() + ").";
				return deleteResult;
			}

			if (!DentrixAceServiceHelper.WaitForRunning(TimeSpan.FromMinutes(2)))
			{
				deleteResult.Success = false;
				deleteResult.ErrorMessage = DentrixAceServiceHelper.ServiceName + " did not reach Running within two minutes.";
				return deleteResult;
			}

			deleteResult.Success = true;
			return deleteResult;
		}

		public static DentrixDbFolderCleanupResult RunCleanupWithServiceCycle(
				string dbPath,
				Action<DentrixDbFolderProgressUpdate> progress = null)
			=> RunCleanupWithServiceCycle(dbPath, progress, null);

		/// <summary>
		/// Stops the service, starts it and waits for Running, pauses for ServiceCycleWaitSeconds,
		/// then stops it again before the callback and the wipe. It blocks the calling thread for
		/// the 60-second pause plus up to two minutes per service wait, so it belongs off the UI
		/// thread.
		/// </summary>
		public static DentrixDbFolderCleanupResult RunCleanupWithServiceCycle(
				string dbPath,
				Action<DentrixDbFolderProgressUpdate> progress,
				Action stoppedServiceAction)
		{
			if (string.IsNullOrWhiteSpace(dbPath))
				dbPath = ResolveDbPath();

			LogProgress(progress, "Stopping Dentrix ACE service (step 1)...");
			if (!DentrixAceServiceHelper.Stop())
			{
				return Failure("Could not stop " + DentrixAceServiceHelper.ServiceName
						+ " (status: " + DentrixAceServiceHelper.GetStatusText()
						+ "). Run this tool as administrator and confirm everyone is out of Dentrix.");
			}

			LogProgress(progress, "Starting Dentrix ACE service...");
			// A failure here returns without TryRestartAfterFailure and leaves the service in
			// whatever state Start left it.
			if (!DentrixAceServiceHelper.Start())
			{
				return Failure("Could not start " + DentrixAceServiceHelper.ServiceName
						+ " (status: " + DentrixAceServiceHelper.GetStatusText() + ").");
			}

			if (!DentrixAceServiceHelper.WaitForRunning(TimeSpan.FromMinutes(2)))
			{
				return Failure(DentrixAceServiceHelper.ServiceName
						+ " did not reach Running within two minutes after the initial start.");
			}

			// Sends one Waiting update per second, counting down 60, 59, … 1, so the pause lasts
			// about 60 seconds plus the time spent in the callback.
			for (int secondsRemaining = ServiceCycleWaitSeconds; secondsRemaining > 0; secondsRemaining--)
			{
				LogProgress(progress,
						DentrixDbFolderProgressUpdate.Waiting(secondsRemaining, ServiceCycleWaitSeconds));
				Thread.Sleep(TimeSpan.FromSeconds(1));
			}

			LogProgress(progress, DentrixDbFolderProgressUpdate.MessageOnly("Stopping Dentrix ACE service (step 2)..."));
			// Unlike the first stop, a failure here tries a restart, because the service was
			// running moments before.
			if (!DentrixAceServiceHelper.Stop())
			{
				DentrixAceServiceHelper.TryRestartAfterFailure();
				return Failure("Could not stop " + DentrixAceServiceHelper.ServiceName
						+ " before file cleanup (status: " + DentrixAceServiceHelper.GetStatusText() + ").");
			}

			if (stoppedServiceAction != null)
			{
				try
				{
					stoppedServiceAction();
				}
				catch (Exception ex)
				{
					DentrixAceServiceHelper.TryRestartAfterFailure();
					return Failure("Could not complete the stopped-service repair step: " + ex.Message);
				}
			}

			DentrixDbFolderCleanupResult wipeResult = WipeDatabaseFolderFiles(dbPath, progress);
			if (!wipeResult.Success)
			{
				DentrixAceServiceHelper.TryRestartAfterFailure();
				return wipeResult;
			}

			LogProgress(progress, "Starting Dentrix ACE service...");
			if (!DentrixAceServiceHelper.Start())
			{
				wipeResult.Success = false;
				wipeResult.ErrorMessage = "Files were processed but "
						+ DentrixAceServiceHelper.ServiceName
						+ " could not be restarted (status: " + DentrixAceServiceHelper.GetStatusText() + ").";
				return wipeResult;
			}

			if (!DentrixAceServiceHelper.WaitForRunning(TimeSpan.FromMinutes(2)))
			{
				wipeResult.Success = false;
				wipeResult.ErrorMessage = DentrixAceServiceHelper.ServiceName
						+ " did not reach Running within two minutes.";
				return wipeResult;
			}

			wipeResult.Success = true;
			return wipeResult;
		}

		/// <summary>
		/// useServiceCycle defaults to true, so callers get the stop, start, wait and stop sequence
		/// unless they opt out; neither path passes a stopped-service callback.
		/// </summary>
		public static DentrixDbFolderCleanupResult FixTransactionLogProblem(
				string dbPath = null,
				bool useServiceCycle = true,
				Action<DentrixDbFolderProgressUpdate> progress = null)
		{
			if (!useServiceCycle)
				return RunCleanup(dbPath, progress);

			// The two-argument call binds to the overload that passes a null callback.
			return RunCleanupWithServiceCycle(dbPath, progress);
		}

		/// <summary>
		/// Deletes every deletable FCT/FCS file in the top level of the folder, and sets Success
		/// only if the whole loop finishes. A failing delete ends the loop; earlier deletions stay
		/// done and remain listed in DeletedFilePaths.
		/// </summary>
		public static DentrixDbFolderCleanupResult DeleteFctOrFcsFiles(
				string dbPath,
				Action<DentrixDbFolderProgressUpdate> progress = null)
		{
			DentrixDbFolderCleanupResult result = new DentrixDbFolderCleanupResult();

			if (string.IsNullOrWhiteSpace(dbPath) || !KitFileSystem.CheckIfPathExists(dbPath, false))
			{
				result.ErrorMessage = "The database folder is missing or could not be accessed.";
				return result;
			}

			LogProgress(progress, "Deleting temporary FCS/FCT files...");

			try
			{
				foreach (string filePath in Directory.GetFiles(dbPath))
				{
					string fileName = Path.GetFileName(filePath);
					if (!IsDeletableFctOrFcsFile(fileName))
						continue;

					File.Delete(filePath);
					result.DeletedFilePaths.Add(filePath);
					result.DeletedCount++;
				}

				result.Success = true;
			}
			catch (Exception ex)
			{
				LoggingHelper.LogMessage(LogLevel.Error, "Error deleting temporary FCS/FCT files", ex);
				result.ErrorMessage = "An error occurred while deleting temporary FCS/FCT files:\r\n" + ex.Message;
			}

			return result;
		}

		/// <summary>
		/// Sorts each top-level file into one of three outcomes: preserved files stay, deletable
		/// FCT/FCS files are deleted and logged, and everything else is moved into a new
		/// timestamped archive folder. For example, FAIRCOM.FCS stays, L0000001.FCT is deleted, and
		/// CTSTATUS.FCS or any data file is moved.
		/// </summary>
		public static DentrixDbFolderCleanupResult WipeDatabaseFolderFiles(
			string dbPath,
			Action<DentrixDbFolderProgressUpdate> progress = null)
		{
			DentrixDbFolderCleanupResult result = new DentrixDbFolderCleanupResult();

			if (string.IsNullOrWhiteSpace(dbPath) || !KitFileSystem.CheckIfPathExists(dbPath, false))
			{
				result.ErrorMessage = "The database folder is missing or could not be accessed.";
				return result;
			}

			LogProgress(progress, "Cleaning database folder files...");

			// One timestamp per run names the folder shared by all moved files and the log. Two
			// runs in the same second share a folder, because TryCreateArchiveFolder accepts one
			// that already exists.
			string archiveTimestamp = GetArchiveTimestamp();
			string archiveFolderPath = BuildArchiveFolderPath(dbPath, archiveTimestamp);

			if (!TryCreateArchiveFolder(archiveFolderPath, out string archiveFolderError))
			{
				result.ErrorMessage = archiveFolderError;
				return result;
			}

			// The log name comes from a separate timestamp call, so its time part can differ from
			// the folder name.
			string logTimestamp = TimeStampHelper.GetTimeStampFolder();
			string deletedLogPath = Path.Combine(archiveFolderPath, DeletedLogFileNamePrefix + "_" + logTimestamp + ".log");
			// The paths are recorded before any file work, so callers can show them even when the
			// loop fails.
			result.ArchiveFolderPath = archiveFolderPath;
			result.DeletedFilesLogPath = deletedLogPath;

			List<DeletedFileEntry> deletedFiles = new List<DeletedFileEntry>();

			try
			{
				foreach (string filePath in Directory.GetFiles(dbPath))
				{
					string fileName = Path.GetFileName(filePath);

					if (IsPreservedFile(fileName))
						continue;

					if (IsDeletableFctOrFcsFile(fileName))
					{
						// The size is read before deletion; a size that cannot be read is stored
						// as 0 and logged as unknown size.
						long? size = KitFileSystem.GetFileSize(filePath);
						deletedFiles.Add(new DeletedFileEntry(filePath, size ?? 0L));
						result.DeletedFilePaths.Add(filePath);
						KitFileSystem.DeleteFile(filePath);
						result.DeletedCount++;
						continue;
					}

					string destinationPath = Path.Combine(archiveFolderPath, fileName);
					// The first failed move ends the run with its error. Files already deleted or
					// moved stay that way, and the deleted-files log is not written.
					if (!TryMoveFile(filePath, destinationPath, out string moveError))
					{
						result.ErrorMessage =
							"Could not move file to " + MovedFolderName + @"\" + archiveTimestamp + "."
							+ "\r\n\r\n" + moveError;
						return result;
					}

					result.MovedCount++;
				}

				// Written only after every file is handled; a failure inside it is logged as a
				// warning and does not change Success.
				WriteDeletedFilesLog(deletedLogPath, dbPath, archiveFolderPath, deletedFiles);

				result.Success = true;
			}
			catch (Exception ex)
			{
				LoggingHelper.LogMessage(LogLevel.Error, "Error during flush server temp files cleanup", ex);
				result.ErrorMessage = "An error occurred while cleaning database files:\r\n" + ex.Message;
			}

			return result;
		}

		/// <summary>
		/// Builds a result that carries only the message, with no counts or paths.
		/// </summary>
		private static DentrixDbFolderCleanupResult Failure(string message)
			=> new DentrixDbFolderCleanupResult { ErrorMessage = message };

		/// <summary>
		/// Invokes the callback synchronously on the calling thread when both the callback and the
		/// update are non-null, then copies any non-blank message to the Info log. Updates with a
		/// blank Message reach the callback but are not logged.
		/// </summary>
		private static void LogProgress(Action<DentrixDbFolderProgressUpdate> progress, DentrixDbFolderProgressUpdate update)
		{
			if (update != null && progress != null)
				progress(update);

			if (!string.IsNullOrWhiteSpace(update?.Message))
				LoggingHelper.LogMessage(LogLevel.Info, update.Message, null);
		}

		private static void LogProgress(Action<DentrixDbFolderProgressUpdate> progress, string message)
			=> LogProgress(progress, DentrixDbFolderProgressUpdate.MessageOnly(message));

		/// <summary>
		/// Checks the source, then calls File.Move and turns each exception type into a user-facing
		/// message that names both paths, logging the exception as well. File.Move throws
		/// IOException when the destination already exists, so a name collision lands in the I/O
		/// branch.
		/// </summary>
		private static bool TryMoveFile(string sourcePath, string destinationPath, out string errorMessage)
		{
			errorMessage = null;

			if (string.IsNullOrWhiteSpace(sourcePath))
			{
				errorMessage = "The source file path was empty.";
				return false;
			}

			if (!KitFileSystem.CheckIfPathExists(sourcePath, true))
			{
				errorMessage = "The source file could not be found:\r\n" + sourcePath;
				return false;
			}

			try
			{
				File.Move(sourcePath, destinationPath);
				return true;
			}
			catch (UnauthorizedAccessException ex)
			{
				LoggingHelper.LogMessage(
					LogLevel.Error,
					"Access denied while moving file\r\nSource: " + sourcePath + "\r\nDestination: " + destinationPath,
					ex);

				errorMessage =
					"Access was denied. The file may be read-only, in use, or you may need to run this utility as administrator."
					+ "\r\n\r\nSource: " + sourcePath
					+ "\r\nDestination: " + destinationPath
					+ "\r\n\r\nDetails: " + ex.Message;
				return false;
			}
			catch (IOException ex)
			{
				LoggingHelper.LogMessage(
					LogLevel.Error,
					"I/O error while moving file\r\nSource: " + sourcePath + "\r\nDestination: " + destinationPath,
					ex);

				errorMessage =
					"The file could not be moved. It may be open in another program (including Dentrix or ACE), or the destination folder may be unavailable."
					+ "\r\n\r\nSource: " + sourcePath
					+ "\r\nDestination: " + destinationPath
					+ "\r\n\r\nDetails: " + ex.Message;
				return false;
			}
			catch (Exception ex)
			{
				LoggingHelper.LogMessage(
					LogLevel.Error,
					"Error moving file\r\nSource: " + sourcePath + "\r\nDestination: " + destinationPath,
					ex);

				errorMessage =
					"An unexpected error occurred while moving the file."
					+ "\r\n\r\nSource: " + sourcePath
					+ "\r\nDestination: " + destinationPath
					+ "\r\n\r\nDetails: " + ex.Message;
				return false;
			}
		}

		/// <summary>
		/// Treats an existing folder as success; otherwise Directory.CreateDirectory creates _Moved
		/// and the timestamp folder in one call.
		/// </summary>
		private static bool TryCreateArchiveFolder(string folderPath, out string errorMessage)
		{
			if (KitFileSystem.CheckIfPathExists(folderPath, false))
			{
				errorMessage = null;
				return true;
			}

			try
			{
				Directory.CreateDirectory(folderPath);
				errorMessage = null;
				return true;
			}
			catch (UnauthorizedAccessException ex)
			{
				LoggingHelper.LogMessage(LogLevel.Error, "Access denied while creating folder\r\nPath: " + folderPath, ex);

				errorMessage =
					"Could not create the " + MovedFolderName + " folder. Access was denied—you may need to run as administrator."
					+ "\r\n\r\nFolder: " + folderPath
					+ "\r\n\r\nDetails: " + ex.Message;
				return false;
			}
			catch (IOException ex)
			{
				LoggingHelper.LogMessage(LogLevel.Error, "I/O error while creating folder\r\nPath: " + folderPath, ex);

				errorMessage =
					"Could not create the " + MovedFolderName + " folder. The path may be invalid or unavailable."
					+ "\r\n\r\nFolder: " + folderPath
					+ "\r\n\r\nDetails: " + ex.Message;
				return false;
			}
			catch (Exception ex)
			{
				LoggingHelper.LogMessage(LogLevel.Error, "Error creating folder\r\nPath: " + folderPath, ex);

				errorMessage =
					"Could not create the " + MovedFolderName + " folder."
					+ "\r\n\r\nFolder: " + folderPath
					+ "\r\n\r\nDetails: " + ex.Message;
				return false;
			}
		}

		/// <summary>
		/// Writes a plain-text list of deleted files into the archive folder. Any exception is
		/// logged as a warning and swallowed, so a failure here never fails the cleanup.
		/// </summary>
		private static void WriteDeletedFilesLog(
			string logPath,
			string dbPath,
			string archiveFolderPath,
			List<DeletedFileEntry> deletedFiles)
		{
			try
			{
				List<string> lines = new List<string>
				{
					"Flush Server Temp Files — Deleted FCS/FCT files",
					"Completed: " + string.Format("{0:yyyy-MM-dd HH:mm:ss}", DateTime.Now),
					"Database folder: " + dbPath,
					"Other files moved to: " + archiveFolderPath,
					"Deleted file count: " + string.Format("{0}", deletedFiles.Count),
					string.Empty,
					"Deleted files:"
				};

				foreach (DeletedFileEntry entry in deletedFiles)
				{
					string fileName = Path.GetFileName(entry.FilePath);
					// A zero size, whether from an empty file or from one whose size could not be
					// read, prints as unknown size.
					string sizeText = entry.SizeBytes > 0 ? FormatByteCount(entry.SizeBytes) : "unknown size";
					lines.Add(fileName + "  (" + sizeText + ")  —  " + entry.FilePath);
				}

				// An empty list still produces a log, which then ends with (none).
				if (deletedFiles.Count == 0)
					lines.Add("(none)");

				// Overwrites any existing log with the same name.
				File.WriteAllLines(logPath, lines);
				LoggingHelper.LogMessage(LogLevel.Info, "Deleted files log written to " + logPath, null);
			}
			catch (Exception ex)
			{
				LoggingHelper.LogMessage(LogLevel.Warning, "Could not write deleted files log to " + logPath, ex);
			}
		}
	}
}
