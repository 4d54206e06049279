/*
 * Describes the outcome of working out which database engine is in use, as one of three states
 * built by the static factories. Resolved records the engine and the source it came from;
 * Ambiguous records which of the enterprise and core signals were seen; Undetected records only
 * the status.
 */
using RallaLin.Shared.Enums;

namespace RallaLin.Shared.Objects;

public sealed class DatabaseModeResolution
{
    public DatabaseModeResolutionStatus Status { get; set; }
    /// <summary>
    /// Null unless the instance came from Resolved.
    /// </summary>
    public DatabaseEngine? Engine { get; set; }
    public DatabaseModeSource Source { get; set; }
    public bool HasEnterpriseSignal { get; set; }
    public bool HasCoreSignal { get; set; }

    public static DatabaseModeResolution Resolved(DatabaseEngine engine, DatabaseModeSource source)
        => new()
        {
            Status = DatabaseModeResolutionStatus.Resolved,
            Engine = engine,
            Source = source
        };

    public static DatabaseModeResolution Ambiguous(bool hasEnterprise, bool hasCore)
        => new()
        {
            Status = DatabaseModeResolutionStatus.Ambiguous,
            HasEnterpriseSignal = hasEnterprise,
            HasCoreSignal = hasCore
        };

    public static DatabaseModeResolution Undetected()
        => new()
        {
            Status = DatabaseModeResolutionStatus.Undetected
        };
}
