/*
 * Carries the result of a Dentrix database folder cleanup and the progress updates reported while
 * it runs. The result holds the counts of deleted and moved files, the archive folder and
 * deleted-files log paths, and each deleted path.
 */
namespace RallaLin.Shared.Objects;

public sealed class DentrixDbFolderCleanupResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int DeletedCount { get; set; }
    public int MovedCount { get; set; }
    public string? ArchiveFolderPath { get; set; }
    public string? DeletedFilesLogPath { get; set; }
    public List<string> DeletedFilePaths { get; set; } = [];
}

public sealed class DentrixDbFolderProgressUpdate
{
    public string? Message { get; set; }
    public bool ShowProgressBar { get; set; }
    /// <summary>
    /// Both factories turn the progress bar on, but only Waiting fills the two seconds fields;
    /// MessageOnly leaves them null.
    /// </summary>
    public int? WaitSecondsRemaining { get; set; }
    public int? WaitSecondsTotal { get; set; }

    public static DentrixDbFolderProgressUpdate MessageOnly(string message)
        => new()
        {
            Message = message,
            ShowProgressBar = true
        };

    public static DentrixDbFolderProgressUpdate Waiting(int secondsRemaining, int secondsTotal)
        => new()
        {
            Message = $"Waiting for Dentrix ACE to finish flushing ({secondsRemaining} second(s) remaining)...",
            ShowProgressBar = true,
            WaitSecondsRemaining = secondsRemaining,
            WaitSecondsTotal = secondsTotal
        };
}
