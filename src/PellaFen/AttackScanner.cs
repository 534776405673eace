/*
 * Collects failed-login evidence from the Security and Application event logs, IIS W3SVC logs, IIS
 * FTP logs and FileZilla logs, keeping entries at or after the start of the lookback window, and
 * turns it into one scan result with an alert state. Run loads the configuration and calls each
 * source scanner in turn with one shared attacks list and one shared errors list, so a failing
 * source adds a message instead of ending the scan. The events are then filtered by excluded IPs,
 * sorted, capped for reporting and grouped into top sources. The alert state comes from burst and
 * spray windows plus volume thresholds. A ransomware summary may raise that state, and
 * vulnerability correlation then produces the final state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using PellaFen.Configuration;
using System.Net;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace PellaFen;

[SupportedOSPlatform("windows")]
internal sealed class AttackScanner
{
    /// <summary>
    /// Used only when configuration.FtpRoots is empty; ScanIisFtpLogs looks under these roots for
    /// FTP* site folders.
    /// </summary>
    private static readonly string[] DefaultFtpRoots =
    [
        @"C:\inetpub\logs\LogFiles",
        @"D:\inetpub\logs\LogFiles"
    ];

    /// <summary>
    /// Used only when configuration.IisLogRoots is empty; these are the same paths as the FTP
    /// defaults, but ScanExchangeIisLogons searches them for W3SVC* folders.
    /// </summary>
    private static readonly string[] DefaultIisLogRoots =
    [
        @"C:\inetpub\logs\LogFiles",
        @"D:\inetpub\logs\LogFiles"
    ];

    /// <summary>
    /// Used only when configuration.FileZillaRoots is empty; the .log files directly inside each
    /// folder are read, without recursing into subfolders.
    /// </summary>
    private static readonly string[] DefaultFileZillaRoots =
    [
        @"C:\Program Files (x86)\FileZilla Server\Logs",
        @"D:\Program Files (x86)\FileZilla Server\Logs" 
    ];

    /// <summary>
    /// Pairs a state, which in this class is "ok", "warning" or "critical", with readable text;
    /// AlertPriority ranks any other state as 0.
    /// </summary>
    private sealed record AlertAssessment(string State, string Reason);

    public ScanResult Run(ScanOptions options)
    {
        var startedAtUtc = DateTimeOffset.UtcNow;
        var configuration = LoadConfiguration(options);
        var attacks = new List<AttackEvent>();
        var errors = new List<string>();

        // Every scanner compares its parsed timestamps against this one instant; with LookbackDays
        // 7, an event from 167 hours ago is kept and one from 169 hours ago is dropped.
        var since = DateTimeOffset.Now.AddDays(-options.LookbackDays);
        // The scanners run in sequence and only append, so events keep source order until the sort
        // below.
        ScanWindowsLogons(attacks, errors, since);
        ScanSqlLogons(attacks, errors, since);
        ScanExchangeLogons(attacks, errors, since);
        ScanExchangeIisLogons(attacks, errors, since, configuration);
        ScanIisFtpLogs(attacks, errors, since, configuration);
        ScanFileZillaLogs(attacks, errors, since, configuration);
        // The ransomware summary comes from the configuration, not from the login events, and only
        // affects the result through MergeRansomwareAssessment.
        var ransomwareBeta = RansomwareBetaDetector.Scan(configuration, errors);

        // Exclusion is an exact, case-insensitive match on the whole address text, so each
        // excluded entry has to equal the stored SourceIp.
        if (configuration.ExcludedIps.Count > 0)
        {
            attacks = attacks
                .Where(attack => !configuration.ExcludedIps.Contains(attack.SourceIp, StringComparer.OrdinalIgnoreCase))
                .ToList();
        }

        attacks.Sort((left, right) => left.Timestamp.CompareTo(right.Timestamp));

        var totalEvents = attacks.Count;
        // The configured cap is forced into 100..5000; for example, 50 becomes 100 and 20000
        // becomes 5000.
        var reportedEventLimit = Math.Clamp(configuration.MaxReportedEvents, 100, 5000);
        // Taking the newest events first and then re-sorting drops the oldest events when the list
        // is cut. With 6000 events and a limit of 5000, the newest 5000 are reported in ascending
        // order, and EventsTruncated becomes true.
        var reportedEvents = attacks
            .OrderByDescending(attack => attack.Timestamp)
            .Take(reportedEventLimit)
            .OrderBy(attack => attack.Timestamp)
            .ToList();

        // Groups use the exact SourceIp text; groups with equal counts are ordered by IP ignoring
        // case, and options.TopCount caps the list.
        var topSources = attacks
            .GroupBy(attack => attack.SourceIp)
            .Select(group => AggregatedAttack.FromGroup(group))
            .OrderByDescending(aggregate => aggregate.Count)
            .ThenBy(aggregate => aggregate.SourceIp, StringComparer.OrdinalIgnoreCase)
            .Take(options.TopCount)
            .ToList();

        // This count ignores case and feeds the unique-IP volume thresholds in
        // AssessAttackActivity.
        var uniqueIpCount = attacks.Select(attack => attack.SourceIp).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        var baseAssessment = AssessAttackActivity(attacks, uniqueIpCount, configuration);
        // A merge can only move the state to a higher priority, because a ransomware state with
        // equal or lower priority leaves the login state in place.
        var assessment = MergeRansomwareAssessment(baseAssessment, ransomwareBeta, configuration.RansomwareBetaAlertingEnabled);
        var alertState = assessment.State;
        var alertReason = assessment.Reason;
        // Without a CSV path, an empty summary is passed to Assess, so gating always receives a
        // summary object.
        var correlation = string.IsNullOrWhiteSpace(options.VulnerabilityCsvPath)
            ? VulnerabilityCorrelationSummary.Empty(string.Empty)
            : VulnerabilityCorrelation.LoadForMachine(Environment.MachineName, options.VulnerabilityCsvPath, errors);
        // The gated state becomes AlertState, while the state before correlation is kept as
        // BaseAlertState for comparison.
        var gatedAssessment = VulnerabilityCorrelation.Assess(alertState, attacks.Count, correlation, configuration);
        var generatedAtLocal = DateTimeOffset.Now;
        var generatedAtUtc = DateTimeOffset.UtcNow;

        // AlertReason keeps the login or ransomware reason only when the gating reason is exactly
        // "No CVE correlation applied."; any other gating reason replaces it.
        return new ScanResult
        {
            SchemaVersion = "2.0",
            MachineName = Environment.MachineName,
            NinjaOne = GetNinjaOneContext(options, errors),
            GeneratedAtLocal = generatedAtLocal,
            GeneratedAtUtc = generatedAtUtc,
            ClientVersion = BuildMetadata.Version,
            LookbackDays = options.LookbackDays,
            TotalEvents = totalEvents,
            ReportedEventCount = reportedEvents.Count,
            EventsTruncated = reportedEvents.Count < totalEvents,
            UniqueIpCount = uniqueIpCount,
            AlertState = gatedAssessment.FinalAlertState,
            AlertReason = gatedAssessment.CorrelationReason == "No CVE correlation applied."
                ? alertReason
                : gatedAssessment.CorrelationReason,
            BaseAlertState = alertState,
            BaseAlertReason = alertReason,
            VulnerabilityCorrelation = correlation,
            RansomwareBeta = ransomwareBeta,
            Runtime = new ScanRuntimeMetadata
            {
                StartedAtUtc = startedAtUtc,
                FinishedAtUtc = generatedAtUtc,
                UploadAttempted = false
            },
            Events = reportedEvents,
            TopSources = topSources,
            Errors = errors
        };
    }

    /// <summary>
    /// Each field prefers its environment variable and falls back to the persisted client
    /// configuration. If loading that configuration throws, the error is recorded and the fields
    /// come from the environment or are left empty.
    /// </summary>
    private static NinjaOneContext GetNinjaOneContext(ScanOptions options, List<string> errors)
    {
        ClientConfiguration? persisted = null;
        if (!string.IsNullOrWhiteSpace(options.ClientConfigPath))
        {
            try
            {
                persisted = ClientConfiguration.Load(options.ClientConfigPath);
            }
            catch (Exception exception)
            {
                errors.Add($"Could not load persisted NinjaOne context: {exception.Message}");
            }
        }

        return new NinjaOneContext
        {
            OrganizationId = ReadContextValue("NINJA_ORGANIZATION_ID", persisted?.NinjaOrganizationId),
            OrganizationName = ReadContextValue("NINJA_ORGANIZATION_NAME", persisted?.NinjaOrganizationName),
            MachineId = ReadContextValue("NINJA_AGENT_MACHINE_ID", persisted?.NinjaMachineId),
            NodeId = ReadContextValue("NINJA_AGENT_NODE_ID", persisted?.NinjaNodeId),
            LocationId = ReadContextValue("NINJA_LOCATION_ID", persisted?.NinjaLocationId),
            LocationName = ReadContextValue("NINJA_LOCATION_NAME", persisted?.NinjaLocationName)
        };
    }

    /// <summary>
    /// Example: an environment value of " 42 " gives "42"; if that value is blank and the persisted
    /// value is " Main ", the result is "Main"; if both are missing, the result is an empty string.
    /// </summary>
    private static string ReadContextValue(string environmentName, string? persistedValue)
    {
        var environmentValue = ReadEnvironmentVariable(environmentName);
        return !string.IsNullOrWhiteSpace(environmentValue)
            ? environmentValue
            : persistedValue?.Trim() ?? string.Empty;
    }

    private static string ReadEnvironmentVariable(string name)
    {
        return Environment.GetEnvironmentVariable(name)?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Without a config path, a default configuration is used; exceptions from Load are not caught
    /// here and propagate out of Run.
    /// </summary>
    private static ScannerConfiguration LoadConfiguration(ScanOptions options)
    {
        return string.IsNullOrWhiteSpace(options.ConfigPath)
            ? new ScannerConfiguration()
            : ScannerConfiguration.Load(options.ConfigPath);
    }

    /// <summary>
    /// For Security event 4625, the address is read from property 19 and the user name from
    /// property 5. Records whose address is blank or "-" are skipped before AddAttack.
    /// </summary>
    private static void ScanWindowsLogons(List<AttackEvent> attacks, List<string> errors, DateTimeOffset since)
    {
        // The XPath query selects by event ID only; the lookback filter is applied per record in
        // TryGetTimestamp, so the whole log is read.
        TryScanEventLog("Security", "*[System/EventID=4625]", errors, eventRecord =>
        {
            if (!TryGetTimestamp(eventRecord, since, out var timestamp))
            {
                return;
            }

            var sourceIp = ReadProperty(eventRecord, 19);
            if (string.IsNullOrWhiteSpace(sourceIp) || sourceIp == "-")
            {
                return;
            }

            AddAttack(
                attacks,
                new AttackEvent
                {
                    Timestamp = timestamp,
                    SourceIp = sourceIp,
                    Target = "Windows login",
                    Username = ReadProperty(eventRecord, 5, "[unknown]"),
                    Source = "Security",
                    InstanceId = 4625
                });
        });
    }

    /// <summary>
    /// For event 18456, the first IPv4 address found in the text of property 2 is used, and the
    /// user name comes from property 0.
    /// </summary>
    private static void ScanSqlLogons(List<AttackEvent> attacks, List<string> errors, DateTimeOffset since)
    {
        TryScanEventLog("Application", "*[System/EventID=18456]", errors, eventRecord =>
        {
            if (!TryGetTimestamp(eventRecord, since, out var timestamp))
            {
                return;
            }

            var sourceIp = ExtractIp(ReadProperty(eventRecord, 2));
            if (string.IsNullOrWhiteSpace(sourceIp))
            {
                return;
            }

            AddAttack(
                attacks,
                new AttackEvent
                {
                    Timestamp = timestamp,
                    SourceIp = sourceIp,
                    Target = "SQL Server",
                    Username = ReadProperty(eventRecord, 0, "[unknown]"),
                    Source = "Application",
                    InstanceId = 18456
                });
        });
    }

    /// <summary>
    /// For event 1035, property 3 is used directly as the address; values of four characters or
    /// fewer are dropped, and AddAttack still checks that the rest parse as IPs.
    /// </summary>
    private static void ScanExchangeLogons(List<AttackEvent> attacks, List<string> errors, DateTimeOffset since)
    {
        TryScanEventLog("Application", "*[System/EventID=1035]", errors, eventRecord =>
        {
            if (!TryGetTimestamp(eventRecord, since, out var timestamp))
            {
                return;
            }

            var sourceIp = ReadProperty(eventRecord, 3);
            if (string.IsNullOrWhiteSpace(sourceIp) || sourceIp.Length <= 4)
            {
                return;
            }

            AddAttack(
                attacks,
                new AttackEvent
                {
                    Timestamp = timestamp,
                    SourceIp = sourceIp,
                    Target = "Exchange",
                    Username = "[not logged]",
                    Source = "Application",
                    InstanceId = 1035
                });
        });
    }

    /// <summary>
    /// Files are selected by last write time and then passed whole to ExchangeIisLogParser with the
    /// cutoff. Its events go in through AddRange, so they skip the AddAttack IP check. An error on
    /// one file is recorded and the other files are still read; an error while listing a root stops
    /// only that root.
    /// </summary>
    private static void ScanExchangeIisLogons(List<AttackEvent> attacks, List<string> errors, DateTimeOffset since, ScannerConfiguration configuration)
    {
        var roots = configuration.IisLogRoots.Count > 0 ? configuration.IisLogRoots : [..DefaultIisLogRoots];

        foreach (var root in roots)
        {
            try
            {
                if (!Directory.Exists(root))
                {
                    continue;
                }

                foreach (var siteDirectory in Directory.GetDirectories(root, "W3SVC*"))
                {
                    // The comparison uses midnight of the cutoff's local date, so a file written
                    // at 09:00 is still read when the cutoff is 14:00 on that day.
                    foreach (var logFile in Directory.GetFiles(siteDirectory, "*.log").Where(path => File.GetLastWriteTime(path) >= since.LocalDateTime.Date))
                    {
                        try
                        {
                            attacks.AddRange(ExchangeIisLogParser.ParseLines(File.ReadLines(logFile), since));
                        }
                        catch (Exception exception)
                        {
                            errors.Add($"Exchange IIS log parse failed for {logFile}: {exception.Message}");
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                errors.Add($"Exchange IIS log scan failed for {root}: {exception.Message}");
            }
        }
    }

    /// <summary>
    /// Unlike the Exchange scan, this one does not filter files by write time; every .log file
    /// under FTP* folders is opened, and each line is filtered by timestamp.
    /// </summary>
    private static void ScanIisFtpLogs(List<AttackEvent> attacks, List<string> errors, DateTimeOffset since, ScannerConfiguration configuration)
    {
        var roots = configuration.FtpRoots.Count > 0 ? configuration.FtpRoots : [..DefaultFtpRoots];

        foreach (var root in roots)
        {
            try
            {
                if (!Directory.Exists(root))
                {
                    continue;
                }

                foreach (var directory in Directory.GetDirectories(root, "FTP*"))
                {
                    foreach (var logFile in Directory.GetFiles(directory, "*.log"))
                    {
                        ParseIisFtpLogFile(logFile, attacks, errors, since);
                    }
                }
            }
            catch (Exception exception)
            {
                errors.Add($"FTP scan failed for {root}: {exception.Message}");
            }
        }
    }

    /// <summary>
    /// Fields are read by position: 0 date, 1 time, 2 client IP, 6 command, 7 argument and 8
    /// status. lastUser holds the argument of the most recent USER line anywhere in the file, with
    /// no tracking per IP, and a failed PASS is attributed to it.
    /// </summary>
    private static void ParseIisFtpLogFile(string filePath, List<AttackEvent> attacks, List<string> errors, DateTimeOffset since)
    {
        var lastUser = "[unknown]";

        try
        {
            foreach (var rawLine in File.ReadLines(filePath))
            {
                if (string.IsNullOrWhiteSpace(rawLine) || rawLine.StartsWith('#'))
                {
                    continue;
                }

                // Lines with fewer than nine fields have no status code at index 8 and are
                // skipped.
                var parts = rawLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 9)
                {
                    continue;
                }

                // The date and time are assumed to be UTC and are converted to local time so they
                // can be compared with the cutoff.
                if (!DateTime.TryParse($"{parts[0]} {parts[1]}", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var timestampUtc))
                {
                    continue;
                }

                var timestamp = new DateTimeOffset(timestampUtc).ToLocalTime();
                // This check comes before the USER handling, so USER lines older than the cutoff
                // do not update lastUser.
                if (timestamp < since)
                {
                    continue;
                }

                var sourceIp = parts[2];
                var command = parts[6];
                var argument = parts[7];
                var responseCode = parts[8];

                if (string.Equals(command, "USER", StringComparison.OrdinalIgnoreCase))
                {
                    lastUser = argument;
                    continue;
                }

                if (!string.Equals(command, "PASS", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // 230 is the FTP reply for a successful login; a PASS line with any other status
                // counts as a failed attempt.
                if (string.Equals(responseCode, "230", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                AddAttack(
                    attacks,
                    new AttackEvent
                    {
                        Timestamp = timestamp,
                        SourceIp = sourceIp,
                        Target = "FTP login",
                        Username = lastUser,
                        Source = "IIS FTP",
                        InstanceId = -1
                    });
            }
        }
        catch (Exception exception)
        {
            errors.Add($"FTP log parse failed for {filePath}: {exception.Message}");
        }
    }

    private static void ScanFileZillaLogs(List<AttackEvent> attacks, List<string> errors, DateTimeOffset since, ScannerConfiguration configuration)
    {
        var roots = configuration.FileZillaRoots.Count > 0 ? configuration.FileZillaRoots : [..DefaultFileZillaRoots];

        foreach (var root in roots)
        {
            try
            {
                if (!Directory.Exists(root))
                {
                    continue;
                }

                foreach (var logFile in Directory.GetFiles(root, "*.log"))
                {
                    ParseFileZillaLogFile(logFile, attacks, errors, since);
                }
            }
            catch (Exception exception)
            {
                errors.Add($"FileZilla scan failed for {root}: {exception.Message}");
            }
        }
    }

    private static void ParseFileZillaLogFile(string filePath, List<AttackEvent> attacks, List<string> errors, DateTimeOffset since)
    {
        var lastUser = "[unknown]";

        try
        {
            foreach (var rawLine in File.ReadLines(filePath))
            {
                if (string.IsNullOrWhiteSpace(rawLine))
                {
                    continue;
                }

                var closingParen = rawLine.IndexOf(')');
                if (closingParen < 0)
                {
                    continue;
                }

                var remainder = rawLine[(closingParen + 1)..];
                var separatorIndex = remainder.IndexOf('-');
                if (separatorIndex < 0)
                {
                    continue;
                }

                var timestampText = remainder[..separatorIndex].Trim();
                remainder = remainder[(separatorIndex + 1)..].TrimStart();

                if (!DateTime.TryParse(timestampText, CultureInfo.InvariantCulture, DateTimeStyles.None, out var timestampLocal))
                {
                    continue;
                }

                // The timestamp is parsed without style flags and has no offset, so the
                // DateTimeOffset constructor treats it as machine-local time.
                var timestamp = new DateTimeOffset(timestampLocal);
                if (timestamp < since)
                {
                    continue;
                }

                // The "(not logged in)" marker is itself in parentheses, so the text is cut after
                // its ')' before the address parentheses are searched. If that ')' is the last
                // character, the text is left as it is.
                if (remainder.Contains("(not logged in)", StringComparison.OrdinalIgnoreCase))
                {
                    var secondClose = remainder.IndexOf(')');
                    if (secondClose >= 0 && secondClose + 1 < remainder.Length)
                    {
                        remainder = remainder[(secondClose + 1)..];
                    }
                }

                var ipStart = remainder.IndexOf('(');
                var ipEnd = remainder.IndexOf(')');
                if (ipStart < 0 || ipEnd <= ipStart)
                {
                    continue;
                }

                var sourceIp = remainder[(ipStart + 1)..ipEnd].Trim();
                var message = remainder[(ipEnd + 1)..].Trim();

                // A failure is found by phrase and attributed to the last USER seen earlier in the
                // file, or "[unknown]" if none was seen.
                if (message.Contains("password incorrect", StringComparison.OrdinalIgnoreCase))
                {
                    AddAttack(
                        attacks,
                        new AttackEvent
                        {
                            Timestamp = timestamp,
                            SourceIp = sourceIp,
                            Target = "FileZilla FTP login",
                            Username = lastUser,
                            Source = "FileZilla",
                            InstanceId = -1
                        });
                    continue;
                }

                // A line such as "> USER ftpuser" sets lastUser to "ftpuser"; the offset 6 skips
                // the five characters of "> USER" and the following space is trimmed off.
                var userIndex = message.IndexOf("> USER", StringComparison.OrdinalIgnoreCase);
                if (userIndex >= 0)
                {
                    lastUser = message[(userIndex + 6)..].Trim();
                }
            }
        }
        catch (Exception exception)
        {
            errors.Add($"FileZilla log parse failed for {filePath}: {exception.Message}");
        }
    }

    /// <summary>
    /// Any exception, such as a missing log, denied access or a bad query, becomes one error entry.
    /// Events added before the failure stay in the list. Each record is disposed after the
    /// callback, so the callback must not keep it.
    /// </summary>
    private static void TryScanEventLog(string logName, string query, List<string> errors, Action<EventRecord> processRecord)
    {
        try
        {
            var eventQuery = new EventLogQuery(logName, PathType.LogName, query);
            using var reader = new EventLogReader(eventQuery);

            // ReadEvent returns null once the query is exhausted, which ends the loop.
            for (var eventRecord = reader.ReadEvent(); eventRecord is not null; eventRecord = reader.ReadEvent())
            {
                using (eventRecord)
                {
                    processRecord(eventRecord);
                }
            }
        }
        catch (Exception exception)
        {
            errors.Add($"Event log scan failed for {logName} ({query}): {exception.Message}");
        }
    }

    /// <summary>
    /// Returns false both for records without TimeCreated and for records older than the cutoff;
    /// callers treat both cases the same way.
    /// </summary>
    private static bool TryGetTimestamp(EventRecord eventRecord, DateTimeOffset since, out DateTimeOffset timestamp)
    {
        if (!eventRecord.TimeCreated.HasValue)
        {
            timestamp = default;
            return false;
        }

        timestamp = new DateTimeOffset(eventRecord.TimeCreated.Value);
        return timestamp >= since;
    }

    /// <summary>
    /// An index out of range or a null value gives the fallback, so missing properties never throw;
    /// a value of only whitespace trims to an empty string, not to the fallback.
    /// </summary>
    private static string ReadProperty(EventRecord eventRecord, int index, string fallback = "")
    {
        if (index < 0 || index >= eventRecord.Properties.Count)
        {
            return fallback;
        }

        return eventRecord.Properties[index].Value?.ToString()?.Trim() ?? fallback;
    }

    /// <summary>
    /// This is the final gate for every source except the Exchange IIS parser. Entries are added
    /// only if their address parses as an IP, and the address is stored trimmed.
    /// </summary>
    private static void AddAttack(List<AttackEvent> attacks, AttackEvent attack)
    {
        if (string.IsNullOrWhiteSpace(attack.SourceIp))
        {
            return;
        }

        if (!LooksLikeIpAddress(attack.SourceIp))
        {
            return;
        }

        attacks.Add(attack with { SourceIp = attack.SourceIp.Trim() });
    }

    private static string ExtractIp(string input)
    {
        var match = Regex.Match(input, @"\b(?:\d{1,3}\.){3}\d{1,3}\b");
        return match.Success ? match.Value : string.Empty;
    }

    private static bool LooksLikeIpAddress(string input)
    {
        return IPAddress.TryParse(input, out _);
    }

    /// <summary>
    /// Patterns are checked before volume, and critical before warning. The burst count groups by
    /// (IP, user, target); the spray count groups by IP and counts distinct user names in the
    /// window. Volume thresholds are raised to at least the related pattern settings; for example,
    /// WarningEventThreshold 10 with WarningLoginBurstCount 8 gives a warningEvents value of 16.
    /// </summary>
    private static AlertAssessment AssessAttackActivity(IReadOnlyList<AttackEvent> attacks, int uniqueIpCount, ScannerConfiguration configuration)
    {
        if (attacks.Count == 0)
        {
            return new AlertAssessment("ok", "No failed login activity observed.");
        }

        var window = TimeSpan.FromMinutes(configuration.LoginBurstWindowMinutes);
        // Each group is sorted by time, because the sliding-window helpers need ascending
        // timestamps.
        var peakHostBurst = attacks
            .GroupBy(attack => (attack.SourceIp, attack.Username, attack.Target))
            .Select(group => GetPeakEventCount(group.OrderBy(attack => attack.Timestamp).ToList(), window))
            .DefaultIfEmpty(0)
            .Max();

        var peakSourceAccounts = attacks
            .GroupBy(attack => attack.SourceIp)
            .Select(group => GetPeakDistinctAccountCount(group.OrderBy(attack => attack.Timestamp).ToList(), window))
            .DefaultIfEmpty(0)
            .Max();

        if (peakHostBurst >= configuration.CriticalLoginBurstCount || peakSourceAccounts >= configuration.CriticalSprayAccountCount)
        {
            return new AlertAssessment(
                "critical",
                $"High-confidence login attack pattern: burst={peakHostBurst}, sprayed accounts={peakSourceAccounts}, window={configuration.LoginBurstWindowMinutes}m.");
        }

        if (peakHostBurst >= configuration.WarningLoginBurstCount || peakSourceAccounts >= configuration.WarningSprayAccountCount)
        {
            return new AlertAssessment(
                "warning",
                $"Suspicious login pattern: burst={peakHostBurst}, sprayed accounts={peakSourceAccounts}, window={configuration.LoginBurstWindowMinutes}m.");
        }

        var criticalEvents = Math.Max(configuration.CriticalEventThreshold, configuration.CriticalLoginBurstCount);
        var criticalIps = Math.Max(configuration.CriticalUniqueIpThreshold, configuration.CriticalSprayAccountCount);
        var warningEvents = Math.Max(configuration.WarningEventThreshold, configuration.WarningLoginBurstCount * 2);
        var warningIps = Math.Max(configuration.WarningUniqueIpThreshold, configuration.WarningSprayAccountCount);

        if (attacks.Count >= criticalEvents || uniqueIpCount >= criticalIps)
        {
            return new AlertAssessment(
                "critical",
                $"Critical volume threshold reached: events={attacks.Count}, unique IPs={uniqueIpCount}.");
        }

        if (attacks.Count >= warningEvents || uniqueIpCount >= warningIps)
        {
            return new AlertAssessment(
                "warning",
                $"Elevated failed-login volume: events={attacks.Count}, unique IPs={uniqueIpCount}.");
        }

        return new AlertAssessment(
            "ok",
            $"Low-volume login errors observed: events={attacks.Count}, unique IPs={uniqueIpCount}; no burst or password-spraying pattern detected.");
    }

    /// <summary>
    /// When the policy allows a merge, the reason is always the two texts joined, even if the state
    /// stays the same.
    /// </summary>
    private static AlertAssessment MergeRansomwareAssessment(
        AlertAssessment loginAssessment,
        RansomwareBetaSummary? ransomwareBeta,
        bool ransomwareAlertingEnabled)
    {
        if (!RansomwareAlertPolicy.CanElevate(ransomwareBeta, ransomwareAlertingEnabled))
        {
            return loginAssessment;
        }

        var loginPriority = AlertPriority(loginAssessment.State);
        // The null-forgiving operator relies on CanElevate returning false for a null summary; on
        // equal priority, the login state is kept.
        var mergedState = AlertPriority(ransomwareBeta!.State) > loginPriority
            ? ransomwareBeta.State
            : loginAssessment.State;
        var reason = loginAssessment.Reason + " " + ransomwareBeta.Reason;

        return new AlertAssessment(mergedState, reason);
    }

    private static int AlertPriority(string state)
    {
        return state switch
        {
            "critical" => 2,
            "warning" => 1,
            _ => 0
        };
    }

    /// <summary>
    /// Two pointers move over time-sorted events, and a gap exactly equal to the window stays
    /// inside it. With a 5-minute window and events at minutes 0, 2, 4 and 9, the peak is 3 (0, 2,
    /// 4); at minute 9 the window keeps only 4 and 9.
    /// </summary>
    private static int GetPeakEventCount(IReadOnlyList<AttackEvent> events, TimeSpan window)
    {
        var start = 0;
        var peak = 0;

        for (var end = 0; end < events.Count; end++)
        {
            // This loop stops at the latest when start reaches end, because the difference is then
            // zero.
            while (events[end].Timestamp - events[start].Timestamp > window)
            {
                start++;
            }

            peak = Math.Max(peak, end - start + 1);
        }

        return peak;
    }

    /// <summary>
    /// counts holds how many events each user name has inside the current window, ignoring case.
    /// Names are removed when they reach zero, so counts.Count is the number of distinct accounts.
    /// For example, users a, b, a and c within the window give 3.
    /// </summary>
    private static int GetPeakDistinctAccountCount(IReadOnlyList<AttackEvent> events, TimeSpan window)
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var start = 0;
        var peak = 0;

        for (var end = 0; end < events.Count; end++)
        {
            // The new event is counted before the window shrinks, so start can reach end without
            // emptying the dictionary.
            counts[events[end].Username] = counts.GetValueOrDefault(events[end].Username) + 1;

            while (events[end].Timestamp - events[start].Timestamp > window)
            {
                var username = events[start].Username;
                counts[username]--;
                if (counts[username] == 0)
                {
                    counts.Remove(username);
                }

                start++;
            }

            peak = Math.Max(peak, counts.Count);
        }

        return peak;
    }
}
