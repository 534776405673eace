/*
 * Dispatches on the first command-line word, passing the remaining arguments to that command's
 * Execute and returning its exit code; any exception is printed in full to standard error and
 * turned into exit code 1.
 */
using System.Runtime.Versioning;
using PellaFen.Commands;

namespace PellaFen;

[SupportedOSPlatform("windows")]
internal static class Program
{
    private static int Main(string[] args)
    {
        try
        {
            if (args.Length == 0)
            {
                return ScanCommand.Execute(args);
            }

            var command = args[0];
            // The range slice drops the command word, so "scan -x" passes only "-x" to
            // ScanCommand.
            var rest = args[1..];

            // Unrecognized first words, including those starting with '-' or '/', fall to a scan
            // that receives the whole args array, command word included.
            return command switch
            {
                "scan" => ScanCommand.Execute(rest),
                "upload" => UploadCommand.Execute(rest),
                "scan-and-upload" => ScanAndUploadCommand.Execute(rest),
                "version" => VersionCommand.Execute(),
                _ when command.StartsWith('-') || command.StartsWith('/') => ScanCommand.Execute(args),
                _ => ScanCommand.Execute(args),
            };
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Command failed: {ex}");
            return 1;
        }
    }
}
