/*
 * Turns command-line arguments into an immutable set of scan settings. Parse reads the array once
 * and matches each flag without regard to case. Each match rebuilds the record with a
 * with-expression, so a repeated flag keeps its last value. Flags that take a value consume the
 * next argument through ReadValue, and ReadPositive adds a positive-number check. An unknown flag,
 * a missing value or a bad number throws ArgumentException.
 */
namespace PellaFen;

internal sealed record ScanOptions
{
    public string? OutputPath { get; init; }
    public int LookbackDays { get; init; } = 30;
    public int TopCount { get; init; } = 10;
    public string? ConfigPath { get; init; }
    public string? ClientConfigPath { get; init; }
    public string? VulnerabilityCsvPath { get; init; }
    public bool JsonOnly { get; init; }
    public bool NinjaOutput { get; init; }
    public bool FailOnAttacks { get; init; }
    public bool FailOnThreshold { get; init; }
    public bool ShowHelp { get; init; }

    public static ScanOptions Parse(string[] args)
    {
        var options = new ScanOptions();
        for (var i = 0; i < args.Length; i++)
        {
            // Only the flag name is lowered, so values read after it, such as paths, keep their
            // case.
            var name = args[i].ToLowerInvariant();
            options = name switch
            {
                "--output" => options with { OutputPath = ReadValue(args, ref i) },
                "--lookback-days" => options with { LookbackDays = ReadPositive(args, ref i) },
                "--top" => options with { TopCount = ReadPositive(args, ref i) },
                "--config" => options with { ConfigPath = ReadValue(args, ref i) },
                "--client-config" => options with { ClientConfigPath = ReadValue(args, ref i) },
                "--vulnerability-csv" => options with { VulnerabilityCsvPath = ReadValue(args, ref i) },
                "--json-only" => options with { JsonOnly = true },
                "--ninja-output" => options with { NinjaOutput = true },
                "--fail-on-attacks" => options with { FailOnAttacks = true },
                "--fail-on-threshold" => options with { FailOnThreshold = true },
                "--help" => options with { ShowHelp = true },
                _ => throw new ArgumentException($"Unknown argument: {args[i]}")
            };
        }

        return options;
    }

    private static string ReadValue(string[] args, ref int index)
    {
        if (index + 1 >= args.Length)
        {
            throw new ArgumentException($"Missing value for {args[index]}");
        }

        // This moves the caller's loop index, and the for loop's own increment then steps past the
        // value: "--top 5" uses args 0 and 1, and parsing resumes at 2.
        index++;
        return args[index];
    }

    private static int ReadPositive(string[] args, ref int index)
    {
        // The flag name is taken before ReadValue moves the index, so the error names the flag,
        // such as "--top", and not the rejected value.
        var name = args[index];
        var value = ReadValue(args, ref index);
        // TryParse rejects text such as "abc" and numbers outside the int range, and the second
        // test rejects values such as "0" and "-3".
        if (!int.TryParse(value, out var number) || number <= 0)
        {
            throw new ArgumentException($"{name} must be a positive whole number: {value}");
        }

        return number;
    }
}
