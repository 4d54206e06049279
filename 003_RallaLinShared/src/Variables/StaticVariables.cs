/*
 * Process-wide settings shared by the helpers: the logging settings, the status state that WPF
 * views bind to, whether the tool runs as a service (no dialogs), and the tracking address pattern
 * that TrackingHelper fills with string.Format.
 */
namespace RallaLin.Shared.Variables
{
    public static class StaticVariables
    {
        public static LoggingVariables LoggingVars = new LoggingVariables();
        public static StatusVariables StatusVars = new StatusVariables();
        /// <summary>
        /// When true, LoggingHelper throws instead of showing dialogs.
        /// </summary>
        public static bool ServiceMode;
        /// <summary>
        /// A string.Format pattern whose {0} is the tracked segment; set by
        /// TrackingHelper.InitializeTracker.
        /// </summary>
        public static string TrackingUrl;
    }
}
