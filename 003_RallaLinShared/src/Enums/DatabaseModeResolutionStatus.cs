/*
 * Outcome of resolving the database engine: one engine found, signals for both, or none.
 */
namespace RallaLin.Shared.Enums
{
    public enum DatabaseModeResolutionStatus
    {
        Resolved,
        Ambiguous,
        Undetected
    }
}
