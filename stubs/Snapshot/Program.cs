/*
 * STAND-IN for the practice software's snapshot utility (Snapshot.exe), which belongs to a host
 * program these machines lack. For /mode:silent /reason:<primary>,<secondary> [/excludeimages]
 * [/excludedocs] it records a snapshot the way DentrixHelper.Snapshot verifies one: in DSF.ini
 * (under the common path's DentrixSQL folder) Create=success under [Status] and the current Date
 * and Time (en-US) under [<secondary>]; in dsf.log (under the documents path's Exports folder)
 * "Snapshot started" and then the success line, the server line for installed versions above 14
 * and the completion line otherwise. It finds both files through DentrixHelper, under the
 * registry key named by the environment variable RALLALIN_DTX_KEY when that is set. It copies no
 * data. Exit codes: 0 done, 1 no common or documents path registered, 2 bad arguments.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RallaLin.Shared.Helpers;
using RallaLin.Shared.Objects;

internal static class Program
{
    private static int Main(string[] args)
    {
        string arguments = string.Join(" ", args);
        Match reason = Regex.Match(arguments, @"/reason:([^,\s]+),(\S+)", RegexOptions.IgnoreCase);
        if (!args.Contains("/mode:silent", StringComparer.OrdinalIgnoreCase) || !reason.Success)
        {
            Console.Error.WriteLine("Usage: Snapshot /mode:silent /reason:<primary>,<secondary> [/excludeimages] [/excludedocs]");
            return 2;
        }

        DentrixHelper.DtxKey = Environment.GetEnvironmentVariable("RALLALIN_DTX_KEY") ?? DentrixHelper.DtxKey;
        string iniPath = DentrixHelper.Snapshot.GetDsfIniPath();
        string docPath = DentrixHelper.GetDocPath();
        if (string.IsNullOrEmpty(iniPath) || string.IsNullOrEmpty(docPath))
        {
            Console.Error.WriteLine("The common or documents path is not registered.");
            return 1;
        }

        CultureInfo enUs = CultureInfo.GetCultureInfo("en-US");
        string logPath = DentrixHelper.Snapshot.GetDsfLogPath();
        Directory.CreateDirectory(Path.GetDirectoryName(logPath));
        File.AppendAllText(logPath, Stamp(enUs) + "Snapshot started (" + arguments + ")\r\n");

        Directory.CreateDirectory(Path.GetDirectoryName(iniPath));
        DateTime now = DateTime.Now;
        var ini = new IniFile(iniPath);
        ini.IniWriteValue("Status", "Create", "success");
        ini.IniWriteValue(reason.Groups[2].Value, "Date", now.ToString("d", enUs));
        ini.IniWriteValue(reason.Groups[2].Value, "Time", now.ToString("T", enUs));

        bool serverBased = int.TryParse(DentrixHelper.GetInstalledVersion().Split('.')[0], out int major) && major > 14;
        File.AppendAllText(logPath, Stamp(enUs) + (serverBased
            ? "Server: Successfully created a snapshot file."
            : "Completed Snapshot Create/Restore process") + "\r\n");
        return 0;
    }

    private static string Stamp(CultureInfo culture) => DateTime.Now.ToString("G", culture) + "  ";
}
