/*
 * Immutable Windows-only records describing ransomware-related evidence: a file-churn summary over
 * a time window with its busiest processes, SMB sessions with their open-file counts, and single
 * signals with timestamp, category, confidence, source and evidence text. Strings default to
 * empty, and the process list defaults to an empty list.
 */
using System.Runtime.Versioning;

namespace PellaFen;

[SupportedOSPlatform("windows")]
internal sealed record RansomwareFileChurnSummary
{
    public bool Enabled { get; init; }
    /// <summary>
    /// Enabled and DataAvailable are separate flags, so a summary can be enabled yet carry no data.
    /// </summary>
    public bool DataAvailable { get; init; }
    public bool IsTruncated { get; init; }
    public int WindowMinutes { get; init; }
    public int FileOperationCount { get; init; }
    public int DeleteOperationCount { get; init; }
    public int WriteOperationCount { get; init; }
    public int DistinctProcessCount { get; init; }
    /// <summary>
    /// Starts as an empty list, so callers can enumerate it without a null check; a copy made with
    /// a with-expression shares this same list instance.
    /// </summary>
    public List<RansomwareFileChurnProcess> TopProcesses { get; init; } = [];
}

[SupportedOSPlatform("windows")]
internal sealed record RansomwareFileChurnProcess
{
    public string Process { get; init; } = string.Empty;
    public int DeleteOperationCount { get; init; }
    public int WriteOperationCount { get; init; }
}

[SupportedOSPlatform("windows")]
internal sealed record RansomwareSmbSession
{
    public string ClientComputerName { get; init; } = string.Empty;
    public string ClientUserName { get; init; } = string.Empty;
    public long SessionId { get; init; }
    public long OpenFileCount { get; init; }
}

[SupportedOSPlatform("windows")]
internal sealed record RansomwareSignal
{
    public DateTimeOffset Timestamp { get; init; }
    public string Category { get; init; } = string.Empty;
    public string Confidence { get; init; } = string.Empty;
    public string Process { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to zero when not set.
    /// </summary>
    public long EventId { get; init; }
    public string Evidence { get; init; } = string.Empty;
}
