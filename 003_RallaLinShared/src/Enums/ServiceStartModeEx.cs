/*
 * Start modes of a Windows service, with DelayedAutomatic split from Automatic and Undefined for a
 * mode that could not be read.
 */
namespace RallaLin.Shared.Enums
{
    public enum ServiceStartModeEx
    {
        Undefined,
        Boot,
        System,
        Automatic,
        DelayedAutomatic,
        Manual,
        Disabled
    }
}
