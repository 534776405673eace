// Stand-in for the Windows event log service (System.Diagnostics.Eventing.Reader from the System.Diagnostics.EventLog
// package) on non-Windows builds. A log is read from $EVENTLOG_EXPORT_DIR/<log name>.xml, with '/' in the log name written
// '%4', as `wevtutil qe <log> /f:RenderedXml /e:Events` exports it. The EventID and `timediff(@SystemTime) <= N` parts of a
// query are honoured; an unset variable or a missing export throws EventLogNotFoundException.
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Diagnostics.Eventing.Reader;

public enum PathType
{
    LogName = 1
}

public class EventLogException : Exception
{
    public EventLogException(string message) : base(message)
    {
    }
}

public class EventLogNotFoundException : EventLogException
{
    public EventLogNotFoundException(string message) : base(message)
    {
    }
}

public class EventLogQuery
{
    /// <summary>
    /// pathType is ignored, so the path is always read as a log name.
    /// </summary>
    public EventLogQuery(string path, PathType pathType, string query)
    {
        Path = path;
        Query = query;
    }

    internal string Path { get; }

    internal string Query { get; }
}

public class EventLogReader : IDisposable
{
    private readonly Queue<EventRecord> records;

    public EventLogReader(EventLogQuery eventQuery)
    {
        var directory = Environment.GetEnvironmentVariable("EVENTLOG_EXPORT_DIR");
        var file = Path.Combine(directory ?? string.Empty, eventQuery.Path.Replace("/", "%4") + ".xml");
        if (string.IsNullOrWhiteSpace(directory) || !File.Exists(file))
        {
            throw new EventLogNotFoundException($"The specified channel could not be found: {eventQuery.Path}");
        }

        var eventId = Regex.Match(eventQuery.Query, @"EventID\s*=\s*(\d+)");
        var timeDiff = Regex.Match(eventQuery.Query, @"timediff\(@SystemTime\)\s*<=\s*(\d+)");
        var now = DateTime.UtcNow;
        records = new Queue<EventRecord>(XDocument.Load(file).Root!.Elements()
            .Where(element => element.Name.LocalName == "Event")
            .Select(element => new EventRecord(element))
            .Where(record => !eventId.Success || record.Id == int.Parse(eventId.Groups[1].Value, CultureInfo.InvariantCulture))
            .Where(record => !timeDiff.Success || record.TimeCreated.HasValue &&
                (now - record.TimeCreated.Value.ToUniversalTime()).TotalMilliseconds <= long.Parse(timeDiff.Groups[1].Value, CultureInfo.InvariantCulture)));
    }

    public EventRecord? ReadEvent()
    {
        return records.TryDequeue(out var record) ? record : null;
    }

    public void Dispose()
    {
        records.Clear();
    }
}

public class EventRecord : IDisposable
{
    private readonly XElement element;

    internal EventRecord(XElement element)
    {
        this.element = element;
        // Each value here is the text of an EventData Data element, whereas the library gives
        // values of their own types, such as integers or GUIDs.
        Properties = DataValues().Select(value => new EventProperty(value)).ToList();
    }

    public int Id => int.Parse(Child(System, "EventID")?.Value ?? "0", CultureInfo.InvariantCulture);

    public long? RecordId => long.TryParse(Child(System, "EventRecordID")?.Value, CultureInfo.InvariantCulture, out var id) ? id : null;

    public DateTime? TimeCreated => DateTime.TryParse(
        Child(System, "TimeCreated")?.Attribute("SystemTime")?.Value,
        CultureInfo.InvariantCulture,
        DateTimeStyles.AdjustToUniversal,
        out var utc)
        ? utc.ToLocalTime()
        : null;

    public IList<EventProperty> Properties { get; }

    private XElement? System => Child(element, "System");

    public string ToXml()
    {
        // The library's ToXml leaves out the RenderingInfo section, but this stub returns the
        // exported element whole, RenderingInfo included.
        return element.ToString(SaveOptions.DisableFormatting);
    }

    public string? FormatDescription()
    {
        return Child(Child(element, "RenderingInfo"), "Message")?.Value ?? string.Join("\n", DataValues());
    }

    public void Dispose()
    {
    }

    private IEnumerable<string> DataValues()
    {
        return Child(element, "EventData")?.Elements().Where(data => data.Name.LocalName == "Data").Select(data => data.Value) ?? [];
    }

    private static XElement? Child(XElement? parent, string name)
    {
        return parent?.Elements().FirstOrDefault(child => child.Name.LocalName == name);
    }
}

public sealed class EventProperty
{
    internal EventProperty(object? value)
    {
        Value = value;
    }

    public object? Value { get; }
}
