/*
 * Wraps the Windows Forms open and save file dialogs and the project's folder browser, so each
 * call is one line that returns a path, or null when the user cancels or the dialog throws. The
 * file dialogs report errors in a message box, while the folder browser logs them through
 * LoggingHelper.ShowMessage at error level. None of the methods rethrow, so callers only need a
 * null check.
 */
using RallaLin.Shared.Enums;
using RallaLin.Shared.Objects.FolderBrowser;
using System;

namespace RallaLin.Shared.Helpers
{
	public static class DialogHelper
	{
		/// <summary>
		/// mustExist drives both the file and the folder existence checks, so passing false also
		/// lets the user type a name for a file that doesn't exist yet.
		/// </summary>
		public static string ShowFileBrowse(string startingPath, string defaultExtension, string fileFilter, bool mustExist = true, string defFileName = null)
		{
			try
			{
				System.Windows.Forms.OpenFileDialog openFile = new System.Windows.Forms.OpenFileDialog
				{
					InitialDirectory = startingPath,
					DefaultExt = defaultExtension,
					FileName = defFileName,
					Filter = fileFilter,
					CheckFileExists = mustExist,
					CheckPathExists = mustExist
				};

				return openFile.ShowDialog() == System.Windows.Forms.DialogResult.OK ? openFile.FileName : null;
			}
			catch (Exception ex)
			{
				System.Windows.Forms.MessageBox.Show(string.Format("Error Browse For File:" + ex.Message), "Error");
			}

			return null;
		}

		public static string ShowFileSave(string startingPath, string defaultExtension, string fileFilter, string defFileName = null)
		{
			try
			{
				// Existence checks are off so a new file name can be chosen; ValidateNames still
				// rejects names with invalid characters.
				System.Windows.Forms.SaveFileDialog saveFile = new System.Windows.Forms.SaveFileDialog
				{
					InitialDirectory = startingPath,
					DefaultExt = defaultExtension,
					FileName = defFileName,
					Filter = fileFilter,
					CheckFileExists = false,
					CheckPathExists = false,
					ValidateNames = true
				};

				return saveFile.ShowDialog() == System.Windows.Forms.DialogResult.OK ? saveFile.FileName : null;
			}
			catch (Exception ex)
			{
				System.Windows.Forms.MessageBox.Show(string.Format("Error Browse For File:" + ex.Message), "Error");
			}

			return null;
		}

		/// <summary>
		/// Shows the folder browser.
		/// </summary>
		/// <param name="startingPath">The starting path.</param>
		/// <param name="caption">The caption.</param>
		/// <returns></returns>
		public static string ShowFolderBrowse(string startingPath, string caption = "Browse to the folder to select")
		{
			try
			{
				// This is the FolderBrowserDialog from RallaLin.Shared.Objects.FolderBrowser, not
				// the Windows Forms one, although its result is compared with the Windows Forms
				// DialogResult.
				FolderBrowserDialog folderDialog = new FolderBrowserDialog();
				// An empty starting path leaves the dialog's own default selection in place.
				if (!string.IsNullOrEmpty(startingPath))
				{
					folderDialog.SelectedPath = startingPath;
				}

				folderDialog.UseDescriptionForTitle = true;
				folderDialog.Description = caption;
				if (folderDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
				{
					return null;
				}

				// Returned folders always end in a backslash so callers can append file names:
				// "C:\Data" becomes "C:\Data\", while "C:\" stays as is.
				return !folderDialog.SelectedPath.EndsWith("\\")
					? folderDialog.SelectedPath + "\\"
					: folderDialog.SelectedPath;
			}
			catch (Exception ex)
			{
				LoggingHelper.ShowMessage(LogLevel.Error, "Error Browsing for folder\r\nFolder: " + startingPath, "Error", 0, ex);
			}

			return null;
		}
	}
}
