/*
 * Runs a scan and then uploads the report that scan wrote, by splitting this command's arguments
 * into two lists. Scan flags pass through to ScanCommand, while the report path, client config and
 * secret path are kept for UploadCommand. The upload runs only after the scan exits with zero.
 */
namespace PellaFen.Commands;

internal static class ScanAndUploadCommand
{
    public static int Execute(string[] args)
    {
        var outputPath = "C:\\ProgramData\\SelvaLin\\reports\\latest.json";
        string? clientConfig = null;
        string? secretPath = null;
        var outputUsed = false;
        var forwarded = new List<string>();

        for (var i = 0; i < args.Length; i++)
        {
            // Flag names match without regard to case. A flag given last with no value fails the
            // bounds check, so it is forwarded to the scan as a bare word.
            if (string.Equals(args[i], "--output", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                outputPath = args[i + 1];
                outputUsed = true;
                forwarded.Add(args[i]);
                forwarded.Add(args[++i]);
                continue;
            }

            if (string.Equals(args[i], "--client-config", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                var value = args[++i];
                clientConfig = value;
                forwarded.Add("--client-config");
                forwarded.Add(value);
                continue;
            }

            // The secret path is left out of the scan arguments and reaches only the upload.
            if (string.Equals(args[i], "--secret-path", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                secretPath = args[++i];
                continue;
            }

            forwarded.Add(args[i]);
        }

        // Without an explicit --output, the default path is forced onto the scan so that the file
        // the scan writes is the file the upload reads. If --output is repeated, the last value
        // wins.
        if (!outputUsed)
        {
            forwarded.Add("--output");
            forwarded.Add(outputPath);
        }

        var scanExit = ScanCommand.Execute(forwarded.ToArray());
        if (scanExit != 0)
        {
            return scanExit;
        }

        var uploadArgs = new List<string>
        {
            "--report",
            outputPath
        };

        if (!string.IsNullOrWhiteSpace(clientConfig))
        {
            uploadArgs.AddRange(new[] { "--client-config", clientConfig });
        }

        if (!string.IsNullOrWhiteSpace(secretPath))
        {
            uploadArgs.AddRange(new[] { "--secret-path", secretPath });
        }

        return UploadCommand.Execute(uploadArgs.ToArray());
    }
}
