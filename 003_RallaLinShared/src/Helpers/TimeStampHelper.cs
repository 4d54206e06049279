/*
 * Formats the current local time with format strings from FormatStrings, one helper per kind of
 * timestamp (file, time, date, folder); GetTimeStamp accepts any DateTime format string directly.
 */
using RallaLin.Shared.Text;
using System;

namespace RallaLin.Shared.Helpers
{
    public static class TimeStampHelper
    {
        public static string GetTimeStampFile()
        {
            return GetTimeStamp(FormatStrings.TimeStamp);
        }

        public static string GetTimeStamp(string format)
        {
            return DateTime.Now.ToString(format);
        }

        public static string GetTimeStampTime()
        {
            return GetTimeStamp(FormatStrings.TimestampTime);
        }

        public static string GetTimeStampDate()
        {
            return GetTimeStamp(FormatStrings.TimeStampDate);
        }

        public static string GetTimeStampFolder()
        {
            return GetTimeStamp(FormatStrings.TimeStampFolder);
        }
    }
}
