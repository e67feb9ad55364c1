using System.Globalization;
using System.Text.Json.Nodes;

namespace Link.Core.Health;

/// <summary>The runtime's <c>event &lt;code&gt; &lt;problem|info&gt; &lt;key=value …&gt;</c> lines in its service
/// log. Each becomes an <see cref="Event"/>; display mode switches are named
/// <c>glasses:display_mode_change</c> {to: xr|2d, result: settled}, problems <c>app:error_message_show</c>
/// {area: runtime, message_id: code}, the rest <c>runtime:&lt;code&gt;</c>.</summary>
public static class RuntimeLogEvents
{
    /// <summary>One runtime event. <paramref name="Props"/> holds the line's key=value fields (mutable: listeners
    /// add their own); <paramref name="At"/> is the line's local time.</summary>
    public sealed record Event(string Name, string Code, bool IsProblem, DateTime At, JsonObject Props)
    {
        public string? Field(string key) => Props[key]?.GetValue<string>();
    }

    const string Stamp = "yyyy-MM-dd HH:mm:ss.fff";

    /// <summary>The event a service log line carries, or null for any other line.</summary>
    public static Event? Parse(string line)
    {
        line = line.TrimEnd('\r');
        if (line.Length < Stamp.Length + 8 || string.CompareOrdinal(line, Stamp.Length + 1, "event ", 0, 6) != 0) return null;
        if (!DateTime.TryParseExact(line.AsSpan(0, Stamp.Length), Stamp, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var at))
            return null;
        var rest = line[(Stamp.Length + 7)..];
        var parts = rest.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) return null;
        var props = Fields(parts.Length > 2 ? parts[2] : "");
        var code = parts[0];
        var name = "runtime:" + code.Replace('.', '_');
        if (code is "display.direct" or "display.extended")
        {
            name = "glasses:display_mode_change";
            props["to"] = code == "display.direct" ? "xr" : "2d";
            props["result"] ??= "settled";
        }
        else if (parts[1] == "problem")
        {
            // A problem the runtime reports is an error it shows the user, in analytics' terms.
            name = "app:error_message_show";
            props["area"] = "runtime";
            props["message_id"] = code;
        }
        return new Event(name, code, parts[1] == "problem", at, props);
    }

    /// <summary><c>key=value</c> fields; a value with spaces is written in double quotes.</summary>
    public static JsonObject Fields(string text)
    {
        var o = new JsonObject();
        for (int i = 0; i < text.Length;)
        {
            while (i < text.Length && text[i] == ' ') i++;
            int eq = text.IndexOf('=', i);
            if (eq < 0) break;
            var key = text[i..eq];
            string value;
            if (eq + 1 < text.Length && text[eq + 1] == '"')
            {
                int close = text.IndexOf('"', eq + 2);
                if (close < 0) close = text.Length;
                value = text[(eq + 2)..close];
                i = close + 1;
            }
            else
            {
                int sp = text.IndexOf(' ', eq);
                if (sp < 0) sp = text.Length;
                value = text[(eq + 1)..sp];
                i = sp;
            }
            if (key.Length > 0 && !key.Contains(' ')) o[key] = value;
        }
        return o;
    }
}
