/*
 * Holds the outcome of scanning a database path for transaction log files, and of judging whether
 * those files signal a problem.
 */
namespace RallaLin.Shared.Objects;

public sealed class TransactionLogProblemCheckResult
{
    public string? DbPath { get; set; }
    public TransactionLogScanResult? Scan { get; set; }
    public bool CanEvaluate { get; set; }
    public bool HasProblem { get; set; }
    public string? SummaryMessage { get; set; }
}

public sealed class TransactionLogScanResult
{
    public string? DbPath { get; set; }
    public int FileCount { get; set; }
    public long TotalBytes { get; set; }
    public List<string> FilePaths { get; set; } = [];
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Any non-blank ErrorMessage counts as a missing path, whatever the error says.
    /// </summary>
    public bool PathMissing => !string.IsNullOrWhiteSpace(ErrorMessage);
}
