/*
 * Tests that write IIS W3C, IIS FTP and FileZilla logs plus a JSON config into a temporary folder,
 * then run the scanner or scan command on them. They check the events, top sources, alert rating,
 * rate labels and option parsing. The assembly attribute stops parallel runs across every test
 * class, since the classes change process-wide environment variables, the console writer and
 * shared application-data folders.
 */
using System.Globalization;
using System.Text.Json;
using PellaFen;
using PellaFen.Commands;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PellaFen.Tests;

public sealed class ScanTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("pellafen-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Fields follow the order in WriteIisLog's header. The defaults give a failed (401) POST to
    /// the OWA login page.
    /// </summary>
    internal static string IisLine(DateTime utc, string ip, string user, string uri = "/owa/auth.owa", int status = 401) =>
        $"{utc:yyyy-MM-dd HH:mm:ss} POST {uri} 443 {user} {ip} {status}";

    private string WriteFile(string relativePath, params string[] lines)
    {
        var path = Path.Combine(root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllLines(path, lines);
        return path;
    }

    private string WriteIisLog(IEnumerable<string> lines) =>
        WriteFile("iis/W3SVC1/u_ex.log", ["#Fields: date time cs-method cs-uri-stem s-port cs-username c-ip sc-status", .. lines]);

    private string WriteConfig(string json) => WriteFile("config.json", json);

    [Fact]
    public void Scan_ReportsFailedLoginsFromAllFileSources()
    {
        var utc = DateTime.UtcNow.AddHours(-2);
        // FileZilla lines use local time in month-first AM/PM form, unlike the UTC IIS lines.
        var local = DateTime.Now.AddHours(-2).ToString("MM/dd/yyyy h:mm:ss tt", CultureInfo.InvariantCulture);
        // Only the first two lines count, both from one IP. The third succeeded (200) and the
        // fourth hits a path outside OWA and EWS.
        WriteIisLog([
            IisLine(utc, "198.51.100.7", "alice"),
            IisLine(utc.AddSeconds(1), "198.51.100.7", "bob", "/ews/exchange.asmx"),
            IisLine(utc.AddSeconds(2), "198.51.100.8", "carol", "/owa/", 200),
            IisLine(utc.AddSeconds(3), "198.51.100.9", "dave", "/favicon.ico")]);
        // The failure is the PASS answered 530, with the user taken from the USER line before it.
        // The second pair ends in 230 and does not count.
        WriteFile("ftp/FTPSVC2/u_ex.log",
            "#Fields: date time c-ip cs-username s-ip s-port cs-method cs-uri-stem sc-status",
            $"{utc:yyyy-MM-dd HH:mm:ss} 203.0.113.9 - 10.0.0.5 21 USER admin 331",
            $"{utc.AddSeconds(1):yyyy-MM-dd HH:mm:ss} 203.0.113.9 - 10.0.0.5 21 PASS *** 530",
            $"{utc.AddSeconds(2):yyyy-MM-dd HH:mm:ss} 203.0.113.9 - 10.0.0.5 21 USER ok 331",
            $"{utc.AddSeconds(3):yyyy-MM-dd HH:mm:ss} 203.0.113.9 ok 10.0.0.5 21 PASS *** 230");
        WriteFile("filezilla/fzs.log",
            $"(000012){local} - (not logged in) (203.0.113.20)> USER root",
            $"(000012){local} - (not logged in) (203.0.113.20)> 530 Login or password incorrect!",
            $"(000013){local} - (not logged in) (10.9.9.9)> USER guest",
            $"(000013){local} - (not logged in) (10.9.9.9)> 530 Login or password incorrect!");
        var config = WriteConfig($$"""
            {
              "IisLogRoots": ["{{root}}/iis"], "FtpRoots": ["{{root}}/ftp"], "FileZillaRoots": ["{{root}}/filezilla"],
              "ExcludedIps": ["10.9.9.9"], "RansomwareBetaEnabled": false
            }
            """);
        var output = Path.Combine(root, "r.json");

        // Expected totals are 2 IIS, 1 FTP and 1 FileZilla, so 4 events from 3 IPs.
        // --fail-on-attacks makes the exit code 1 while the alert state stays ok.
        var exitCode = ScanCommand.Execute(["--config", config, "--output", output, "--top", "2", "--fail-on-attacks"]);

        Assert.Equal(1, exitCode);
        var report = JsonSerializer.Deserialize<ScanResult>(File.ReadAllText(output), JsonOptions.Default)!;
        Assert.Equal(4, report.TotalEvents);
        Assert.Equal(3, report.UniqueIpCount);
        Assert.Equal(["FileZilla", "IIS FTP", "IIS W3C"], report.Events.Select(e => e.Source).Distinct().Order());
        Assert.Contains(report.Events, e => e.Source == "IIS FTP" && e.Username == "admin" && e.SourceIp == "203.0.113.9");
        Assert.Contains(report.Events, e => e.Source == "FileZilla" && e.Username == "root");
        Assert.DoesNotContain(report.Events, e => e.SourceIp == "10.9.9.9");
        Assert.Equal(2, report.TopSources.Count);
        Assert.Equal("198.51.100.7", report.TopSources[0].SourceIp);
        Assert.Equal(["EWS", "OWA"], report.TopSources[0].Services);
        Assert.Equal("ok", report.AlertState);
    }

    [Theory]
    [InlineData(1, 1, 5, 1, "warning", "Suspicious login pattern: burst=5")]
    [InlineData(1, 10, 10, 1, "critical", "High-confidence login attack pattern: burst=1, sprayed accounts=10")]
    [InlineData(12, 12, 12, 20, "critical", "Critical volume threshold reached: events=12, unique IPs=12")]
    [InlineData(2, 2, 10, 20, "warning", "Elevated failed-login volume: events=10, unique IPs=2")]
    [InlineData(1, 1, 2, 20, "ok", "Low-volume login errors observed")]
    public void AlertRules_RateBurstSprayAndVolume(int ips, int users, int events, int spacingMinutes, string state, string reason)
    {
        var start = DateTime.UtcNow.AddHours(-6);
        // Event i comes i*spacing minutes after start, from IP i mod ips + 1 and user i mod users.
        // For example, 10 events over 2 IPs at 20 minutes span three hours.
        WriteIisLog(Enumerable.Range(0, events).Select(i =>
            IisLine(start.AddMinutes(i * spacingMinutes), $"198.51.100.{i % ips + 1}", $"user{i % users}")));
        var config = WriteConfig($$"""{ "IisLogRoots": ["{{root}}/iis"], "RansomwareBetaEnabled": false }""");

        var result = new AttackScanner().Run(ScanOptions.Parse(["--config", config]));

        Assert.Equal(state, result.AlertState);
        Assert.StartsWith(reason, result.AlertReason);
    }

    [Theory]
    [InlineData(600000, 3600, "600000/hour")]
    [InlineData(30000, 7200, "360000/day")]
    public void RateLabel_HoldsForLargeCounts(int count, int seconds, string label)
    {
        var start = DateTimeOffset.UtcNow.AddHours(-3);
        // Every event shares one time except the last, which comes seconds later. So 30000 events
        // over 7200 s is 15000 an hour, labelled 360000/day.
        var events = Enumerable.Range(0, count).Select(i => new AttackEvent { SourceIp = "198.51.100.7", Timestamp = start.AddSeconds(i == count - 1 ? seconds : 0) });

        var attack = AggregatedAttack.FromGroup(events.GroupBy(e => e.SourceIp).Single());

        Assert.Equal(label, attack.RateLabel);
    }

    [Fact]
    public void LookbackDays_LeavesOutOlderEvents()
    {
        WriteIisLog([IisLine(DateTime.UtcNow.AddDays(-3), "198.51.100.7", "old"), IisLine(DateTime.UtcNow.AddHours(-1), "198.51.100.8", "new")]);
        var config = WriteConfig($$"""{ "IisLogRoots": ["{{root}}/iis"], "RansomwareBetaEnabled": false }""");

        // A two-day lookback drops the three-day-old line.
        var result = new AttackScanner().Run(ScanOptions.Parse(["--config", config, "--lookback-days", "2"]));

        Assert.Equal(["new"], result.Events.Select(e => e.Username));
    }

    [Theory]
    [InlineData("--bogus")]
    [InlineData("--output")]
    [InlineData("--top", "0")]
    [InlineData("--lookback-days", "two")]
    public void ScanOptions_RejectBadArguments(params string[] args)
    {
        // Each case fails on its first argument: an unknown flag, a flag without a value, a zero
        // top count or non-numeric days. The command returns 2 for the same input.
        var exception = Assert.Throws<ArgumentException>(() => ScanOptions.Parse(args));

        Assert.Contains(args[0], exception.Message);
        Assert.Equal(2, ScanCommand.Execute(args));
    }

    [Fact]
    public void ScanOptions_MatchIgnoringCase()
    {
        var options = ScanOptions.Parse(["--TOP", "3", "--Json-Only"]);

        // Lookback days default to 30 when not given.
        Assert.Equal((3, true, 30), (options.TopCount, options.JsonOnly, options.LookbackDays));
    }
}
