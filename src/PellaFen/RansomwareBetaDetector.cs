/*
 * Reads recent Windows event logs (Security 4688, PowerShell 4104 and Sysmon 1) for command lines
 * that match ransomware-preparation patterns, adds a file-churn signal, and grades the combined
 * result as ok, hint, warning or critical. Scan is the entry point. It clamps the lookback and
 * runs each sensor through TryScan, which passes every record to AddSignal and Classify; these
 * append to one shared raw signal list that is then deduplicated. Sensor and SMB failures are
 * added to the caller's errors list instead of being thrown. An SMB session snapshot is taken only
 * for warning or critical results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;

namespace PellaFen;

[SupportedOSPlatform("windows")]
internal static class RansomwareBetaDetector
{
    public static RansomwareBetaSummary Scan(ScannerConfiguration configuration, List<string> errors)
    {
        // When the feature is off, no logs are read and a default-constructed summary comes back.
        if (!configuration.RansomwareBetaEnabled)
        {
            return new RansomwareBetaSummary();
        }

        // Keeps the window between 1 and 60 minutes, so a configured 0 becomes 1 and 90 becomes
        // 60.
        var lookback = Math.Clamp(configuration.RansomwareLookbackMinutes, 1, 60);
        var since = DateTimeOffset.UtcNow.AddMinutes(-lookback);
        var rawSignals = new List<RansomwareSignal>();
        // The three event-log sensors run in this order, and all of them append into rawSignals.
        var sensors = new List<RansomwareSensorStatus>
        {
            ScanSecurityProcesses(rawSignals, errors, since, configuration),
            ScanPowerShellScriptBlocks(rawSignals, errors, since, configuration),
            ScanSysmonProcesses(rawSignals, errors, since, configuration)
        };
        var fileChurn = RansomwareFileChurnDetector.Scan(configuration, errors);
        // The status precedence is disabled, then truncated, then available or unavailable, so a
        // truncated scan reports truncated even when it has data.
        sensors.Add(new RansomwareSensorStatus
        {
            Name = "security-file-audit-4663",
            Enabled = fileChurn.Enabled,
            Available = fileChurn.DataAvailable,
            State = !fileChurn.Enabled
                ? "disabled"
                : fileChurn.IsTruncated
                    ? "truncated"
                    : fileChurn.DataAvailable ? "available" : "unavailable",
            EventCount = fileChurn.FileOperationCount
        });
        var churnSignal = RansomwareFileChurnDetector.CreateSignal(fileChurn, configuration);
        if (churnSignal is not null)
        {
            rawSignals.Add(churnSignal);
        }

        var signals = rawSignals
            .OrderBy(static signal => signal.Timestamp)
            .GroupBy(static signal => signal.Category + "\u001F" + signal.Process, StringComparer.OrdinalIgnoreCase)
            .Select(static group => group.First())
            .Take(20)
            .ToList();

        var highSignalCount = signals.Count(static signal => signal.Confidence == "high");
        // Both thresholds are floored at 2, so a single signal is never critical. A configured
        // critical count of 0 still needs two signals. Critical is tested first; for example, with
        // a critical count of 3, two signals including one high give warning.
        var state = signals.Count >= Math.Max(2, configuration.RansomwareCriticalSignalCount)
            ? "critical"
            : highSignalCount > 0 || signals.Count >= Math.Max(2, configuration.RansomwareWarningSignalCount)
                ? "warning"
                : signals.Count > 0
                    ? "hint"
                    : "ok";
        var reason = state switch
        {
            "critical" => $"Ransomware beta detected {signals.Count} independent high-risk signals within {lookback} minutes.",
            "warning" => $"Ransomware beta detected {highSignalCount} high-confidence and {signals.Count - highSignalCount} low-confidence signals within {lookback} minutes.",
            "hint" => $"Ransomware beta observed an isolated low-confidence signal within {lookback} minutes.",
            _ => $"Ransomware beta found no suspicious process activity in the last {lookback} minutes."
        };
        // SMB sessions are captured only when the state is warning or critical and capture is
        // enabled.
        var smbSessions = state is "warning" or "critical" && configuration.RansomwareCaptureSmbSessions
            ? CaptureSmbSessions(errors)
            : new List<RansomwareSmbSession>();

        return new RansomwareBetaSummary
        {
            Enabled = true,
            AlertingEnabled = configuration.RansomwareBetaAlertingEnabled,
            State = state,
            Reason = reason,
            LookbackMinutes = lookback,
            Signals = signals,
            Sensors = sensors,
            SmbSessions = smbSessions,
            FileChurn = fileChurn
        };
    }

    private static RansomwareSensorStatus ScanSecurityProcesses(
        List<RansomwareSignal> signals,
        List<string> errors,
        DateTimeOffset since,
        ScannerConfiguration configuration)
    {
        // Takes the event's sixth and ninth data properties as the process path and the command
        // line.
        return TryScan("security-process-4688", "Security", 4688, since, errors, record =>
        {
            AddSignal(signals, record, ReadProperty(record, 5), ReadProperty(record, 8), "Security", configuration);
        });
    }

    private static RansomwareSensorStatus ScanPowerShellScriptBlocks(
        List<RansomwareSignal> signals,
        List<string> errors,
        DateTimeOffset since,
        ScannerConfiguration configuration)
    {
        return TryScan("powershell-script-block-4104", "Microsoft-Windows-PowerShell/Operational", 4104, since, errors, record =>
        {
            // Uses the rendered message as the command-line text and a fixed process label, so
            // exclusions are matched against that label.
            AddSignal(signals, record, "powershell", FormatDescription(record), "PowerShell", configuration);
        });
    }

    private static RansomwareSensorStatus ScanSysmonProcesses(
        List<RansomwareSignal> signals,
        List<string> errors,
        DateTimeOffset since,
        ScannerConfiguration configuration)
    {
        return TryScan("sysmon-process-1", "Microsoft-Windows-Sysmon/Operational", 1, since, errors, record =>
        {
            AddSignal(signals, record, "sysmon-process", FormatDescription(record), "Sysmon", configuration);
        });
    }

    private static void AddSignal(
        List<RansomwareSignal> signals,
        EventRecord record,
        string process,
        string commandLine,
        string source,
        ScannerConfiguration configuration)
    {
        // Records with no timestamp or no text are dropped silently.
        if (!record.TimeCreated.HasValue || string.IsNullOrWhiteSpace(commandLine))
        {
            return;
        }

        // Backslashes are turned into slashes so the last path segment is taken consistently, for
        // example "C:\Windows\System32\vssadmin.exe" becomes "vssadmin.exe". Exclusions must match
        // this file name exactly, ignoring case.
        var processName = Path.GetFileName(process.Trim().Replace('\\', '/'));
        if (configuration.RansomwareExcludedProcesses.Any(item => string.Equals(item, processName, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        var signal = Classify(record.TimeCreated.Value, record.Id, processName, commandLine, source);
        if (signal is not null)
        {
            signals.Add(signal);
        }
    }

    private static RansomwareSignal? Classify(
        DateTime timestamp,
        int eventId,
        string process,
        string commandLine,
        string source)
    {
        // Matching runs on the lowercased text, while the evidence keeps the original case and is
        // cut to 512 characters. Rules are checked in order and the first match wins, so "wmic
        // shadowcopy delete" is a deletion and never the low-confidence access case.
        var lower = commandLine.ToLowerInvariant();
        var evidence = commandLine.Length <= 512 ? commandLine : commandLine[..512];
        // Needles are plain substrings that may appear in any order and anywhere in the text, not
        // whole words.
        if (ContainsAll(lower, "vssadmin", "delete", "shadow") ||
            ContainsAll(lower, "wmic", "shadowcopy", "delete") ||
            ContainsAll(lower, "win32_shadowcopy", "delete"))
        {
            return CreateSignal(timestamp, eventId, "shadow-copy-deletion", "high", process, source, evidence);
        }

        if (ContainsAll(lower, "wbadmin", "delete") || ContainsAll(lower, "catalog", "delete"))
        {
            return CreateSignal(timestamp, eventId, "backup-catalog-deletion", "high", process, source, evidence);
        }

        if (ContainsAll(lower, "bcdedit", "recoveryenabled", "no") ||
            ContainsAll(lower, "bcdedit", "bootstatuspolicy", "ignoreallfailures"))
        {
            return CreateSignal(timestamp, eventId, "recovery-disable", "high", process, source, evidence);
        }

        // The spaces around "cl" require it to appear as a separate word.
        if (ContainsAll(lower, "wevtutil", " cl "))
        {
            return CreateSignal(timestamp, eventId, "event-log-clearing", "high", process, source, evidence);
        }

        // The only low-confidence category, used when shadow copies are mentioned without a
        // deletion pattern.
        return lower.Contains("win32_shadowcopy", StringComparison.Ordinal)
            ? CreateSignal(timestamp, eventId, "shadow-copy-access", "low", process, source, evidence)
            : null;
    }

    private static RansomwareSignal CreateSignal(
        DateTime timestamp,
        int eventId,
        string category,
        string confidence,
        string process,
        string source,
        string evidence)
    {
        // The event time is converted to local time, and a blank process name is shown as
        // "[unknown]".
        return new RansomwareSignal
        {
            Timestamp = new DateTimeOffset(timestamp).ToLocalTime(),
            Category = category,
            Confidence = confidence,
            Process = string.IsNullOrWhiteSpace(process) ? "[unknown]" : process,
            Source = source,
            EventId = eventId,
            Evidence = evidence
        };
    }

    private static bool ContainsAll(string value, params string[] needles)
    {
        // With no needles this returns true, because All over an empty array is true.
        return needles.All(needle => value.Contains(needle, StringComparison.Ordinal));
    }

    private static RansomwareSensorStatus TryScan(
        string sensorName,
        string logName,
        int eventId,
        DateTimeOffset since,
        List<string> errors,
        Action<EventRecord> processRecord)
    {
        var count = 0;
        try
        {
            // The since value is turned back into milliseconds for the XPath timediff filter, with
            // a floor of 1 ms. For example, a 15-minute window gives about 900000.
            var lookbackMilliseconds = Math.Max(1L, (long)(DateTimeOffset.UtcNow - since).TotalMilliseconds);
            var query = $"*[System[(EventID={eventId}) and TimeCreated[timediff(@SystemTime) <= {lookbackMilliseconds}]]]";
            // The query keeps only the requested event ID within that age.
            using var reader = new EventLogReader(new EventLogQuery(logName, PathType.LogName, query));
            for (var record = reader.ReadEvent(); record is not null; record = reader.ReadEvent())
            {
                // Each record is disposed after the callback, so processRecord must not keep it.
                using (record)
                {
                    // The count covers every record read, including records that produced no
                    // signal.
                    count++;
                    processRecord(record);
                }
            }

            return new RansomwareSensorStatus
            {
                Name = sensorName,
                Enabled = true,
                Available = true,
                State = "available",
                EventCount = count
            };
        }
        catch (EventLogNotFoundException)
        {
            // A missing log is reported as not-installed without adding an error entry.
            return new RansomwareSensorStatus
            {
                Name = sensorName,
                Enabled = true,
                State = "not-installed"
            };
        }
        catch (Exception exception)
        {
            // Signals added before the failure stay in the shared list, and count reflects the
            // records read up to that point.
            errors.Add("Ransomware beta query failed for " + logName + ": " + exception.Message);
            return new RansomwareSensorStatus
            {
                Name = sensorName,
                Enabled = true,
                State = "query-failed",
                EventCount = count
            };
        }
    }

    private static string ReadProperty(EventRecord record, int index)
    {
        // An index outside the property list yields an empty string instead of throwing.
        return index >= 0 && index < record.Properties.Count
            ? record.Properties[index].Value?.ToString()?.Trim() ?? string.Empty
            : string.Empty;
    }

    private static string FormatDescription(EventRecord record)
    {
        try
        {
            // Rendering can throw when the message metadata is unavailable. The empty string
            // returned then makes AddSignal discard the record.
            return record.FormatDescription() ?? string.Empty;
        }
        catch (EventLogException)
        {
            return string.Empty;
        }
    }

    private static List<RansomwareSmbSession> CaptureSmbSessions(List<string> errors)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -Command \"Get-SmbSession | Select-Object ClientComputerName,ClientUserName,SessionId,NumOpens | ConvertTo-Json -Compress\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = Process.Start(startInfo);
            // Both redirected streams are read asynchronously before waiting, so a full pipe
            // cannot block the child. Standard error is drained and ignored.
            var outputTask = process?.StandardOutput.ReadToEndAsync();
            _ = process?.StandardError.ReadToEndAsync();
            // A failed start, a wait longer than 5 seconds or a nonzero exit code all yield an
            // empty list with no error entry.
            if (process is null || outputTask is null || !process.WaitForExit(5_000) || process.ExitCode != 0)
            {
                return new List<RansomwareSmbSession>();
            }

            var output = outputTask.Result;
            if (string.IsNullOrWhiteSpace(output))
            {
                return new List<RansomwareSmbSession>();
            }

            var document = JsonSerializer.Deserialize<JsonElement>(output, JsonOptions.Default);
            // ConvertTo-Json emits a bare object for a single session, so a non-array result is
            // wrapped as one row.
            var rows = document.ValueKind == JsonValueKind.Array
                ? document.EnumerateArray().ToArray()
                : new[] { document };
            // At most 100 sessions are kept.
            return rows
                .Take(100)
                .Select(row => new RansomwareSmbSession
                {
                    ClientComputerName = GetJsonString(row, "ClientComputerName"),
                    ClientUserName = GetJsonString(row, "ClientUserName"),
                    SessionId = GetJsonLong(row, "SessionId"),
                    OpenFileCount = GetJsonLong(row, "NumOpens")
                })
                .ToList();
        }
        catch (Exception exception)
        {
            errors.Add("Ransomware beta SMB snapshot failed: " + exception.Message);
            return new List<RansomwareSmbSession>();
        }
    }

    private static string GetJsonString(JsonElement value, string name)
    {
        // A missing property gives an empty string. A non-string value gives its raw JSON text.
        return value.TryGetProperty(name, out var property) ? property.ToString() : string.Empty;
    }

    private static long GetJsonLong(JsonElement value, string name)
    {
        // A missing or non-integer value, or one outside the Int64 range, gives 0.
        return value.TryGetProperty(name, out var property) && property.TryGetInt64(out var result)
            ? result
            : 0L;
    }
}
