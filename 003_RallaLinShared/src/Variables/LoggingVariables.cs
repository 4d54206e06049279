/*
 * Settings of LoggingHelper. The file name and the line pattern are computed on every read: an
 * override wins, otherwise the name is the compressed tool title plus the extension, and the line
 * is the current date and time, a tab and the text.
 */
using System;
using RallaLin.Shared.Enums;
using RallaLin.Shared.Helpers;
using RallaLin.Shared.Text;

namespace RallaLin.Shared.Variables
{
    public class LoggingVariables
    {
        /// <summary>
        /// Base key of the tools' one-shot debug switch: Debug under DebugKey\tool title.
        /// </summary>
        public static string DebugKey = SupportToolsRegistryHelper.RegistryBaseKey;

        public LogLevel MinimumLogLevelToLog = LogLevel.Info;
        public string LogFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PritaRex Support", "Logs");
        public string LogFileExtension = ".log";
        public string LogFileNameOverride;
        public string LogLineOverride;
        public bool ShowAllErrorMessages;

        public string LogFileName => !string.IsNullOrWhiteSpace(LogFileNameOverride)
            ? LogFileNameOverride
            : EnvironmentVariables.CurrentTitleCompressed + LogFileExtension;

        /// <summary>
        /// A string.Format pattern whose {0} is the logged text.
        /// </summary>
        public string LogLine => !string.IsNullOrWhiteSpace(LogLineOverride)
            ? LogLineOverride
            : DateTime.Now.ToString(FormatStrings.TimeStampDate + " " + FormatStrings.TimestampTime) + "\t{0}";
    }
}
