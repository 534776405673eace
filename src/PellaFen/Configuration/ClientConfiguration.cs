/*
 * Holds per-device client settings read from a JSON file, with a default for every property. Load
 * reads the whole file and deserialises it. Properties missing from the JSON keep their
 * initializer defaults, and a file holding only the literal null yields a fully default instance.
 */
using System.Text.Json;

namespace PellaFen.Configuration;

internal sealed record ClientConfiguration
{
    public string SchemaVersion { get; init; } = "2.0";

    public string Environment { get; init; } = "production";

    public int LookbackDays { get; init; } = 7;

    public int TopFindings { get; init; } = 10;

    public string N8nWebhookUrl { get; init; } = string.Empty;

    public string NinjaOrganizationId { get; init; } = string.Empty;

    public string NinjaOrganizationName { get; init; } = string.Empty;

    public string NinjaMachineId { get; init; } = string.Empty;

    public string NinjaNodeId { get; init; } = string.Empty;

    public string NinjaLocationId { get; init; } = string.Empty;

    public string NinjaLocationName { get; init; } = string.Empty;

    public string DeviceIdentifierMode { get; init; } = "machineName";

    public int UploadTimeoutSeconds { get; init; } = 30;

    public int UploadQueueMaxReports { get; init; } = 100;

    public bool EnableVulnerabilityCorrelation { get; init; } = true;

    public string VulnerabilityCsvPath { get; init; } = string.Empty;

    public string SecretReference { get; init; } = "device-default";

    public static ClientConfiguration Load(string path)
    {
        // A missing file throws from ReadAllText and malformed JSON throws from the deserializer.
        // Neither exception is caught here, so callers receive it.
        var fullPath = Path.GetFullPath(path);
        var json = File.ReadAllText(fullPath);
        return JsonSerializer.Deserialize<ClientConfiguration>(json, JsonOptions.Default) ?? new ClientConfiguration();
    }
}
