/*
 * Holds scanner thresholds, feature switches and path lists, loaded from a JSON file. Each
 * property keeps its initializer default when the JSON omits it. Load resolves the path,
 * deserializes with the shared options so property names match regardless of case, and falls back
 * to an all-default instance when the JSON is a literal null.
 */
using System.Text.Json;

namespace PellaFen;

internal sealed record ScannerConfiguration
{
    /// <summary>
    /// Warning and critical limits come in pairs, with the critical default set above the warning
    /// one.
    /// </summary>
    public int WarningEventThreshold { get; init; } = 10;
    public int MaxReportedEvents { get; init; } = 1000;
    public int CriticalEventThreshold { get; init; } = 30;
    public int WarningUniqueIpThreshold { get; init; } = 5;
    public int CriticalUniqueIpThreshold { get; init; } = 12;
    public int LoginBurstWindowMinutes { get; init; } = 15;
    public int WarningLoginBurstCount { get; init; } = 5;
    public int CriticalLoginBurstCount { get; init; } = 20;
    public int WarningSprayAccountCount { get; init; } = 5;
    public int CriticalSprayAccountCount { get; init; } = 10;
    /// <summary>
    /// Unlike the other pairs, both correlation limits default to 1.
    /// </summary>
    public int CorrelationWarningCveThreshold { get; init; } = 1;
    public int CorrelationCriticalCveThreshold { get; init; } = 1;
    /// <summary>
    /// The beta switch defaults on while its alerting switch defaults off.
    /// </summary>
    public bool RansomwareBetaEnabled { get; init; } = true;
    public bool RansomwareBetaAlertingEnabled { get; init; } = false;
    public int RansomwareLookbackMinutes { get; init; } = 15;
    public int RansomwareWarningSignalCount { get; init; } = 2;
    public int RansomwareCriticalSignalCount { get; init; } = 3;
    public bool RansomwareCaptureSmbSessions { get; init; } = true;
    public bool RansomwareFileChurnEnabled { get; init; } = false;
    public int RansomwareFileChurnWindowMinutes { get; init; } = 15;
    public int RansomwareFileChurnWarningDeleteCount { get; init; } = 50;
    public int RansomwareFileChurnWarningWriteCount { get; init; } = 250;
    public int RansomwareFileChurnCriticalDeleteCount { get; init; } = 200;
    public int RansomwareFileChurnCriticalWriteCount { get; init; } = 1000;
    public int RansomwareFileChurnMaxAuditEvents { get; init; } = 5000;
    /// <summary>
    /// List properties start empty, so an omitted list reads as empty rather than null.
    /// </summary>
    public List<string> RansomwareExcludedProcesses { get; init; } = new();
    public List<string> FtpRoots { get; init; } = new();
    public List<string> IisLogRoots { get; init; } = new();
    public List<string> FileZillaRoots { get; init; } = new();
    public List<string> ExcludedIps { get; init; } = new();

    public static ScannerConfiguration Load(string path)
    {
        // A relative path resolves against the process's current directory; a missing file or
        // malformed JSON throws.
        var fullPath = Path.GetFullPath(path);
        return JsonSerializer.Deserialize<ScannerConfiguration>(File.ReadAllText(fullPath), JsonOptions.Default) ?? new();
    }
}
