/*
 * Turns W3C-format IIS log lines into attack events for rejected (401 or 403) requests to known
 * Exchange endpoints. The most recent #Fields header maps column names to positions, and each new
 * header replaces that mapping. Data lines before the first header are skipped. Events are yielded
 * lazily, so lines are only read as the caller enumerates. Timestamps are parsed as UTC, filtered
 * against since, then converted to local time.
 */
using System.Globalization;

namespace PellaFen;

internal static class ExchangeIisLogParser
{
    internal static IEnumerable<AttackEvent> ParseLines(IEnumerable<string> lines, DateTimeOffset since)
    {
        Dictionary<string, int>? fields = null;

        foreach (var line in lines)
        {
            if (line.StartsWith("#Fields:", StringComparison.OrdinalIgnoreCase))
            {
                // The 8-character prefix is dropped and names map to positions, e.g. "#Fields:
                // date time c-ip" gives date→0, time→1, c-ip→2; ToDictionary throws if a header
                // repeats a name, ignoring case.
                fields = line[8..].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).Select((field, index) => new { field, index }).ToDictionary(item => item.field, item => item.index, StringComparer.OrdinalIgnoreCase);
                continue;
            }
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith('#') || fields is null) continue;
            var values = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A row missing any of these columns, or with a status other than 401 or 403, yields
            // nothing.
            if (!TryValue(fields, values, "date", out var date) || !TryValue(fields, values, "time", out var time) ||
                !TryValue(fields, values, "c-ip", out var ip) || !TryValue(fields, values, "cs-uri-stem", out var uri) ||
                !TryValue(fields, values, "sc-status", out var statusText) || !int.TryParse(statusText, out var status) || status is not (401 or 403))
                continue;
            // Date and time are joined with a space and read with the invariant culture as UTC.
            if (!TryClassify(uri, out var service) || !DateTime.TryParse($"{date} {time}", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var utc)) continue;
            var timestamp = new DateTimeOffset(utc, TimeSpan.Zero);
            // W3C writes "-" for an empty value, so such rows have no usable client address.
            if (timestamp < since || string.IsNullOrWhiteSpace(ip) || ip == "-") continue;
            // The port is optional: null when the column is absent or not numeric.
            int? port = TryValue(fields, values, "s-port", out var portText) && int.TryParse(portText, out var parsedPort) ? parsedPort : null;
            var username = TryValue(fields, values, "cs-username", out var user) && user != "-" ? user : "[not logged]";
            yield return new AttackEvent { Timestamp = timestamp.ToLocalTime(), SourceIp = ip, Target = "Exchange " + service + " login", Username = username, Source = "IIS W3C", Service = service, DestinationPort = port, Endpoint = uri, InstanceId = status };
        }
    }

    /// <summary>
    /// Returns false with an empty value when the header lacks the field or the row has too few
    /// columns.
    /// </summary>
    private static bool TryValue(IReadOnlyDictionary<string, int> fields, IReadOnlyList<string> values, string field, out string value)
    {
        value = string.Empty;
        if (!fields.TryGetValue(field, out var index) || index >= values.Count) return false;
        value = values[index];
        return true;
    }

    private static bool TryClassify(string path, out string service)
    {
        // Lowercasing makes matching case-insensitive, e.g. "/OWA/auth.owa" matches "/owa/" as
        // OWA; the first matching prefix wins.
        path = path.Trim().ToLowerInvariant();
        service = path.StartsWith("/owa/") ? "OWA" :
            path.StartsWith("/ecp/") ? "ECP" :
            path.StartsWith("/mapi/") ? "MAPI/HTTP" :
            path.StartsWith("/ews/") ? "EWS" :
            path.StartsWith("/microsoft-server-activesync") ? "ActiveSync" :
            path.StartsWith("/autodiscover/") ? "Autodiscover" :
            path.StartsWith("/rpc/") ? "Outlook Anywhere" :
            path.StartsWith("/powershell") ? "Exchange PowerShell" :
            string.Empty;
        return service.Length > 0;
    }
}
