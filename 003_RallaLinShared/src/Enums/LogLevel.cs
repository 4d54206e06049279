/*
 * Severity of a log entry, in rising order, so LoggingHelper can compare a level with the minimum
 * level to log using >=.
 */
namespace RallaLin.Shared.Enums
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }
}
