using System.Text;
using System.Text.Json.Nodes;

namespace Link.Core.Analytics;

/// <summary>The durable outbox: one event per line in a JSONL file, so what was accepted survives a crash or a
/// restart until it is sent. The hub and the uninstall report share the file from separate processes, so every
/// change takes the file exclusively (retrying briefly) and re-reads it. When full, the oldest events go first
/// and are counted for <see cref="TakeDropped"/>.</summary>
public sealed class AnalyticsQueue
{
    readonly string _path;
    readonly int _capacity;
    readonly object _gate = new();
    int _dropped;

    public AnalyticsQueue(string path, int capacity)
    {
        _path = path;
        _capacity = capacity;
    }

    public void Append(JsonObject e) => Change(list =>
    {
        list.Add(e);
        var over = list.Count - _capacity;
        if (over > 0) { list.RemoveRange(0, over); _dropped += over; }
    });

    /// <summary>The oldest queued events, at most <paramref name="max"/>.</summary>
    public IReadOnlyList<JsonObject> Peek(int max)
    {
        List<JsonObject> head = new();
        Change(list => head = list.Take(max).ToList(), write: false);
        return head;
    }

    public int Count { get { var n = 0; Change(l => n = l.Count, write: false); return n; } }

    public bool Contains(string uuid)
    {
        var found = false;
        Change(list => found = list.Any(e => (string?)e["uuid"] == uuid), write: false);
        return found;
    }

    public void Remove(IEnumerable<string> uuids)
    {
        var gone = uuids.ToHashSet();
        Change(list => list.RemoveAll(e => gone.Contains((string?)e["uuid"] ?? "")));
    }

    public void Clear() => Change(list => list.Clear());

    public int TakeDropped() { lock (_gate) { var n = _dropped; _dropped = 0; return n; } }

    void Change(Action<List<JsonObject>> change, bool write = true)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using var file = new FileStream(_path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    var list = new List<JsonObject>();
                    using (var reader = new StreamReader(file, Encoding.UTF8, false, 4096, leaveOpen: true))
                        while (reader.ReadLine() is { } line)
                            try { if (JsonNode.Parse(line) is JsonObject o) list.Add(o); }
                            catch (System.Text.Json.JsonException) { /* a torn line from a crash is dropped */ }
                    change(list);
                    if (!write) return;
                    file.SetLength(0);
                    using var writer = new StreamWriter(file, new UTF8Encoding(false));
                    foreach (var e in list) writer.WriteLine(e.ToJsonString());
                    return;
                }
                catch (IOException) when (attempt < 50) { Thread.Sleep(20); }
            }
        }
    }
}
