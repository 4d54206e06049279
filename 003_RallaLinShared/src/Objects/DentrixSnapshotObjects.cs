/*
 * Describes how one Dentrix snapshot run is launched and checked, and what came of it. Three
 * presets (quick snapshot, database sweep and SQLDBC) set the reasons, exclusions and INI
 * validation options. BuildArguments turns a request into a command line, using
 * ResolveIniSectionName when no secondary reason is given. The run result then combines process
 * start, exit code and INI or log verification into two summary flags.
 */
using RallaLin.Shared.Enums;

namespace RallaLin.Shared.Objects;

public sealed class DentrixSnapshotRequest
{
    public string ReasonPrimary { get; set; } = "QuickSnapshot";
    public string ReasonSecondary { get; set; } = "QSU";

    /// <summary>
    /// Null by default, so the section name usually comes from ReasonSecondary through
    /// ResolveIniSectionName.
    /// </summary>
    public string? IniSectionName { get; set; }

    public string DefaultIniSectionName { get; set; } = "QSU";
    public bool ExcludeImages { get; set; } = true;
    public bool ExcludeDocs { get; set; }
    public DentrixSnapshotIniValidationMode IniValidationMode { get; set; } = DentrixSnapshotIniValidationMode.SpecificSection;
    public bool RequireStatusSuccess { get; set; } = true;
    public bool ValidateLogOnIniFailure { get; set; } = true;
    public TimeSpan RunTimestampSlack { get; set; } = TimeSpan.FromMinutes(2);
    public int IniPollIntervalMs { get; set; } = 500;
    /// <summary>
    /// The defaults allow 360 × 500 ms = 180 seconds of polling; ForSqlDbc shortens this to 8 × 400
    /// ms = 3.2 seconds.
    /// </summary>
    public int IniPollMaxAttempts { get; set; } = 360;

    public static DentrixSnapshotRequest CreateDefault() => ForQuickSnapshot();

    public static DentrixSnapshotRequest ForQuickSnapshot()
        => new()
        {
            ReasonPrimary = "QuickSnapshot",
            ReasonSecondary = "QSU",
            IniValidationMode = DentrixSnapshotIniValidationMode.SpecificSection,
            RequireStatusSuccess = true,
            ValidateLogOnIniFailure = true
        };

    /// <summary>
    /// Unlike the quick preset, this names the INI section explicitly and also excludes documents;
    /// ValidateLogOnIniFailure keeps its default of true.
    /// </summary>
    public static DentrixSnapshotRequest ForDatabaseSweep()
        => new()
        {
            ReasonPrimary = "SWEEP",
            ReasonSecondary = "SWEEP",
            IniSectionName = "SWEEP",
            ExcludeImages = true,
            ExcludeDocs = true,
            IniValidationMode = DentrixSnapshotIniValidationMode.SpecificSection,
            RequireStatusSuccess = true
        };

    /// <summary>
    /// No section name is set, so it resolves to "SQLDBC" from ReasonSecondary; a non-successful
    /// status is also accepted here.
    /// </summary>
    public static DentrixSnapshotRequest ForSqlDbc()
        => new()
        {
            ReasonPrimary = "SQLDBC",
            ReasonSecondary = "SQLDBC",
            ExcludeImages = true,
            ExcludeDocs = true,
            IniValidationMode = DentrixSnapshotIniValidationMode.LatestAnySection,
            RequireStatusSuccess = false,
            IniPollIntervalMs = 400,
            IniPollMaxAttempts = 8
        };

    /// <summary>
    /// Uses the first non-blank value, trimmed: IniSectionName, then ReasonSecondary, then
    /// DefaultIniSectionName, and finally "QSU". For ForQuickSnapshot, IniSectionName is null, so
    /// the result is "QSU".
    /// </summary>
    public string ResolveIniSectionName()
    {
        if (!string.IsNullOrWhiteSpace(IniSectionName))
        {
            return IniSectionName.Trim();
        }

        if (!string.IsNullOrWhiteSpace(ReasonSecondary))
        {
            return ReasonSecondary.Trim();
        }

        return string.IsNullOrWhiteSpace(DefaultIniSectionName) ? "QSU" : DefaultIniSectionName.Trim();
    }

    public string BuildArguments()
    {
        var reasonPrimary = string.IsNullOrWhiteSpace(ReasonPrimary) ? "QuickSnapshot" : ReasonPrimary.Trim();
        // When ReasonSecondary is blank, the resolver skips that step and falls back to
        // IniSectionName or the default section.
        var reasonSecondary = string.IsNullOrWhiteSpace(ReasonSecondary)
            ? ResolveIniSectionName()
            : ReasonSecondary.Trim();
        // For ForDatabaseSweep this gives "/mode:silent /reason:SWEEP,SWEEP /excludeimages
        // /excludedocs".
        var arguments = $"/mode:silent /reason:{reasonPrimary},{reasonSecondary}";
        if (ExcludeImages)
        {
            arguments += " /excludeimages";
        }

        if (ExcludeDocs)
        {
            arguments += " /excludedocs";
        }

        return arguments;
    }
}

public sealed class DentrixSnapshotRunResult
{
    public bool ProcessStarted { get; set; }
    public int? ExitCode { get; set; }
    public bool IniVerified { get; set; }
    public bool LogVerified { get; set; }
    public string? Detail { get; set; }
    /// <summary>
    /// Defaults to the local time at which the result object was created.
    /// </summary>
    public DateTime RunStartedLocal { get; set; } = DateTime.Now;

    /// <summary>
    /// A null ExitCode counts as failure, even when the process started.
    /// </summary>
    public bool ProcessSucceeded => ProcessStarted && ExitCode == 0;
    /// <summary>
    /// A run counts as verified when either the INI check or the log check passed.
    /// </summary>
    public bool Verified => IniVerified || LogVerified;
}
