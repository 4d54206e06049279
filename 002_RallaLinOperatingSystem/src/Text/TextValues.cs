/*
 * Fallback texts and negative error codes shared by the kits. KitWmi returns NotFoundWmi for
 * failed WMI reads and NotFoundValue for a failed registry read, so the two texts must stay
 * distinct for callers to tell the sources apart.
 */
namespace RallaLin.OperatingSystem.Text
{
    public static class TextValues
    {
        /// <summary>
        /// KitWmi uses this for a missing driver provider or driver date.
        /// </summary>
        public const string Unknown = "Unknown";
        public const string OsNameNotFound = "OS Name Not Listed";
        public const string NotFoundWmi = "WMI value not found";
        public const string NotFoundValue = "Value not found";

        public const int IntErrorPerfCounters = -4;
        public const int IntServiceError = -3;
        public const int IntServiceNotExist = -2;
        public const int IntServiceNotRunning = -1;
        public const string ReadingPerfCounters = "Error Reading Performance Counters";
        public const string ServiceNotRunning = "Service Not Running";
        public const string ReadingService = "Error Reading Service";
        public const string NotFoundFile = "File Does Not Exist";
    }
}
