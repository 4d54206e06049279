/*
 * Results of KitServices' start and stop calls.
 */
namespace RallaLin.Shared.Enums
{
    public enum ServiceStatus
    {
        ServiceNotFound,
        ServiceStarted,
        ServiceNotStopped,
        ServiceStopped,
        ServiceNotRunning,
        ErrorStarting,
        ErrorStopping
    }
}
