using System.Runtime.Versioning;
using Microsoft.Win32;

namespace PellaFen;

[SupportedOSPlatform("windows")]
internal sealed record NinjaOneContext
{
    public string OrganizationId { get; init; } = string.Empty;
    public string OrganizationName { get; init; } = string.Empty;
    public string MachineId { get; init; } = string.Empty;
    public string NodeId { get; init; } = string.Empty;
    public string LocationId { get; init; } = string.Empty;
    public string LocationName { get; init; } = string.Empty;
}
