/*
 * Counts file deletes and writes that the Windows Security log records as event 4663 within a
 * recent time window, and turns high counts into a ransomware warning. Scan reads matching records
 * up to a cap and keeps each file event whose access mask has a delete or write bit. It merges
 * them with activities saved in a JSON state file by earlier scans, then builds totals and
 * per-process counts. CreateSignal compares those totals with the configured warning and critical
 * thresholds. The state file keeps the highest Security record id seen, so records read again in a
 * later scan are not added twice.
 */
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Xml.Linq;

namespace PellaFen;

[SupportedOSPlatform("windows")]
internal static class RansomwareFileChurnDetector
{
    private const uint DeleteAccessMask = 0x00010000;
    /// <summary>
    /// An event counts as a write when any of these bits is set in its access mask; one event can
    /// count as both a delete and a write.
    /// </summary>
    private const uint FileWriteAccessMask = 0x00000002 | 0x00000004 | 0x00000010 | 0x00000040 | 0x00000100;
    private const string StateFileName = "ransomware-file-churn.json";

    public static RansomwareFileChurnSummary Scan(ScannerConfiguration configuration, List<string> errors)
    {
        if (!configuration.RansomwareFileChurnEnabled)
        {
            return new RansomwareFileChurnSummary();
        }

        // Out-of-range settings are pulled back inside fixed bounds, so a window of 0 becomes 1
        // minute and an event cap of 50 becomes 100.
        var windowMinutes = Math.Clamp(configuration.RansomwareFileChurnWindowMinutes, 1, 60);
        var maxEvents = Math.Clamp(configuration.RansomwareFileChurnMaxAuditEvents, 100, 20000);
        var windowStart = DateTimeOffset.UtcNow.AddMinutes(-windowMinutes);
        var observed = new List<FileAuditActivity>();
        var queryTruncated = false;

        try
        {
            // This is measured from a second UtcNow reading, so it comes out a little over
            // windowMinutes × 60000. For a 10-minute window that is just over 600000 ms, the age
            // limit that timediff(@SystemTime) applies in the XPath filter.
            var millisecondsBack = Math.Max(1, (long) (DateTimeOffset.UtcNow - windowStart).TotalMilliseconds);
            var query = $"*[System[(EventID=4663) and TimeCreated[timediff(@SystemTime) <= {millisecondsBack}]]]";
            using var reader = new EventLogReader(new EventLogQuery("Security", PathType.LogName, query));
            var scanned = 0;
            for (var record = reader.ReadEvent(); record != null; record = reader.ReadEvent())
            {
                using (record)
                {
                    scanned++;
                    // The cap counts every record read, including those TryCreateActivity rejects.
                    // With a cap of 100, the 101st record stops the loop and marks the result
                    // truncated.
                    if (scanned > maxEvents)
                    {
                        queryTruncated = true;
                        break;
                    }

                    if (TryCreateActivity(record, configuration, out var activity))
                    {
                        // TryCreateActivity always sets activity to a non-null value when it
                        // returns true.
                        observed.Add(activity!);
                    }
                }
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            errors.Add($"Ransomware file churn cannot read the Security log: {ex.Message}");
            return Unavailable(windowMinutes);
        }
        catch (EventLogNotFoundException)
        {
            // A missing Security log gives an unavailable summary without adding an error.
            return Unavailable(windowMinutes);
        }
        catch (Exception ex)
        {
            errors.Add($"Ransomware file churn query failed: {ex.Message}");
            return Unavailable(windowMinutes);
        }

        // A truncated read skips the state file entirely. The partial batch is not saved and does
        // not move LastSecurityRecordId forward.
        var activities = queryTruncated ? observed : MergeWithState(observed, windowStart, errors);
        return BuildSummary(activities, windowMinutes, queryTruncated);
    }

    public static RansomwareSignal? CreateSignal(RansomwareFileChurnSummary summary, ScannerConfiguration configuration)
    {
        if (!summary.Enabled || !summary.DataAvailable)
        {
            return null;
        }

        var deleteThreshold = Math.Max(1, configuration.RansomwareFileChurnWarningDeleteCount);
        var writeThreshold = Math.Max(1, configuration.RansomwareFileChurnWarningWriteCount);
        // Critical thresholds are raised to at least the warning ones, so a critical result always
        // also meets the warning test. For example, warning 50 with critical 20 gives an effective
        // critical threshold of 50.
        var criticalDeleteThreshold = Math.Max(deleteThreshold, configuration.RansomwareFileChurnCriticalDeleteCount);
        var criticalWriteThreshold = Math.Max(writeThreshold, configuration.RansomwareFileChurnCriticalWriteCount);
        // Both tests need deletes and writes to reach their thresholds together; a high count of
        // only one kind produces no signal.
        var critical = summary.DeleteOperationCount >= criticalDeleteThreshold &&
                       summary.WriteOperationCount >= criticalWriteThreshold;
        var warning = summary.DeleteOperationCount >= deleteThreshold &&
                      summary.WriteOperationCount >= writeThreshold;
        if (!warning)
        {
            return null;
        }

        var topProcess = summary.TopProcesses.FirstOrDefault();
        return new RansomwareSignal
        {
            Timestamp = DateTimeOffset.Now,
            Category = critical ? "file-churn-critical" : "file-churn",
            Confidence = critical ? "medium" : "low",
            Process = topProcess?.Process ?? "[multiple]",
            Source = "Security file audit",
            EventId = 4663,
            Evidence = $"delete={summary.DeleteOperationCount}; write={summary.WriteOperationCount}; processes={summary.DistinctProcessCount}; window={summary.WindowMinutes}m"
        };
    }

    /// <summary>
    /// Marks the feature as enabled but leaves DataAvailable unset, unlike BuildSummary, which sets
    /// it to true.
    /// </summary>
    private static RansomwareFileChurnSummary Unavailable(int windowMinutes)
    {
        return new RansomwareFileChurnSummary
        {
            Enabled = true,
            WindowMinutes = windowMinutes
        };
    }

    private static bool TryCreateActivity(EventRecord record, ScannerConfiguration configuration, out FileAuditActivity? activity)
    {
        activity = null;
        if (record.TimeCreated == null)
        {
            return false;
        }

        var dataValues = ReadEventData(record);
        if (!dataValues.TryGetValue("ObjectType", out var objectType) ||
            !string.Equals(objectType, "File", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!dataValues.TryGetValue("AccessMask", out var accessMaskText) ||
            !TryParseAccessMask(accessMaskText, out var accessMask))
        {
            return false;
        }

        var isDelete = (accessMask & DeleteAccessMask) != 0;
        var isWrite = (accessMask & FileWriteAccessMask) != 0;
        if (!isDelete && !isWrite)
        {
            return false;
        }

        // Backslashes become slashes before GetFileName, so only the last path segment is kept.
        // For example, C:\Windows\explorer.exe becomes explorer.exe, and excluded-process names
        // are matched against that bare name.
        var process = dataValues.TryGetValue("ProcessName", out var processName)
            ? Path.GetFileName(processName.Trim().Replace('\\', '/'))
            : string.Empty;
        if (string.IsNullOrWhiteSpace(process))
        {
            process = "[unknown]";
        }

        if (configuration.RansomwareExcludedProcesses.Any(item => string.Equals(item, process, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        activity = new FileAuditActivity
        {
            Timestamp = new DateTimeOffset(record.TimeCreated.Value).ToUniversalTime(),
            RecordId = record.RecordId ?? 0,
            Process = process,
            IsDelete = isDelete,
            IsWrite = isWrite
        };
        return true;
    }

    /// <summary>
    /// ToDictionary throws if two Data elements share a name under case-insensitive comparison.
    /// That exception reaches the general catch in Scan, and the whole scan is reported as
    /// unavailable.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadEventData(EventRecord record)
    {
        var document = XDocument.Parse(record.ToXml());
        return document.Descendants()
            .Where(element => element.Name.LocalName == "Data")
            .Where(element => element.Attribute("Name") != null)
            .ToDictionary(
                element => element.Attribute("Name")!.Value,
                element => element.Value.Trim(),
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Text starting with 0x is parsed as hex after the prefix is removed, so 0x10000 gives 65536.
    /// Any other text is parsed as a plain decimal integer.
    /// </summary>
    private static bool TryParseAccessMask(string value, out uint result)
    {
        var normalized = value.Trim();
        var styles = NumberStyles.Integer;
        if (normalized.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[2..];
            styles = NumberStyles.AllowHexSpecifier;
        }

        return uint.TryParse(normalized, styles, CultureInfo.InvariantCulture, out result);
    }

    private static List<FileAuditActivity> MergeWithState(List<FileAuditActivity> observed, DateTimeOffset windowStart, List<string> errors)
    {
        var stored = LoadState(errors);
        var maxRecordId = observed.Count == 0 ? 0 : observed.Max(activity => activity.RecordId);
        // If the newest observed id is below the saved one, the log has probably been cleared or
        // restarted its numbering. In that case the saved activities and the saved id are dropped.
        var reset = stored.LastSecurityRecordId > 0 && maxRecordId > 0 && maxRecordId < stored.LastSecurityRecordId;
        var newObserved = reset
            ? observed
            : observed.Where(activity => activity.RecordId == 0 || activity.RecordId > stored.LastSecurityRecordId);
        var activities = (reset ? new List<FileAuditActivity>() : stored.Activities)
            .Concat(newObserved)
            .Where(activity => activity.Timestamp >= windowStart)
            .GroupBy(activity => activity.RecordId > 0
                ? activity.RecordId.ToString(CultureInfo.InvariantCulture)
                : $"{activity.Timestamp:O}|{activity.Process}|{activity.IsDelete}|{activity.IsWrite}")
            .Select(group => group.First())
            .OrderBy(activity => activity.Timestamp)
            .ToList();

        SaveState(new FileChurnState
        {
            LastSecurityRecordId = reset ? maxRecordId : Math.Max(stored.LastSecurityRecordId, maxRecordId),
            Activities = activities
        }, errors);
        return activities;
    }

    private static RansomwareFileChurnSummary BuildSummary(List<FileAuditActivity> activities, int windowMinutes, bool isTruncated)
    {
        // Keeps at most five processes, ranked by deletes plus writes, with ties ordered by name.
        // CreateSignal takes the first of these as the reported process.
        var processes = activities
            .GroupBy(activity => activity.Process, StringComparer.OrdinalIgnoreCase)
            .Select(group => new RansomwareFileChurnProcess
            {
                Process = group.Key,
                DeleteOperationCount = group.Count(activity => activity.IsDelete),
                WriteOperationCount = group.Count(activity => activity.IsWrite)
            })
            .OrderByDescending(process => process.DeleteOperationCount + process.WriteOperationCount)
            .ThenBy(process => process.Process, StringComparer.OrdinalIgnoreCase)
            .Take(5)
            .ToList();

        return new RansomwareFileChurnSummary
        {
            Enabled = true,
            DataAvailable = true,
            IsTruncated = isTruncated,
            WindowMinutes = windowMinutes,
            FileOperationCount = activities.Count,
            DeleteOperationCount = activities.Count(activity => activity.IsDelete),
            WriteOperationCount = activities.Count(activity => activity.IsWrite),
            DistinctProcessCount = activities.Select(activity => activity.Process).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
            TopProcesses = processes
        };
    }

    private static FileChurnState LoadState(List<string> errors)
    {
        var path = GetStatePath();
        if (!File.Exists(path))
        {
            return new FileChurnState();
        }

        try
        {
            return JsonSerializer.Deserialize<FileChurnState>(File.ReadAllText(path), JsonOptions.Default) ?? new FileChurnState();
        }
        catch (Exception ex)
        {
            // Unreadable or invalid JSON falls back to an empty state, and the next save replaces
            // that file.
            errors.Add($"Ransomware file churn state could not be read: {ex.Message}");
            return new FileChurnState();
        }
    }

    private static void SaveState(FileChurnState state, List<string> errors)
    {
        try
        {
            var path = GetStatePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a temporary file and then moving it over the target means the state file
            // is replaced in one step rather than left half-written. A failure is only added to
            // errors.
            var tempPath = path + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(state, JsonOptions.Default));
            File.Move(tempPath, path, true);
        }
        catch (Exception ex)
        {
            errors.Add($"Ransomware file churn state could not be saved: {ex.Message}");
        }
    }

    private static string GetStatePath()
    {
        // The state lives under the machine-wide common application data folder, so every account
        // that runs the scan shares it.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelvaLin", "state", StateFileName);
    }

    /// <summary>
    /// This is the shape serialized to the state file: the highest Security record id seen and the
    /// activities still inside the window.
    /// </summary>
    private sealed record FileChurnState
    {
        public long LastSecurityRecordId { get; init; }
        public List<FileAuditActivity> Activities { get; init; } = new();
    }

    private sealed record FileAuditActivity
    {
        public DateTimeOffset Timestamp { get; init; }
        /// <summary>
        /// A value of 0 means the event had no record id.
        /// </summary>
        public long RecordId { get; init; }
        public string Process { get; init; } = string.Empty;
        public bool IsDelete { get; init; }
        public bool IsWrite { get; init; }
    }
}
