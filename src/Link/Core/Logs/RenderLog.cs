using Link.Core.Analysis;
using Link.Core.Monitoring;

namespace Link.Core.Logs;

/// <summary>The render-log blocks and runtime events of a run of service-log lines. One parser for the
/// live monitor, the diagnostic run and a loaded session: feed lines as they come, or Parse them at once.
/// Not thread-safe; a live reader locks around it.</summary>
public sealed class RenderLog
{
    readonly List<RenderLogBlock> _blocks = new();
    readonly List<SessionEvent> _events = new();

    // The block being read: its begin line's stamp and numbers, its fields, late frames and lines.
    DateTime _beginUtc;
    long _seq;
    int _framesTotal;
    List<BlockField>? _fields;
    List<LateFrame> _late = new();
    List<string> _raw = new();

    /// <summary>Complete blocks with frames in them, in log order. A block with frames_total 0 is the runtime
    /// draining its pool with no app to pair with, and does not count.</summary>
    public IReadOnlyList<RenderLogBlock> Blocks => _blocks;
    public IReadOnlyList<SessionEvent> Events => _events;

    public static RenderLog Parse(IEnumerable<string> lines)
    {
        var log = new RenderLog();
        log.AddRange(lines);
        return log;
    }

    public void AddRange(IEnumerable<string> lines)
    {
        foreach (var line in lines) Add(line);
    }

    public void Add(string line)
    {
        if (!LogLines.TrySplit(line, out var utc, out var message)) return;
        if (!message.StartsWith("renderlog ", StringComparison.Ordinal))
        {
            if (SessionEvent.FromLogLine(line) is { } e) _events.Add(e);
            return;
        }

        var body = message["renderlog ".Length..].Trim();
        if (body.StartsWith("begin", StringComparison.Ordinal))
        {
            // A begin inside an open block means the last one never ended: it is dropped unpaired.
            var p = LogLines.Pairs(body);
            _beginUtc = utc;
            _seq = (long)(LogLines.Number(p.GetValueOrDefault("seq")) ?? 0);
            _framesTotal = (int)(LogLines.Number(p.GetValueOrDefault("frames_total")) ?? 0);
            _fields = new();
            _late = new();
            _raw = new() { line };
            return;
        }
        if (_fields is null) return;
        _raw.Add(line);
        if (body == "end") { Close(); return; }
        if (body.StartsWith("late ", StringComparison.Ordinal))
        {
            var p = LogLines.Pairs(body);
            _late.Add(new LateFrame((long)(LogLines.Number(p.GetValueOrDefault("frame")) ?? 0),
                LogLines.Number(p.GetValueOrDefault("slot")) is { } s ? (int)s : null,
                LogLines.Number(p.GetValueOrDefault("cpu")), LogLines.Number(p.GetValueOrDefault("bridge")),
                LogLines.Number(p.GetValueOrDefault("gpu")), LogLines.Number(p.GetValueOrDefault("done"))));
            return;
        }
        if (Field(body) is { } f) _fields.Add(f);
    }

    // "<Section> | <Group> | <Key> = <value>" or "... = avg <a> min <m> max <M>"; "-" reads as no value.
    static BlockField? Field(string body)
    {
        int eq = body.IndexOf('=');
        if (eq < 0) return null;
        var path = body[..eq].Split('|', StringSplitOptions.TrimEntries);
        if (path.Length != 3) return null;
        var value = body[(eq + 1)..].Trim();
        if (!value.StartsWith("avg ", StringComparison.Ordinal))
            return new BlockField(path[0], path[1], path[2], true, LogLines.Number(value), null, null, null);
        var words = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        double? After(string word) => Array.IndexOf(words, word) is var i and >= 0 && i + 1 < words.Length
            ? LogLines.Number(words[i + 1]) : null;
        return new BlockField(path[0], path[1], path[2], false, null, After("avg"), After("min"), After("max"));
    }

    void Close()
    {
        var fields = _fields!;
        _fields = null;
        if (_framesTotal <= 0) return;

        BlockField? Get(string s, string g, string k) =>
            fields.LastOrDefault(f => f.Section == s && f.Group == g && f.Key == k);
        double? One(string s, string g, string k) => Get(s, g, k)?.Value;
        int? Count(string s, string g, string k) => One(s, g, k) is { } v ? (int)Math.Round(v) : null;
        double? Avg(string s, string g, string k) => Get(s, g, k)?.Avg;

        _blocks.Add(new RenderLogBlock
        {
            ArrivedUtc = _beginUtc,
            Seq = _seq,
            FramesTotal = _framesTotal,
            AppFps = One("App", "Frames", "fps"),
            AppLate = Count("App", "Frames", "late"),
            AppCostAvg = Avg("App", "Cost", "frame"),
            AppCpuAvg = Avg("App", "Cost", "cpu"),
            DrawTop = Count("Warp", "Frames", "drawn"),
            OnTime = Count("Warp", "Frames", "onTime"),
            LateTop = Count("Warp", "Frames", "late"),
            DropTotal = Count("Warp", "Frames", "dropped") ?? 0,
            WarpCostAvg = Avg("Warp", "Cost", "frame"),
            M2pMidAvg = Avg("M2P", "Latency", "mid"),
            M2pTopAvg = Avg("M2P", "Latency", "top"),
            M2pBottomAvg = Avg("M2P", "Latency", "bottom"),
            Fields = fields,
            LateFrames = _late,
            RawLines = _raw,
        });
    }
}
