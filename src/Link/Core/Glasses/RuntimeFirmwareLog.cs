using System.Globalization;
using System.Text;

namespace Link.Core.Glasses;

/// <summary>The firmware versions the XR runtime read from the glasses: its service log carries
/// <c>glasses pid=0x&lt;PID&gt; firmware=&lt;version&gt;</c> each time it opens them. The log is read on from
/// where the last call stopped; versions the hub read itself (after a flash) are noted beside them.</summary>
public sealed class RuntimeFirmwareLog
{
    public static RuntimeFirmwareLog Shared { get; } = new();

    readonly object _gate = new();
    readonly Dictionary<int, FirmwareReading> _fromLog = new(), _noted = new();
    string? _path;
    long _offset;

    /// <summary>The newest reading for an application-mode PID, from the log or noted here.</summary>
    public FirmwareReading? Latest(int pid)
    {
        lock (_gate)
        {
            ReadOn(LinkPaths.ServiceLog);
            _fromLog.TryGetValue(pid, out var a);
            _noted.TryGetValue(pid, out var b);
            return a is null ? b : b is null ? a : (b.ReadAt > a.ReadAt ? b : a);
        }
    }

    /// <summary>Records a version the hub itself read just now, so the pages agree before the runtime logs it.</summary>
    public void Note(int pid, string version)
    {
        lock (_gate) _noted[pid] = new FirmwareReading(version, DateTime.Now);
    }

    /// <summary>The version the glasses went back to after an update to <paramref name="target"/>: the latest
    /// reading if it was taken after <paramref name="sinceUtc"/> and differs from the target; else null.</summary>
    public static string? RevertedTo(FirmwareReading? latest, string target, DateTime sinceUtc)
        => latest is { ReadAt: { } at } && at.ToUniversalTime() > sinceUtc && latest.Version != target ? latest.Version : null;

    void ReadOn(string path)
    {
        // Another log (another user profile, a test's data root) starts from scratch.
        if (path != _path) { _path = path; _offset = 0; _fromLog.Clear(); _noted.Clear(); }
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (fs.Length < _offset) { _offset = 0; _fromLog.Clear(); }   // rotated or cut
            if (fs.Length == _offset) return;
            fs.Position = _offset;
            var bytes = new byte[fs.Length - _offset];
            fs.ReadExactly(bytes);
            // Only whole lines are taken; a line still being written is read next time.
            var end = Array.LastIndexOf(bytes, (byte)'\n');
            if (end < 0) return;
            _offset += end + 1;
            foreach (var line in Encoding.UTF8.GetString(bytes, 0, end).Split('\n'))
                if (Parse(line) is { } r) _fromLog[r.Pid] = r.Reading;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    static (int Pid, FirmwareReading Reading)? Parse(string line)
    {
        line = line.TrimEnd('\r');
        const int stamp = 23;   // "yyyy-MM-dd HH:mm:ss.fff"
        if (line.Length < stamp + 8 || string.CompareOrdinal(line, stamp + 1, "glasses ", 0, 8) != 0) return null;
        string? pid = null, fw = null;
        foreach (var part in line[(stamp + 9)..].Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part.StartsWith("pid=0x", StringComparison.OrdinalIgnoreCase)) pid = part[6..];
            else if (part.StartsWith("firmware=", StringComparison.Ordinal)) fw = part[9..];
        }
        if (pid is null || string.IsNullOrEmpty(fw) || !int.TryParse(pid, NumberStyles.HexNumber, null, out var p)) return null;
        DateTime? at = DateTime.TryParseExact(line.AsSpan(0, stamp), "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal, out var t) ? t : null;
        return (p, new FirmwareReading(fw, at));
    }
}
