using System.Text;

namespace Link.Core.Logs;

/// <summary>One run of the XR runtime service: from its <c>service start</c> line in the service log.</summary>
public sealed record RuntimeRun(DateTime StartLocal, string? Version);

/// <summary>Finds runtime runs in the service log (<c>yyyy-MM-dd HH:mm:ss.fff service start version=…</c>,
/// local time). The log holds many runs and only grows, so it is read from the end.</summary>
public static class RuntimeRuns
{
    /// <summary>The last run that began in the log, or null when there is no log or no start line in it.</summary>
    public static RuntimeRun? Last(string serviceLogPath)
    {
        try
        {
            using var fs = new FileStream(serviceLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Widen a tail window until a start line turns up or the whole file has been read; the
            // newest run is almost always in the first window.
            for (long window = 256 * 1024; ; window *= 4)
            {
                var from = Math.Max(0, fs.Length - window);
                fs.Position = from;
                var bytes = new byte[fs.Length - from];
                fs.ReadExactly(bytes);
                var lines = Encoding.UTF8.GetString(bytes).Split('\n');
                // A window that starts mid-file starts mid-line: its first piece is not a whole line.
                for (var i = lines.Length - 1; i >= (from > 0 ? 1 : 0); i--)
                    if (ParseStart(lines[i]) is { } run) return run;
                if (from == 0) return null;
            }
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    static RuntimeRun? ParseStart(string line)
    {
        if (!LogLines.TrySplit(line.TrimEnd('\r'), out var utc, out var message)
            || !message.StartsWith("service start", StringComparison.Ordinal)) return null;
        return new RuntimeRun(utc.ToLocalTime(), LogLines.Pairs(message).GetValueOrDefault("version"));
    }
}
