/*
 * Starts helper programs for the user.
 */
using System.Diagnostics;

namespace RallaLin.Shared.ToolKits
{
    public static class KitProcesses
    {
        public static void LaunchNotepad(string filePath)
        {
            Process.Start("notepad.exe", "\"" + filePath + "\"");
        }
    }
}
