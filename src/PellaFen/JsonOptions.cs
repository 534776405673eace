/*
 * Shared serializer settings: indented output, case-insensitive names when reading, nulls omitted
 * when writing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PellaFen;

internal static class JsonOptions
{
    public static readonly JsonSerializerOptions Default = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
