/*
 * Tests that feed Windows event-log XML exports through the scanner and the ransomware detectors,
 * then check the logins, signals, sensors and alert levels that come back. The constructor points
 * EVENTLOG_EXPORT_DIR at a temporary folder, puts the repository's stubs/bin first on PATH and
 * clears the file-churn state file. Dispose undoes all three. Helpers build events, and
 * WriteExport saves them under a log name, so each test lists only the events it needs.
 */
using PellaFen;

namespace PellaFen.Tests;

public sealed class EventLogTests : IDisposable
{
    /// <summary>
    /// File-churn state kept under the common application-data folder. It is deleted before and
    /// after each test so one churn run never counts another's leftovers, and the churn test checks
    /// that a scan recreates it.
    /// </summary>
    private static readonly string ChurnStatePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelvaLin", "state", "ransomware-file-churn.json");
    private readonly string root = Directory.CreateTempSubdirectory("pellafen-events-").FullName;
    /// <summary>
    /// PATH as it was before the constructor changed it, restored in Dispose.
    /// </summary>
    private readonly string? path = Environment.GetEnvironmentVariable("PATH");

    public EventLogTests()
    {
        // Walks up from the test binary folder to the one holding PellaFen.slnx, so the stubs/bin
        // path below resolves however deep the build output sits.
        var repository = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repository, "PellaFen.slnx")))
        {
            repository = Path.GetDirectoryName(repository)!;
        }

        Environment.SetEnvironmentVariable("EVENTLOG_EXPORT_DIR", root);
        Environment.SetEnvironmentVariable("PATH", Path.Combine(repository, "stubs", "bin") + Path.PathSeparator + path);
        // The parent folder must exist first, because File.Delete throws for a missing directory
        // but not for a missing file.
        Directory.CreateDirectory(Path.GetDirectoryName(ChurnStatePath)!);
        File.Delete(ChurnStatePath);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("EVENTLOG_EXPORT_DIR", null);
        Environment.SetEnvironmentVariable("SMB_SESSIONS_FILE", null);
        Environment.SetEnvironmentVariable("PATH", path);
        File.Delete(ChurnStatePath);
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Unnamed Data elements, so readers pick values by position: Data("a", "b") gives
    /// &lt;Data&gt;a&lt;/Data&gt;&lt;Data&gt;b&lt;/Data&gt;.
    /// </summary>
    private static string Data(params string[] values) => string.Concat(values.Select(value => $"<Data>{value}</Data>"));

    /// <summary>
    /// The round-trip O format keeps the UTC time exact. A message, when given, goes after
    /// EventData and carries the RenderingInfo text of script-block events.
    /// </summary>
    private static string Event(int id, long recordId, DateTime utc, string data, string message = "") =>
        $"<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'><System><EventID>{id}</EventID><TimeCreated SystemTime='{utc:O}'/>" +
        $"<EventRecordID>{recordId}</EventRecordID></System><EventData>{data}</EventData>{message}</Event>";

    /// <summary>
    /// Process-creation event, one minute old, with nine positional values. The sixth is the image
    /// built from the first word, so "wevtutil cl Security" gives C:\Windows\System32\wevtutil.exe,
    /// and the ninth is the full command line.
    /// </summary>
    private static string ProcessEvent(long recordId, string commandLine) =>
        Event(4688, recordId, DateTime.UtcNow.AddMinutes(-1), Data("S-1-5-18", "svc", "CORP", "0x1", "0x2", @"C:\Windows\System32\" + commandLine.Split(' ')[0] + ".exe", "%%1936", "0x3", commandLine));

    private static string FileEvent(long recordId, string accessMask, string process, string objectType = "File") =>
        Event(4663, recordId, DateTime.UtcNow.AddMinutes(-1), $"<Data Name='ObjectType'>{objectType}</Data><Data Name='AccessMask'>{accessMask}</Data><Data Name='ProcessName'>{process}</Data>");

    /// <summary>
    /// A slash cannot appear in a file name, so Microsoft-Windows-PowerShell/Operational is saved
    /// as Microsoft-Windows-PowerShell%4Operational.xml.
    /// </summary>
    private void WriteExport(string logName, params string[] events) =>
        File.WriteAllText(Path.Combine(root, logName.Replace("/", "%4") + ".xml"), $"<Events>{string.Concat(events)}</Events>");

    private ScanResult Scan(string configJson)
    {
        var config = Path.Combine(root, "config.json");
        File.WriteAllText(config, configJson);
        return new AttackScanner().Run(ScanOptions.Parse(["--config", config, "--lookback-days", "7"]));
    }

    [Fact]
    public void Scan_ReportsWindowsSqlAndExchangeLoginFailures()
    {
        // Logon failure with the user as the sixth value and the IP as the twentieth, every other
        // slot a dash.
        string Logon(long recordId, DateTime utc, string user, string ip) =>
            Event(4625, recordId, utc, Data([.. Enumerable.Repeat("-", 5), user, .. Enumerable.Repeat("-", 13), ip, "0"]));
        // Record 2 lies outside the seven-day lookback and record 3 has no IP, so only the
        // administrator failure is expected.
        WriteExport("Security",
            Logon(1, DateTime.UtcNow.AddHours(-2), "administrator", "203.0.113.50"),
            Logon(2, DateTime.UtcNow.AddDays(-8), "old", "203.0.113.51"),
            Logon(3, DateTime.UtcNow.AddHours(-1), "nobody", "-"));
        // The SQL Server 18456 event gives its IP inside a bracketed CLIENT text. The Exchange
        // 1035 event has no user, shown as [not logged].
        WriteExport("Application",
            Event(18456, 1, DateTime.UtcNow.AddHours(-1), Data("sa", "Reason: Password did not match.", "[CLIENT: 198.51.100.99]")),
            Event(1035, 2, DateTime.UtcNow.AddMinutes(-30), Data("LogonDenied", "Default Frontend", "Login", "192.0.2.77")));

        var result = Scan("{}");

        Assert.Empty(result.Errors);
        Assert.Equal(
            ["Windows login administrator 203.0.113.50", "SQL Server sa 198.51.100.99", "Exchange [not logged] 192.0.2.77"],
            result.Events.Select(e => $"{e.Target} {e.Username} {e.SourceIp}"));
    }

    [Fact]
    public void RansomwareBeta_FlagsSignalsCapturesSmbSessionsAndRaisesTheAlert()
    {
        WriteExport("Security", ProcessEvent(1, "vssadmin delete shadows /all /quiet"), ProcessEvent(2, "wevtutil cl Security"));
        // Script block querying shadow copies, a minute older than the process events, and first
        // in the expected signal list.
        WriteExport("Microsoft-Windows-PowerShell/Operational", Event(4104, 1, DateTime.UtcNow.AddMinutes(-2), Data("1", "1", "ignored"),
            "<RenderingInfo><Message>Creating Scriptblock text (1 of 1): Get-CimInstance Win32_ShadowCopy</Message></RenderingInfo>"));
        var sessions = Path.Combine(root, "smb.json");
        File.WriteAllText(sessions, """{"ClientComputerName":"\\\\192.0.2.44","ClientUserName":"CORP\\mallory","SessionId":7,"NumOpens":42}""");
        Environment.SetEnvironmentVariable("SMB_SESSIONS_FILE", sessions);

        var result = Scan("""{ "RansomwareBetaAlertingEnabled": true }""");

        var beta = result.RansomwareBeta;
        // With beta alerting on, the detector's critical state becomes the scan's alert state, and
        // the scan's reason ends with the detector's reason.
        Assert.Equal(("critical", "critical"), (beta.State, result.AlertState));
        Assert.EndsWith(beta.Reason, result.AlertReason);
        Assert.Equal(
            ["shadow-copy-access powershell", "shadow-copy-deletion vssadmin.exe", "event-log-clearing wevtutil.exe"],
            beta.Signals.Select(s => $"{s.Category} {s.Process}"));
        // Sensors 4688 and 4104 saw events, and Sysmon is not installed. File audit is disabled
        // because file churn is not switched on in this config.
        Assert.Equal(
            ["security-process-4688 available 2", "powershell-script-block-4104 available 1", "sysmon-process-1 not-installed 0", "security-file-audit-4663 disabled 0"],
            beta.Sensors.Select(s => $"{s.Name} {s.State} {s.EventCount}"));
        Assert.Equal(("CORP\\mallory", 42L), (beta.SmbSessions.Single().ClientUserName, beta.SmbSessions.Single().OpenFileCount));
    }

    [Theory]
    [InlineData("ok", "", "notepad readme.txt")]
    [InlineData("hint", "shadow-copy-access", "powershell Get-WmiObject Win32_ShadowCopy")]
    [InlineData("warning", "shadow-copy-deletion", "wmic shadowcopy delete")]
    [InlineData("warning", "backup-catalog-deletion", "wbadmin delete catalog -quiet")]
    [InlineData("warning", "recovery-disable", "bcdedit /set {default} recoveryenabled no")]
    [InlineData("warning", "event-log-clearing", "wevtutil cl System")]
    [InlineData("warning", "shadow-copy-access shadow-copy-access", "powershell Get-WmiObject Win32_ShadowCopy", "pwsh Get-CimInstance Win32_ShadowCopy")]
    [InlineData("hint", "shadow-copy-access", "powershell Get-WmiObject Win32_ShadowCopy", "vssadmin delete shadows /all")]
    public void RansomwareBeta_ClassifiesCommandLinesAndRatesTheState(string state, string categories, params string[] commandLines)
    {
        WriteExport("Security", commandLines.Select((commandLine, index) => ProcessEvent(index + 1, commandLine)).ToArray());
        // Excluding vssadmin.exe leaves the last case with just the shadow-copy-access hint. One
        // access is a hint, one destructive command a warning, and two accesses a warning.
        var configuration = new ScannerConfiguration { RansomwareExcludedProcesses = ["vssadmin.exe"] };

        var beta = RansomwareBetaDetector.Scan(configuration, []);

        Assert.Equal(state, beta.State);
        Assert.Equal(categories, string.Join(" ", beta.Signals.Select(s => s.Category)));
    }

    [Fact]
    public void FileChurn_CountsDeletesAndWritesPerProcessLeavingOutExcludedOnes()
    {
        // Records 1–2 delete (0x10000), 3 deletes and writes (0x10002) and 4 writes (0x2). Record
        // 5 only reads, 6 is a Key and 7 is excluded. That gives 4 operations, 3 deletes and 2
        // writes, all by locker.exe.
        WriteExport("Security",
            FileEvent(1, "0x10000", @"C:\evil\locker.exe"),
            FileEvent(2, "0x10000", @"C:\evil\locker.exe"),
            FileEvent(3, "0x10002", @"C:\evil\locker.exe"),
            FileEvent(4, "0x2", @"C:\evil\locker.exe"),
            FileEvent(5, "0x1", @"C:\evil\locker.exe"),
            FileEvent(6, "0x10000", @"C:\evil\locker.exe", "Key"),
            FileEvent(7, "0x10000", @"C:\Tools\Backup.exe"));
        // Thresholds of 3 deletes and 2 writes let the counts above raise a low-confidence signal.
        // The exclusion matches Backup.exe despite its case.
        var configuration = new ScannerConfiguration
        {
            RansomwareFileChurnEnabled = true,
            RansomwareExcludedProcesses = ["backup.exe"],
            RansomwareFileChurnWarningDeleteCount = 3,
            RansomwareFileChurnWarningWriteCount = 2
        };

        var beta = RansomwareBetaDetector.Scan(configuration, []);

        var churn = beta.FileChurn;
        Assert.Equal((4, 3, 2, 1), (churn.FileOperationCount, churn.DeleteOperationCount, churn.WriteOperationCount, churn.DistinctProcessCount));
        Assert.Equal("locker.exe", churn.TopProcesses.Single().Process);
        Assert.Equal(("file-churn", "low", "locker.exe"), (beta.Signals.Single().Category, beta.Signals.Single().Confidence, beta.Signals.Single().Process));
        Assert.True(File.Exists(ChurnStatePath));
    }

    [Theory]
    [InlineData(49, 1000, false, null)]
    [InlineData(200, 249, false, null)]
    [InlineData(50, 250, false, "file-churn")]
    [InlineData(200, 999, false, "file-churn")]
    [InlineData(200, 1000, false, "file-churn-critical")]
    [InlineData(200, 1000, true, "file-churn-critical")]
    public void FileChurn_SignalsPastItsThresholds(int deletes, int writes, bool truncated, string? category)
    {
        // With default settings a signal needs both 50 deletes and 250 writes, since 49 or 249
        // gives none. 200 deletes with 1000 writes is critical, and truncation keeps the category.
        var summary = new RansomwareFileChurnSummary { Enabled = true, DataAvailable = true, IsTruncated = truncated, DeleteOperationCount = deletes, WriteOperationCount = writes };

        var signal = RansomwareFileChurnDetector.CreateSignal(summary, new ScannerConfiguration());

        Assert.Equal(category, signal?.Category);
    }
}
