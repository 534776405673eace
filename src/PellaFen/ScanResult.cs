/*
 * Holds the results of a scan as records with init-only properties, so values are set in object
 * initializers and cannot be reassigned afterwards. The top record nests the ransomware summary,
 * which nests sensor statuses. Every string, list and nested record property starts with a
 * non-null default, so an instance built with only some properties still has no null members.
 */
using System.Text.Json.Serialization;

namespace PellaFen;

internal sealed record ScanResult
{
    public string SchemaVersion { get; init; } = "2.0";
    public string MachineName { get; init; } = string.Empty;
    public NinjaOneContext NinjaOne { get; init; } = new();
    public DateTimeOffset GeneratedAtLocal { get; init; }
    public DateTimeOffset GeneratedAtUtc { get; init; }
    public string ClientVersion { get; init; } = string.Empty;
    public int LookbackDays { get; init; }
    public int TotalEvents { get; init; }
    public int ReportedEventCount { get; init; }
    public bool EventsTruncated { get; init; }
    public int UniqueIpCount { get; init; }
    public string AlertState { get; init; } = "ok";
    public string AlertReason { get; init; } = "No thresholds exceeded.";
    /// <summary>
    /// Both the base and the plain alert pair start as "ok" with the same reason, so an instance
    /// that sets neither reports no alert.
    /// </summary>
    public string BaseAlertState { get; init; } = "ok";
    public string BaseAlertReason { get; init; } = "No thresholds exceeded.";
    public VulnerabilityCorrelationSummary VulnerabilityCorrelation { get; init; } = new();
    public RansomwareBetaSummary RansomwareBeta { get; init; } = new();
    public ScanRuntimeMetadata Runtime { get; init; } = new();
    public List<AttackEvent> Events { get; init; } = [];
    public List<AggregatedAttack> TopSources { get; init; } = [];
    public List<string> Errors { get; init; } = [];
}

internal sealed record RansomwareBetaSummary
{
    public bool Enabled { get; init; }
    public bool AlertingEnabled { get; init; }
    /// <summary>
    /// These defaults match Enabled and AlertingEnabled defaulting to false, so an instance built
    /// without setting them reads as a disabled beta.
    /// </summary>
    public string State { get; init; } = "disabled";
    public string Reason { get; init; } = "Ransomware beta is disabled.";
    public int LookbackMinutes { get; init; }
    public List<RansomwareSignal> Signals { get; init; } = [];
    public List<RansomwareSensorStatus> Sensors { get; init; } = [];
    public List<RansomwareSmbSession> SmbSessions { get; init; } = [];
    public RansomwareFileChurnSummary FileChurn { get; init; } = new();
}

internal sealed record RansomwareSensorStatus
{
    public string Name { get; init; } = string.Empty;
    public bool Enabled { get; init; }
    public bool Available { get; init; }
    /// <summary>
    /// Starts as "unknown" even though Enabled and Available default to false.
    /// </summary>
    public string State { get; init; } = "unknown";
    public int EventCount { get; init; }
}
