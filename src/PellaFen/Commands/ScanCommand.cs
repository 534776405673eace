/*
 * Parses scan options, runs the attack scanner, serialises its result to JSON once, optionally
 * saves that JSON to a file, and prints either a readable summary or the raw JSON. It then maps
 * the outcome to a process exit code: 2 when the arguments did not parse, 0 for help or a clean
 * finish, and 1 for a scan failure or a triggered fail flag. The file and stdout get the same JSON
 * string, so their contents match.
 */
using System.Runtime.Versioning;
using System.Text.Json;

namespace PellaFen.Commands;

[SupportedOSPlatform("windows")]
internal static class ScanCommand
{
    /// <summary>
    /// Printed to stdout for --help, and to stderr after the error message when parsing throws.
    /// </summary>
    private const string UsageText = "Usage:\n  PellaFen [--output <path>] [--lookback-days <n>] [--top <n>] [--config <path>] [--client-config <path>] [--vulnerability-csv <path>] [--json-only] [--ninja-output] [--fail-on-attacks] [--fail-on-threshold] [--help]\n\nOptions:\n  --output <path>         Write the JSON report to the given file.\n  --lookback-days <n>     Only include events newer than now minus n days. Default: 30\n  --top <n>               Number of aggregated source IPs to show. Default: 10\n  --config <path>         Load thresholds, path overrides, and exclusions from JSON.\n  --client-config <path>  Load persisted NinjaOne identity and upload settings from JSON.\n  --vulnerability-csv <path>\n                           Correlate local attack results with exported CVE data for this host.\n  --json-only             Print only JSON to stdout.\n  --ninja-output          Print extra key=value lines for RMM/Ninja-style parsing.\n  --fail-on-attacks       Return exit code 1 when attacks are found.\n  --fail-on-threshold     Return exit code 1 when status is warning or critical.\n  --help                  Show this message.";

    public static int Execute(string[] args)
    {
        ScanOptions options;
        // Only an ArgumentException from parsing is treated as a usage error; any other exception
        // from Parse is not caught here.
        try
        {
            options = ScanOptions.Parse(args);
        }
        catch (ArgumentException ex)
        {
            Console.Error.WriteLine(ex.Message);
            Console.Error.WriteLine();
            Console.Error.WriteLine(UsageText);
            return 2;
        }

        if (options.ShowHelp)
        {
            PrintHelp();
            return 0;
        }

        // Everything from scanning to printing sits inside this block, so any failure, including
        // an unwritable output path, is reported on stderr with the full exception text and exit
        // code 1.
        try
        {
            var scanner = new AttackScanner();
            var result = scanner.Run(options);
            var json = JsonSerializer.Serialize(result, JsonOptions.Default);

            if (!string.IsNullOrWhiteSpace(options.OutputPath))
            {
                // A relative output path resolves against the current working directory. The
                // parent directory is created first because WriteAllText does not create missing
                // folders, and an existing file is overwritten.
                var outputPath = Path.GetFullPath(options.OutputPath);
                var outputDirectory = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrWhiteSpace(outputDirectory))
                {
                    Directory.CreateDirectory(outputDirectory);
                }

                File.WriteAllText(outputPath, json);
            }

            WriteConsoleOutput(result, options, json);
            // The threshold check runs first and compares the alert state with "ok" ignoring case.
            // Any other state, such as "warning" or "critical", returns 1 when the flag is set.
            if (options.FailOnThreshold && !string.Equals(result.AlertState, "ok", StringComparison.OrdinalIgnoreCase))
            {
                return 1;
            }

            // With --fail-on-attacks, one or more events returns 1. With neither fail flag set,
            // the exit code is 0 even when attacks were found.
            return options.FailOnAttacks && result.TotalEvents > 0 ? 1 : 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Scanner failed: {ex}");
            return 1;
        }
    }

    private static void PrintHelp()
    {
        Console.WriteLine(UsageText);
    }

    /// <summary>
    /// Writes either the readable summary or, with --json-only, the serialized JSON alone. When
    /// --ninja-output is set, the key=value block follows either form.
    /// </summary>
    private static void WriteConsoleOutput(ScanResult result, ScanOptions options, string json)
    {
        if (!options.JsonOnly)
        {
            Console.WriteLine($"SyreMex Sentinel summary for {result.MachineName}");
            Console.WriteLine($"Generated: {result.GeneratedAtLocal:yyyy-MM-dd HH:mm:ss}");
            Console.WriteLine($"Events: {result.TotalEvents}");
            Console.WriteLine($"Unique IPs: {result.UniqueIpCount}");
            Console.WriteLine($"Status: {result.AlertState}");
            Console.WriteLine($"Reason: {result.AlertReason}");
            Console.WriteLine($"Base status: {result.BaseAlertState}");
            Console.WriteLine($"Ransomware beta: {result.RansomwareBeta.State}");
            Console.WriteLine($"Ransomware beta signals: {result.RansomwareBeta.Signals.Count}");
            Console.WriteLine($"Scan errors: {result.Errors.Count}");
            Console.WriteLine();

            // An empty TopSources list is reported as no attacks; otherwise each listed source is
            // numbered from 1.
            if (result.TopSources.Count == 0)
            {
                Console.WriteLine("No attacks found in the selected lookback window.");
            }
            else
            {
                Console.WriteLine("Top source IPs:");
                for (var i = 0; i < result.TopSources.Count; i++)
                {
                    var source = result.TopSources[i];
                    Console.WriteLine($"{i + 1}. {source.SourceIp} | {source.Count} hits | {source.FirstSeenLocal:yyyy-MM-dd HH:mm:ss} -> {source.LastSeenLocal:yyyy-MM-dd HH:mm:ss} | {source.RateLabel}");
                    Console.WriteLine($"   Targets: {string.Join(", ", source.Targets)} | Users: {string.Join(", ", source.Usernames)}");
                }
            }

            // The vulnerability section appears only when at least one CVE finding was counted.
            if (result.VulnerabilityCorrelation.TotalCount > 0)
            {
                Console.WriteLine();
                Console.WriteLine("Vulnerability correlation:");
                Console.WriteLine($"CVE findings for this host: {result.VulnerabilityCorrelation.TotalCount}");
                Console.WriteLine($"Critical/High findings: {result.VulnerabilityCorrelation.CriticalCount}");
                Console.WriteLine($"CVSS >= 8 findings: {result.VulnerabilityCorrelation.HighCvssCount}");
            }

            if (!string.IsNullOrWhiteSpace(options.OutputPath))
            {
                Console.WriteLine();
                Console.WriteLine($"JSON report written to {Path.GetFullPath(options.OutputPath)}");
            }

            if (result.Errors.Count > 0)
            {
                Console.WriteLine();
                Console.WriteLine("Warnings:");
                foreach (var error in result.Errors)
                {
                    Console.WriteLine($"- {error}");
                }
            }
        }
        else
        {
            Console.WriteLine(json);
        }

        // Each value is printed unquoted after its key, one per line, for tools that parse
        // key=value output. In JSON-only mode these lines follow the JSON after a blank line.
        if (options.NinjaOutput)
        {
            Console.WriteLine();
            Console.WriteLine($"ATTACKTRACER_STATUS={result.AlertState}");
            Console.WriteLine($"ATTACKTRACER_REASON={result.AlertReason}");
            Console.WriteLine($"ATTACKTRACER_BASE_STATUS={result.BaseAlertState}");
            Console.WriteLine($"ATTACKTRACER_EVENTS={result.TotalEvents}");
            Console.WriteLine($"ATTACKTRACER_UNIQUE_IPS={result.UniqueIpCount}");
            Console.WriteLine($"ATTACKTRACER_ERRORS={result.Errors.Count}");
            Console.WriteLine($"ATTACKTRACER_CVE_TOTAL={result.VulnerabilityCorrelation.TotalCount}");
            Console.WriteLine($"ATTACKTRACER_CVE_CRITICAL={result.VulnerabilityCorrelation.CriticalCount}");
            Console.WriteLine($"ATTACKTRACER_CVE_HIGH_CVSS={result.VulnerabilityCorrelation.HighCvssCount}");
        }
    }
}
