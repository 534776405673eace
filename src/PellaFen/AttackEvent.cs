/*
 * AttackEvent holds one observed attack attempt, and AggregatedAttack summarises a group of them
 * under the group's key. FromGroup sorts the events by time to take first and last seen, counts
 * them, derives a rate label, and collects case-insensitively distinct, sorted lists of targets,
 * usernames, sources, services, ports and endpoints, skipping blank services and endpoints and
 * missing ports.
 */
namespace PellaFen;

internal sealed record AttackEvent
{
    public DateTimeOffset Timestamp { get; init; }
    public string SourceIp { get; init; } = string.Empty;
    public long InstanceId { get; init; }
    public string Target { get; init; } = string.Empty;
    public string Username { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;
    public string Service { get; init; } = string.Empty;
    public int? DestinationPort { get; init; }
    public string Endpoint { get; init; } = string.Empty;
}

internal sealed record AggregatedAttack
{
    public string SourceIp { get; init; } = string.Empty;
    public int Count { get; init; }
    public DateTimeOffset FirstSeenLocal { get; init; }
    public DateTimeOffset LastSeenLocal { get; init; }
    public string RateLabel { get; init; } = string.Empty;
    public List<string> Targets { get; init; } = [];
    public List<string> Usernames { get; init; } = [];
    public List<string> Sources { get; init; } = [];
    public List<string> Services { get; init; } = [];
    public List<int> DestinationPorts { get; init; } = [];
    public List<string> Endpoints { get; init; } = [];

    /// <summary>
    /// The group must hold at least one event, since the first and last elements are read by index.
    /// </summary>
    public static AggregatedAttack FromGroup(IGrouping<string, AttackEvent> group)
    {
        var events = group.OrderBy(attack => attack.Timestamp).ToList();
        var firstSeen = events[0].Timestamp;
        var lastSeen = events[^1].Timestamp;

        return new AggregatedAttack
        {
            SourceIp = group.Key,
            Count = events.Count,
            FirstSeenLocal = firstSeen,
            LastSeenLocal = lastSeen,
            RateLabel = FormatRate(events.Count, firstSeen, lastSeen),
            Targets = events.Select(attack => attack.Target).Distinct(StringComparer.OrdinalIgnoreCase).Order().ToList(),
            Usernames = events.Select(attack => attack.Username).Distinct(StringComparer.OrdinalIgnoreCase).Order().ToList(),
            Sources = events.Select(attack => attack.Source).Distinct(StringComparer.OrdinalIgnoreCase).Order().ToList(),
            Services = events.Select(attack => attack.Service).Where(service => !string.IsNullOrWhiteSpace(service)).Distinct(StringComparer.OrdinalIgnoreCase).Order().ToList(),
            DestinationPorts = events.Select(attack => attack.DestinationPort).Where(port => port.HasValue).Select(port => port!.Value).Distinct().Order().ToList(),
            Endpoints = events.Select(attack => attack.Endpoint).Where(endpoint => !string.IsNullOrWhiteSpace(endpoint)).Distinct(StringComparer.OrdinalIgnoreCase).Order().ToList()
        };
    }

    private static string FormatRate(int count, DateTimeOffset firstSeen, DateTimeOffset lastSeen)
    {
        // The span is truncated to whole seconds and clamped to at least 1, so simultaneous events
        // never divide by zero; a 0.4 second span becomes 1.
        var seconds = (int)Math.Max(1, (lastSeen - firstSeen).TotalSeconds);
        if (seconds <= 1)
        {
            // A burst within one second is scaled to a per-minute figure, so 5 events give
            // 300/min.
            return $"{count * 60}/min";
        }

        if (seconds <= 60)
        {
            // Integer division truncates, so 10 events over 45 seconds give 600 / 45 = 13/min.
            return $"{(count * 60) / seconds}/min";
        }

        if (seconds <= 3600)
        {
            // The long multiplier keeps count * 3600 from overflowing int; for example, 100 events
            // over 1800 seconds give 200/hour.
            return $"{(count * 3600L) / seconds}/hour";
        }

        // Spans over an hour report per day, so 50 events over 7200 seconds give 600/day.
        return $"{(count * 86400L) / seconds}/day";
    }
}
