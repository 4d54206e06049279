/*
 * Reads the practice product's install folder, executable folder, installed version and install
 * type from the 32-bit view of the local machine registry, all under one shared key and its
 * "General" subkey. Path values lose trailing separators and surrounding spaces, so callers can
 * combine them directly. GetInstalledVersionLong turns the version text into a sortable number
 * through EzdVersionNumberHelper.
 */
using RallaLin.Shared.ToolKits;
using Microsoft.Win32;
using System;
using System.IO;

namespace RallaLin.Shared.Helpers
{
	public static class EasyDentalHelper
	{
		/// <summary>
		/// Public and writable, so every getter here reads whatever key this field holds at call
		/// time.
		/// </summary>
		public static string EzdKey = @"SOFTWARE\WelnoTra, Inc.\Easy Dental";

		public static string GetPath()
		{
			return KitRegistry.GetRegistryValue(RegistryHive.LocalMachine, EzdKey, "General", "Path", RegistryView.Registry32).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Trim();
		}

		public static string GetExePath()
		{
			return KitRegistry.GetRegistryValue(RegistryHive.LocalMachine, EzdKey, "General", "ExePath", RegistryView.Registry32).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Trim();
		}

		public static string GetInstalledVersion()
		{
			return KitRegistry.GetRegistryValue(RegistryHive.LocalMachine, EzdKey, "General", "Installed Version", RegistryView.Registry32);
		}

		public static string GetInstallType()
		{
			return KitRegistry.GetRegistryValue(RegistryHive.LocalMachine, EzdKey, "General", "Install Type", RegistryView.Registry32);
		}

		public static long GetInstalledVersionLong()
		{
			long val = EzdVersionNumberHelper.ToSortableLong(GetInstalledVersion());
			// ToSortableLong gives -1 for an empty or missing version; clamping turns that into 0,
			// so callers never see a negative value.
			if (val >= 0L)
			{
				return val;
			}

			return 0L;
		}

		/// <summary>
		/// Returns current database folder.
		/// </summary>
		/// <returns></returns>
		public static string GetDatabaseDataPath()
		{
			return GetPath();
		}

		/// <summary>
		/// Get Easy Dental database default file extensions.
		/// </summary>
		/// <returns></returns>
		public static string[] GetDataFileExtensions()
		{
			// Both products share one extension list, taken from DentrixHelper.
			return DentrixHelper.GetDataFileExtensions();
		}
	}
}
