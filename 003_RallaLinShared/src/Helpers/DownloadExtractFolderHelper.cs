/*
 * Turns folder tokens and command strings from download instructions into local paths. TryResolve
 * maps a whole token to a folder, either read from the registry through the product helpers or
 * built under Program Files (x86). ResolveCommandPath handles token-prefixed paths; for bare file
 * names it tries the extract folder's token first and falls back to the product's executable
 * folder.
 */
using RallaLin.Shared.ToolKits;
using System;
using System.IO;

namespace RallaLin.Shared.Helpers
{
	/// <summary>
	/// Maps extract folder tokens to local folder paths.
	/// </summary>
	public static class DownloadExtractFolderHelper
	{
		/// <summary>
		/// Tokens: DTXPROGFILES, EZDPROGFILES, HSINCPROGFILES. Returns <c>null</c> when the token is unknown.
		/// </summary>
		public static string TryResolve(string extractFolderKeyword)
		{
			if (string.IsNullOrWhiteSpace(extractFolderKeyword))
			{
				return null;
			}

			string kw = extractFolderKeyword.Trim();
			// The match is exact and case-sensitive, after trimming only.
			switch (kw)
			{
				case "DTXPROGFILES":
					return DentrixHelper.GetExePath();

				case "EZDPROGFILES":
					return EasyDentalHelper.GetExePath();

				case "HSINCPROGFILES":
					return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "WelveNex, Inc");

				default:
					return null;
			}
		}

		/// <summary>
		/// Resolves executable paths for commands: paths rooted at DTXPROGFILES or EZDPROGFILES,
		/// then bare filenames, which use the extract folder when it resolves, otherwise the product's program folder.
		/// </summary>
		public static string ResolveCommandPath(string command, string product, string extractFolder = null)
		{
			if (string.IsNullOrWhiteSpace(command))
			{
				return string.Empty;
			}

			// Forward slashes become backslashes first, so "DTXPROGFILES/Tools/a.exe" matches the
			// prefix below; the prefix checks ignore case.
			string c = command.Trim().Replace('/', '\\');
			if (c.StartsWith("DTXPROGFILES\\", StringComparison.OrdinalIgnoreCase))
			{
				return KitFileSystem.Combine(DentrixHelper.GetExePath(), c.Substring("DTXPROGFILES\\".Length));
			}

			if (c.StartsWith("EZDPROGFILES\\", StringComparison.OrdinalIgnoreCase))
			{
				return KitFileSystem.Combine(EasyDentalHelper.GetExePath(), c.Substring("EZDPROGFILES\\".Length));
			}

			// A bare name such as "setup.exe" with extractFolder "HSINCPROGFILES" lands in the
			// Program Files (x86) folder built by TryResolve. An unknown or empty token falls back
			// to the product folder.
			if (c.IndexOf('\\') < 0)
			{
				string folder = TryResolve(extractFolder);
				if (string.IsNullOrWhiteSpace(folder))
				{
					// Only "EZD", in any case, picks the EasyDentalHelper folder; any other
					// product, null included, gets the DentrixHelper folder.
					folder = string.Equals(product, "EZD", StringComparison.OrdinalIgnoreCase)
						? EasyDentalHelper.GetExePath()
						: DentrixHelper.GetExePath();
				}

				return KitFileSystem.Combine(folder, c);
			}

			// Any other path containing a backslash, absolute or relative, comes back as given
			// apart from trimming and slash replacement.
			return c;
		}
	}
}
