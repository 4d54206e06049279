/*
 * Fetches files over HTTP in three ways. StartDownload drives a FileDownloader and blocks the
 * calling thread, polling once a second, while two static flags set by its event handlers record
 * the outcome. StartDownloadAsync uses WebClient, reports percentages through the static
 * ProgressUpdated event and returns a plain success flag. DownloadItemSimple downloads
 * synchronously into a new temp file through the default proxy.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using RallaLin.Shared.Objects;

namespace RallaLin.Shared.Helpers
{
	public static class DownloadHelper
	{
		/// <summary>
		/// Shared by every StartDownload call and written only by the Failed and CompletedLegacy
		/// handlers.
		/// </summary>
		private static bool _downloadFailed;
		private static bool _downloadCompleted;

		/// <summary>
		/// Downloads with <see cref="FileDownloader"/> and waits until it finishes.
		/// Returns <c>null</c> when the outcome is unknown or an error occurred.
		/// </summary>
		internal static bool? StartDownload(string folderToDownloadTo, string fileNameToDownloadTo, string url)
		{
			try
			{
				// Reset before each run so the previous download's outcome can't leak into this
				// one.
				_downloadCompleted = false;
				_downloadFailed = false;
				using (FileDownloader downloader = new FileDownloader(url, fileNameToDownloadTo, folderToDownloadTo, false))
				{
					downloader.Completed += CompletedLegacy;
					downloader.FileDownloadFailed += Failed;

					downloader.Start();
					while (downloader.IsBusy)
					{
						System.Threading.Thread.Sleep(1000);
					}

					// Failure wins when both flags are set; if neither was raised, the method
					// falls through to null.
					if (_downloadFailed)
					{
						return false;
					}

					if (_downloadCompleted)
					{
						return true;
					}
				}
			}
			catch (Exception ex)
			{
				LoggingHelper.LogMessage(Enums.LogLevel.Error, "Error Downloading: " + url + " | " + ex.Message);
			}

			return null;
		}

		private static void Failed(object sender, Exception ex)
		{
			_downloadFailed = true;
		}

		private static void CompletedLegacy(object sender, EventArgs e)
		{
			_downloadCompleted = true;
		}

		/// <summary>
		/// Subscribers get lines such as "Downloading a.zip 42%", then a completion or failure
		/// line, then an empty string after a success.
		/// </summary>
		public static event Action<string> ProgressUpdated;

		public static async Task<bool> StartDownloadAsync(string folder, string fileName, string URL)
		{

			try
			{
				// Create the destination folder if it doesn't exist
				if (!Directory.Exists(folder))
				{
					Directory.CreateDirectory(folder);
				}

				// Combine folder and file name to get the destination path
				string destinationPath = Path.Combine(folder, fileName);

				// Create a new WebClient instance
				using (WebClient webClient = new WebClient())
				{
					// Subscribe to the DownloadProgressChanged event to track progress
					webClient.DownloadProgressChanged += (sender, e) =>
					{
						ProgressUpdated?.Invoke(string.Format("Downloading {0} {1}%", fileName, e.ProgressPercentage));
					};

					// Start the download asynchronously
					await webClient.DownloadFileTaskAsync(new Uri(URL), destinationPath);

					// Download completed
					ProgressUpdated?.Invoke($"Download of {fileName} completed.");
					// The empty message follows success so listeners can clear their display.
					ProgressUpdated?.Invoke(string.Empty);  // Clear the progress message
				}
				return true;
			}
			catch(Exception ex)
			{
				// Download failed
				ProgressUpdated?.Invoke($"Download of {fileName} failed: {ex.Message}");
				LoggingHelper.LogMessage(Enums.LogLevel.Error, "Download of " + fileName + " failed: " + ex.Message);
				return false;
			}
		}

		public static string DownloadItemSimple(string url)
		{
			// GetTempFileName creates an empty file and returns its path; the download overwrites
			// it, and the caller owns deleting it.
			string file = Path.GetTempFileName();
			using (WebClient client = new WebClient())
			{
				var proxy = WebRequest.DefaultWebProxy;
				proxy.Credentials = CredentialCache.DefaultCredentials;
				client.Proxy = proxy;
				// Unlike in the other methods, errors here reach the caller, after the temp file
				// that the caller would never learn of is deleted.
				try
				{
					client.DownloadFile(url, file);
				}
				catch
				{
					File.Delete(file);
					throw;
				}
			}

			return file;
		}
	}
}
