using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Link.Core.Localization;
using Link.Core.Runtime;

namespace Link.Core.Logs;

/// <summary>Frame dumps: asked of the runtime over its tool pipe, answered in its service log
/// (<c>framedump &lt;trigger&gt; pending|written dir=..|failed reason=..</c>), and kept by it on disk under
/// <c>&lt;XrRuntimeDataDir&gt;/framedumps/&lt;name&gt;/</c> with a <c>framedump.json</c> describing each.</summary>
public static class FrameDump
{
    public enum Outcome { None, Pending, Written, Failed }

    public sealed record Result(Outcome Outcome, string? Dir, int Frames, string? Reason);

    public sealed record Capture(string Name, string Dir, DateTime Time, int Frames, string Note, bool CrossGpu, string Output);

    static string Root => Path.Combine(LinkPaths.XrRuntimeDataDir, "framedumps");

    /// <summary>Asks for a dump of <paramref name="frames"/> frames of <paramref name="output"/> (null: the
    /// runtime's default output) and returns the trigger the runtime will answer under. Throws with a
    /// sentence for the user when the runtime is not there or refuses.</summary>
    public static string Ask(int frames, string note, string? output)
    {
        var answer = RuntimeTools.Ask(new JsonObject
        {
            ["cmd"] = "framedump", ["frames"] = frames, ["note"] = note ?? "", ["output"] = output,
        }) ?? throw new InvalidOperationException(L.T("perf.frames.noRuntime"));
        if (answer["error"]?.GetValue<string>() is { Length: > 0 } error) throw new InvalidOperationException(error);
        return answer["trigger"]?.GetValue<string>() is { Length: > 0 } trigger
            ? trigger
            : throw new InvalidOperationException(L.T("perf.frames.noTrigger"));
    }

    /// <summary>Folds new log lines into what is known of one trigger's dump. Final outcomes stay final.</summary>
    public static Result Scan(IEnumerable<string> newLines, string trigger, Result previous)
    {
        var result = previous;
        foreach (var line in newLines)
        {
            if (result.Outcome is Outcome.Written or Outcome.Failed) break;
            var words = LogLines.Message(line).Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 3 || words[0] != "framedump" || words[1] != trigger) continue;
            var p = LogLines.Pairs(words.Length > 3 ? words[3] : "", lastTakesRest: true);
            result = words[2] switch
            {
                "pending" => result with { Outcome = Outcome.Pending },
                "written" => new Result(Outcome.Written, p.GetValueOrDefault("dir"),
                    (int)(LogLines.Number(p.GetValueOrDefault("frames")) ?? 0), null),
                "failed" => new Result(Outcome.Failed, null, 0, p.GetValueOrDefault("reason") ?? ""),
                _ => result,
            };
        }
        return result;
    }

    /// <summary>The dumps on disk, newest first. A folder without a readable framedump.json is still listed,
    /// with what its folder tells.</summary>
    public static IReadOnlyList<Capture> List(int max)
    {
        if (!Directory.Exists(Root)) return Array.Empty<Capture>();
        return new DirectoryInfo(Root).GetDirectories()
            .Select(Read)
            .OrderByDescending(c => c.Time)
            .Take(max)
            .ToList();
    }

    static Capture Read(DirectoryInfo dir)
    {
        JsonObject? meta = null;
        try { meta = JsonNode.Parse(File.ReadAllText(Path.Combine(dir.FullName, "framedump.json"))) as JsonObject; }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
        string Text(string key) => meta?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
        var time = DateTime.TryParse(Text("time"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var t)
            ? t.ToLocalTime() : dir.CreationTime;
        int frames = meta?["frames"] is JsonValue f && f.TryGetValue<int>(out var n)
            ? n : dir.GetFiles().Count(x => x.Name != "framedump.json");
        bool cross = meta?["crossGpu"] is JsonValue c && c.TryGetValue<bool>(out var b) && b;
        return new Capture(dir.Name, dir.FullName, time, frames, Text("note"), cross, Text("output"));
    }
}
