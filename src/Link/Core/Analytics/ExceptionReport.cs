using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Link.Core.Analytics;

/// <summary>Builds <c>$exception</c> properties from a .NET exception or a V8 (main/renderer) error: type, message
/// and raw frames, with user folder names taken out of messages and paths.</summary>
public static partial class ExceptionReport
{
    const int MaxFrames = 30;

    public static JsonObject FromDotNet(Exception e, bool handled, string source)
    {
        var frames = new System.Diagnostics.StackTrace(e, true).GetFrames()
            .Select(f => (Function: f.GetMethod() is { } m ? $"{m.DeclaringType?.FullName}.{m.Name}" : "?",
                File: f.GetFileName(), Line: f.GetFileLineNumber()));
        return Build(e.GetType().FullName ?? e.GetType().Name, e.Message, frames, handled, source);
    }

    /// <summary>V8 stacks: the first line repeats the message; frames read "at fn (file:line:col)" or "at file:line:col".</summary>
    public static JsonObject FromV8(string type, string message, string? stack, bool handled, string source)
    {
        var frames = (stack ?? "").Split('\n').Select(l => V8Frame().Match(l.Trim())).Where(m => m.Success)
            .Select(m => (Function: m.Groups["fn"].Success ? m.Groups["fn"].Value : "<anonymous>",
                File: (string?)m.Groups["file"].Value, Line: int.Parse(m.Groups["line"].Value)));
        return Build(type, message, frames, handled, source);
    }

    /// <summary>Stable across runs and machines: the type and the top frames' functions.</summary>
    public static string Fingerprint(JsonObject props)
    {
        var ex = props["$exception_list"]![0]!;
        var top = (ex["stacktrace"]?["frames"] as JsonArray ?? new JsonArray()).Take(5).Select(f => (string?)f!["function"]);
        var text = (string?)ex["type"] + "|" + string.Join("|", top);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16];
    }

    static JsonObject Build(string type, string message, IEnumerable<(string Function, string? File, int Line)> frames, bool handled, string source)
    {
        var list = new JsonArray();
        foreach (var (fn, file, line) in frames.Take(MaxFrames))
        {
            var f = new JsonObject { ["function"] = fn, ["platform"] = "custom", ["lang"] = source == "backend" ? "dotnet" : "javascript" };
            if (!string.IsNullOrEmpty(file)) f["filename"] = Scrub(file);
            if (line > 0) f["lineno"] = line;
            list.Add(f);
        }
        return new JsonObject
        {
            ["$exception_list"] = new JsonArray(new JsonObject
            {
                ["type"] = type,
                ["value"] = Scrub(message),
                ["mechanism"] = new JsonObject { ["handled"] = handled, ["type"] = "generic" },
                ["stacktrace"] = new JsonObject { ["type"] = "raw", ["frames"] = list },
            }),
            ["$exception_source"] = source,
            ["handled"] = handled,
        };
    }

    /// <summary>Replaces the user's folder name in Windows and Unix home paths.</summary>
    static string Scrub(string text) => UserFolder().Replace(text, m => m.Groups[1].Value + "<user>");

    [GeneratedRegex(@"((?:[A-Za-z]:)?[\\/](?:Users|home)[\\/])[^\\/\s:]+", RegexOptions.IgnoreCase)]
    private static partial Regex UserFolder();

    [GeneratedRegex(@"^at (?:(?<fn>.+?) \()?(?<file>[^()]+?):(?<line>\d+):\d+\)?$")]
    private static partial Regex V8Frame();
}
