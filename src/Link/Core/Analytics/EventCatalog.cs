using System.Text.Json;

namespace Link.Core.Analytics;

/// <summary>The events this build may send, from the schema embedded in the program (events.json). An event
/// whose name is not here is refused, so nothing unreviewed leaves the PC.</summary>
public sealed class EventCatalog
{
    public static EventCatalog Embedded { get; } = Load();

    readonly HashSet<string> _names;

    EventCatalog(int schemaVersion, IEnumerable<string> names)
    {
        SchemaVersion = schemaVersion;
        _names = new HashSet<string>(names, StringComparer.Ordinal);
    }

    public int SchemaVersion { get; }

    public bool Contains(string name) => _names.Contains(name);

    static EventCatalog Load()
    {
        using var stream = typeof(EventCatalog).Assembly.GetManifestResourceStream("Analytics.events.json")!;
        using var doc = JsonDocument.Parse(stream);
        return new EventCatalog(doc.RootElement.GetProperty("schemaVersion").GetInt32(),
            doc.RootElement.GetProperty("events").EnumerateArray().Select(e => e.GetString()!));
    }
}
