/*
 * Holds organization, machine, node and location identifiers and names for one Windows device as
 * init-only strings that default to empty when not set.
 */
using System.Runtime.Versioning;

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
