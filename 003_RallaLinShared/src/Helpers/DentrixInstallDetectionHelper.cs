/*
 * Reports which edition is installed by checking for registry values under DtxKey in the 32-bit
 * HKLM view: InstallDir under Install signals enterprise, and ServerMachineName under General
 * signals core. Both can be true at once.
 */
using Microsoft.Win32;
using RallaLin.Shared.ToolKits;

namespace RallaLin.Shared.Helpers
{
	public static class DentrixInstallDetectionHelper
	{
		public static bool HasEnterpriseInstallSignal()
			=> RegistryValueExists(DentrixHelper.DtxKey, "Install", "InstallDir");

		public static bool HasCoreInstallSignal()
			=> RegistryValueExists(DentrixHelper.DtxKey, "General", "ServerMachineName");

		internal static bool RegistryValueExists(string baseKey, string subKey, string valueName)
			=> KitRegistry.GetRegistryObjectValue(
					RegistryHive.LocalMachine,
					baseKey,
					subKey,
					valueName,
					RegistryView.Registry32) != null;
	}
}
