/*
 * Returns the informational version of the running assembly, otherwise its assembly version,
 * otherwise "0.0.0" when neither is present.
 */
using System.Reflection;

namespace PellaFen;

internal static class BuildMetadata
{
    public static string Version
    {
        get
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            var informationalVersion = executingAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            return informationalVersion ?? executingAssembly.GetName().Version?.ToString() ?? "0.0.0";
        }
    }
}
