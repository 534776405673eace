/*
 * Prints the build version string and returns 0 as the exit code.
 */
namespace PellaFen.Commands;

internal static class VersionCommand
{
    public static int Execute()
    {
        Console.WriteLine(BuildMetadata.Version);
        return 0;
    }
}
