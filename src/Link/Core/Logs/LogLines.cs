using System.Globalization;
using System.Text.RegularExpressions;

namespace Link.Core.Logs;

/// <summary>How a log line reads, for colouring it on the page (sent lowercase).</summary>
public enum LineKind { Plain, Block, Event, Problem, Warning, Error }

/// <summary>The service log's line grammar: <c>yyyy-MM-dd HH:mm:ss.fff message</c>, local time.</summary>
public static class LogLines
{
    const string StampFormat = "yyyy-MM-dd HH:mm:ss.fff";

    /// <summary>Splits a line into its stamp (as UTC) and its message. False for a line without a stamp
    /// (an OutputDebugString line, a wrapped continuation).</summary>
    public static bool TrySplit(string line, out DateTime utc, out string message)
    {
        utc = default;
        message = line;
        if (line.Length < StampFormat.Length
            || !DateTime.TryParseExact(line.AsSpan(0, StampFormat.Length), StampFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal, out var local))
            return false;
        utc = local.ToUniversalTime();
        message = line.Length > StampFormat.Length ? line[(StampFormat.Length + 1)..] : "";
        return true;
    }

    /// <summary>The message part, whether or not the line carries a stamp.</summary>
    public static string Message(string line) => TrySplit(line, out _, out var m) ? m : line;

    public static LineKind Classify(string line)
    {
        var m = Message(line);
        if (m.StartsWith("renderlog ", StringComparison.Ordinal)) return LineKind.Block;
        if (m.StartsWith("event ", StringComparison.Ordinal))
            return m.Contains(" problem", StringComparison.Ordinal) ? LineKind.Problem : LineKind.Event;
        if (Has(m, "error") || Has(m, "fail") || Has(m, "fatal") || Has(m, "exception")) return LineKind.Error;
        if (Has(m, "warn")) return LineKind.Warning;
        return LineKind.Plain;
    }

    static bool Has(string s, string word) => s.Contains(word, StringComparison.OrdinalIgnoreCase);

    /// <summary><c>key=value</c> pairs of a message. A value runs to the next space, or between double quotes
    /// (the runtime quotes values with spaces); with <paramref name="lastTakesRest"/> an unquoted last value
    /// takes the rest of the line (free text such as <c>reason=...</c>).</summary>
    public static Dictionary<string, string> Pairs(string text, bool lastTakesRest = false)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (Match m in PairPattern.Matches(text))
        {
            var value = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
            if (lastTakesRest && !m.Groups[2].Success && !PairPattern.IsMatch(text, m.Index + m.Length))
                value = text[m.Groups[3].Index..].TrimEnd();
            result[m.Groups[1].Value] = value;
        }
        return result;
    }

    static readonly Regex PairPattern = new(@"(?<!\S)([^\s=""]+)=(?:""([^""]*)""|(\S*))", RegexOptions.Compiled);

    public static double? Number(string? s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
}
