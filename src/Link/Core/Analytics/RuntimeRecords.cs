using System.Text.Json;
using System.Text.Json.Nodes;

namespace Link.Core.Analytics;

/// <summary>The XR runtime's own usage records: it appends JSON lines
/// (<c>{"event","props","timestamp","uuid"}</c>) to <c>*.jsonl</c> files in <see cref="DefaultDir"/>. The hub
/// reads them on and remembers how many lines of each file it has taken in a small state file.</summary>
public sealed class RuntimeRecords
{
    public static string DefaultDir => Path.Combine(LinkPaths.XrRuntimeDataDir, "analytics");

    readonly string _dir, _statePath;

    public RuntimeRecords(string dir, string statePath) => (_dir, _statePath) = (dir, statePath);

    public sealed record Rec(string Event, JsonObject Props, DateTime TimestampUtc, string Uuid);

    /// <summary>At most <paramref name="max"/> records not read before, oldest file first.</summary>
    public IReadOnlyList<Rec> Poll(int max)
    {
        var result = new List<Rec>();
        if (!Directory.Exists(_dir)) return result;
        var state = LoadState();
        foreach (var file in Directory.GetFiles(_dir, "*.jsonl").OrderBy(f => f, StringComparer.Ordinal))
        {
            var name = Path.GetFileName(file);
            var done = state.GetValueOrDefault(name);
            string[] lines;
            try { lines = File.ReadAllText(file).Split('\n'); } catch (IOException) { continue; }
            // The last line may still be being written; it is taken once a newline ends it.
            var complete = lines.Length - 1;
            for (var i = done; i < complete && result.Count < max; i++, done++)
            {
                try
                {
                    if (JsonNode.Parse(lines[i]) is not JsonObject o || (string?)o["event"] is not { } ev) continue;
                    var at = DateTime.TryParse((string?)o["timestamp"], null, System.Globalization.DateTimeStyles.RoundtripKind, out var t)
                        ? t.ToUniversalTime() : DateTime.UtcNow;
                    result.Add(new Rec(ev, o["props"] as JsonObject is { } p ? (JsonObject)p.DeepClone() : new JsonObject(), at,
                        (string?)o["uuid"] ?? Guid.NewGuid().ToString()));
                }
                catch (JsonException) { /* a bad line is skipped */ }
            }
            state[name] = done;
            if (result.Count >= max) break;
        }
        SaveState(state);
        return result;
    }

    /// <summary>Reports are off: the runtime's records are not kept for later.</summary>
    public void DeleteAll()
    {
        try
        {
            if (Directory.Exists(_dir)) foreach (var f in Directory.GetFiles(_dir, "*.jsonl")) File.Delete(f);
            File.Delete(_statePath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    Dictionary<string, int> LoadState()
    {
        try { return JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(_statePath)) ?? new(); }
        catch (Exception) { return new(); }
    }

    void SaveState(Dictionary<string, int> state)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
            File.WriteAllText(_statePath, JsonSerializer.Serialize(state));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
