/*
 * Immutable records hold scan timing and upload status, and roll vulnerability findings up into
 * counts; FromFindings derives the counts from a findings list, while Empty yields zero counts.
 */
using System.Linq;

namespace PellaFen;

internal sealed record ScanRuntimeMetadata
{
    public DateTimeOffset StartedAtUtc { get; init; }
    public DateTimeOffset FinishedAtUtc { get; init; }
    public bool UploadAttempted { get; init; }
    public bool UploadSucceeded { get; init; }
    /// <summary>
    /// These defaults describe a scan where no upload was tried.
    /// </summary>
    public string UploadStatus { get; init; } = "not-attempted";
    public int QueuedReportCount { get; init; }
    public DateTimeOffset? LastSuccessfulUploadUtc { get; init; }
    public string LastUploadError { get; init; } = string.Empty;

}

internal sealed record VulnerabilityFinding
{
    public string DeviceName { get; init; } = string.Empty;
    public string CveId { get; init; } = string.Empty;
    public string Severity { get; init; } = string.Empty;
    public double? CvssScore { get; init; }
    public string Remediation { get; init; } = string.Empty;
}

internal sealed record VulnerabilityCorrelationSummary
{
    public string SourcePath { get; init; } = string.Empty;
    public int TotalCount { get; init; }
    public int CriticalCount { get; init; }
    public int HighCvssCount { get; init; }
    public List<VulnerabilityFinding> Findings { get; init; } = [];

    /// <summary>
    /// Findings stays an empty list and every count stays zero; sourcePath defaults to empty.
    /// </summary>
    public static VulnerabilityCorrelationSummary Empty(string sourcePath = "") => new()
    {
        SourcePath = sourcePath,
    };

    public static VulnerabilityCorrelationSummary FromFindings(string sourcePath, List<VulnerabilityFinding> findings)
    {
        // CriticalCount includes both "critical" and "high" severities, case-insensitively; for
        // severities critical, HIGH and low it is 2.
        var criticalCount = findings.Count(f =>
            string.Equals(f.Severity, "critical", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(f.Severity, "high", StringComparison.OrdinalIgnoreCase));
        // A null score is never counted; 8.0 counts, 7.9 does not.
        var highCvssCount = findings.Count(f => f.CvssScore.HasValue && f.CvssScore.Value >= 8.0);
        return new VulnerabilityCorrelationSummary
        {
            SourcePath = sourcePath,
            TotalCount = findings.Count,
            CriticalCount = criticalCount,
            HighCvssCount = highCvssCount,
            Findings = findings,
        };
    }
}

internal sealed record CorrelationAssessment
{
    /// <summary>
    /// These defaults stand for no correlation: state "ok" with an explanatory reason.
    /// </summary>
    public string FinalAlertState { get; init; } = "ok";
    public string CorrelationReason { get; init; } = "No CVE correlation applied.";
}
