using System.Text.Json.Serialization;
using Link.Core.Localization;
using Link.Core.Logs;

namespace Link.Core.Monitoring;

/// <summary>One thing that happened during a session, as events.jsonl keeps it. Kind "runtime" is the
/// runtime's own log event, "flag" a monitor flag kept with a saved capture, and "monitor" the monitor's
/// own notes (listed, never drawn as chart markers).</summary>
public sealed record SessionEvent(string Kind, string Code, long EpochMs, string Message, bool IsProblem)
{
    /// <summary>Local clock time, for the event lists.</summary>
    [JsonIgnore]
    public string TimeText => DateTimeOffset.FromUnixTimeMilliseconds(EpochMs).LocalDateTime.ToString("HH:mm:ss",
        System.Globalization.CultureInfo.InvariantCulture);

    public static SessionEvent At(DateTime utc, string kind, string code, string message, bool isProblem) =>
        new(kind, code, new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeMilliseconds(),
            message, isProblem);

    /// <summary>The event a service-log line records, or null for any other line: <c>event &lt;code&gt;
    /// &lt;problem|info&gt; &lt;text&gt;</c>, and the runtime's <c>service start</c>/<c>service stop</c>.</summary>
    public static SessionEvent? FromLogLine(string line)
    {
        if (!LogLines.TrySplit(line, out var utc, out var message)) return null;
        var words = message.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length >= 2 && words[0] == "service" && words[1] is "start" or "stop")
            return At(utc, "runtime", "service." + words[1], Describe("service." + words[1], words.Length > 2 ? string.Join(' ', words[2..]) : ""), false);
        if (words.Length < 3 || words[0] != "event") return null;
        var code = words[1];
        return At(utc, "runtime", code, Describe(code, words.Length > 3 ? words[3] : ""), words[2] == "problem");
    }

    // The code's own sentence where the tables have one, with the runtime's detail after it.
    static string Describe(string code, string detail)
    {
        var key = "perf.event." + code;
        var label = L.T(key);
        if (label == key) label = code;
        return detail.Length == 0 ? label : $"{label} ({detail})";
    }
}
