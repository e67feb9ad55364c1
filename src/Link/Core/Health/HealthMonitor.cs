using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using Link.Core.Glasses;
using Link.Core.Hosts;
using Link.Core.Logs;
using Link.Core.Runtime;
using Link.Core.WebXr;

namespace Link.Core.Health;

/// <summary>Watches the glasses (USB node, driver, display), the XR runtime (its tool pipe and its service log)
/// and the GPU, and keeps one current <see cref="HealthState"/>. It measures again on every USB change, whenever
/// the service log grows, and every few seconds; <see cref="Changed"/> fires when the state changes.</summary>
public sealed class HealthMonitor : IDisposable
{
    /// <summary>A third-party app connected to or left the runtime (from the service log).</summary>
    public sealed record XrAppEvent(string AppName, bool Connected, string? EndReason);

    // The runtime drops an idle direct mode back to 2D after this long; the hub warns until then.
    static readonly TimeSpan FallbackAfter = TimeSpan.FromSeconds(30);
    static readonly TimeSpan AttachWindow = TimeSpan.FromSeconds(10);
    static readonly TimeSpan SwitchWindow = TimeSpan.FromSeconds(5);
    static readonly TimeSpan MeasureEvery = TimeSpan.FromSeconds(3);
    const int HistoryCap = 100;

    readonly IDeviceHost _host;
    readonly object _gate = new();
    readonly List<HealthState> _history = new();
    readonly Dictionary<int, string?> _endCauses = new();
    IDisposable? _usbWatch;
    Timer? _timer;
    volatile Facts _facts = Facts.None;
    HealthState _current = HealthState.Make("no-glasses", HealthLevel.Info, HealthRepair.User, true);
    DateTime _lastMeasure, _glassesSince, _switchingUntil;
    DateTime? _idleDirectSince;
    bool _directSeen, _runStopped = true, _sawRun, _usbChanged;
    string? _logPath;
    long _logOffset;
    int _xrRun;

    public HealthMonitor(IDeviceHost host) { _host = host; _history.Add(_current); }

    public Func<bool> HagsOnNvidiaGpu { get; set; } = () => false;
    public Func<bool> HagsSwitchedOff { get; set; } = () => false;
    public Func<bool>? FirmwareUpdating { get; set; }
    public Func<bool>? FirmwareChecking { get; set; }

    public event Action<HealthState>? Changed;
    public event Action<XrAppEvent>? XrApp;
    /// <summary>Display mode switches and problem events the runtime logged.</summary>
    public event Action<RuntimeLogEvents.Event>? RuntimeEvent;

    public HealthState Current => _current;
    public IReadOnlyList<HealthState> History() { lock (_history) return _history.ToList(); }

    public UsbDeviceInfo? Glasses => _facts.Glasses;
    public bool FirmwareOld => _facts.FirmwareOld;
    public bool DirectMode => _facts.DirectMode;
    public bool HeadMounted => _facts.HeadMounted;
    public bool SessionActive => _facts.SessionActive;
    /// <summary>The runtime is asked for direct mode (an XR session) and can't give it.</summary>
    public bool NoDirectMode => _facts.NoDirectMode;
    /// <summary>No direct mode because of the GPU scheduling (HAGS on NVIDIA).</summary>
    public bool GpuNoDirectMode => _facts.NoDirectMode && _facts.HagsOn;
    public DateTime? FallbackTo2dAt => _facts.FallbackAt;
    public (int Width, int Height, int Hz)? PanelMode => _facts.Panel;
    /// <summary>The glasses hang off an integrated GPU's port while a discrete GPU with ports of its own exists.</summary>
    public (string? Glasses, string? Discrete)? IntegratedPort => _facts.IntegratedPort;
    /// <summary>The glasses hang off an integrated GPU and the discrete GPU has no port to move them to.</summary>
    public (string? Glasses, string? Discrete)? NoDiscretePort => _facts.NoDiscretePort;
    /// <summary>Rendering and the glasses' display sit on different GPUs; null when unknown.</summary>
    public bool? CrossGpu => _facts.IntegratedPort is not null || _facts.NoDiscretePort is not null ? true : null;
    public string? ActiveApplicationName => _facts.Clients.FirstOrDefault(c => c.Foreground)?.Name;
    /// <summary>"supported" once direct mode was seen since the start; else why not ("hags", "unavailable"), or
    /// null while nothing asked for it.</summary>
    public string? DirectModeProbe => _directSeen ? "supported" : GpuNoDirectMode ? "hags" : NoDirectMode ? "unavailable" : null;
    /// <summary>"restart" when HAGS was turned off and Windows must restart, "turn-off" when it blocks direct mode.</summary>
    public string? HagsAdvice => _facts.HagsOff ? "restart" : GpuNoDirectMode ? "turn-off" : null;

    /// <summary>Counts the XR sessions the runtime logged; the current one's number (the log is read first, as the
    /// session that just began may not have been read yet).</summary>
    public int RuntimeRun
    {
        get { try { lock (_gate) { ReadLog(); return _xrRun; } } finally { Flush(); } }
    }

    /// <summary>Why XR session <paramref name="run"/> ended, from the runtime's log; null while unknown.</summary>
    public string? XrEndCause(int run)
    {
        try { lock (_gate) { ReadLog(); return _endCauses.GetValueOrDefault(run); } }
        finally { Flush(); }
    }

    /// <summary>An app name as analytics and the pages compare it: no folder, no ".exe", lower case.</summary>
    public static string NormalizeAppName(string name)
    {
        var n = Path.GetFileName(name.Trim().Replace('\\', '/'));
        if (n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) n = n[..^4];
        return n.Trim().ToLowerInvariant();
    }

    public void Start()
    {
        lock (_gate) SkipToLogEnd();
        _usbWatch = _host.WatchUsb(_ => { _usbChanged = true; ThreadPool.UnsafeQueueUserWorkItem(_ => Tick(), null); });
        _timer = new Timer(_ => Tick(), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
        Localization.L.LanguageChanged += OnLanguage;
    }

    // The page shows the state's own texts, so a language switch re-tells the same state in the new language.
    void OnLanguage()
    {
        lock (_gate) { _current = _current.Localized(); Raise(Changed, _current); }
        Flush();
    }

    /// <summary>Measures now, synchronously.</summary>
    public void Refresh()
    {
        try { lock (_gate) Measure(); }
        finally { Flush(); }
    }

    /// <summary>The apps connected to the runtime; none while it doesn't answer.</summary>
    public IReadOnlyList<RuntimeClient> RuntimeClients() => AskClients();

    /// <summary>Takes the glasses to 2D, but only while the hub warns that the runtime is about to do so (the
    /// promise the page and the tray make); otherwise false and nothing happens.</summary>
    public bool RequestTo2d()
    {
        if (FallbackTo2dAt is null) return false;
        if (RuntimeTools.Ask(new JsonObject { ["cmd"] = "to2d" })?["ok"]?.GetValue<bool>() != true) return false;
        lock (_gate) _switchingUntil = DateTime.UtcNow + SwitchWindow;
        Refresh();
        return true;
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _usbWatch?.Dispose();
        Localization.L.LanguageChanged -= OnLanguage;
    }

    // ---- measuring --------------------------------------------------------------------------------------

    void Tick()
    {
        // A tick that finds a measurement running is dropped; the next one comes within a second.
        if (!Monitor.TryEnter(_gate)) return;
        try
        {
            bool grew = ReadLog();
            if (grew || _usbChanged || DateTime.UtcNow - _lastMeasure >= MeasureEvery) Measure();
        }
        catch (Exception e) { HubLog.Write("health", "measure failed: " + e.Message); }
        finally { Monitor.Exit(_gate); Flush(); }
    }

    void Measure()
    {
        _usbChanged = false;
        _lastMeasure = DateTime.UtcNow;
        ReadLog();
        var now = DateTime.UtcNow;
        IReadOnlyList<UsbDeviceInfo> usb = Try(_host.GetUsbDevices, Array.Empty<UsbDeviceInfo>());
        IReadOnlyList<DisplayInfo> displays = Try(_host.GetDisplays, Array.Empty<DisplayInfo>());
        var glasses = GlassesCatalog.FindGlasses(usb);
        if (glasses is null) _glassesSince = default;
        else if (_facts.Glasses?.InstanceId != glasses.InstanceId || _glassesSince == default) _glassesSince = now;
        var display = glasses is null ? null : GlassesCatalog.FindDisplay(displays);
        var status = RuntimeTools.Ask(new JsonObject { ["cmd"] = "status" }, 1000);
        var clients = status is null ? (IReadOnlyList<RuntimeClient>)Array.Empty<RuntimeClient>() : AskClients();
        bool running = status?["running"]?.GetValue<bool>() == true;
        bool direct = running && glasses is not null && Bool(status, "directMode");
        bool session = running && Bool(status, "sessionActive");
        if (direct) _directSeen = true;
        // Direct mode with no session left: the runtime will go back to 2D by itself soon.
        _idleDirectSince = direct && !session ? _idleDirectSince ?? now : null;
        (int, int, int)? panel = running && glasses is not null && status?["panel"] is JsonObject p
            ? ((int)p["width"]!, (int)p["height"]!, (int)p["hz"]!) : null;
        var (integrated, noDiscrete) = Ports(display, displays);
        bool noDirect = glasses is not null && session && !direct;
        var fw = glasses is null ? null : RuntimeFirmwareLog.Shared.Latest(glasses.Pid)?.Version;
        var min = glasses is null ? null : GlassesCatalog.Lookup(glasses.Pid)?.MinFirmware;
        var f = new Facts(glasses, display, status, running, clients, direct, session, running && Bool(status, "headMounted"),
            noDirect, noDirect && Safe(HagsOnNvidiaGpu), Safe(HagsSwitchedOff),
            fw is not null && min is not null && FirmwareUpdates.Compare(fw, min) < 0,
            _idleDirectSince + FallbackAfter, panel, integrated, noDiscrete);
        _facts = f;
        Set(Decide(f, now));
    }

    /// <summary>The one state to show, by precedence: what blocks the glasses outright first, then the
    /// runtime, then XR in use, then advice, then ok.</summary>
    HealthState Decide(Facts f, DateTime now)
    {
        var g = f.Glasses;
        if (FirmwareUpdating?.Invoke() == true) return Make("firmware-updating", HealthLevel.Info, HealthRepair.None, false);
        if (FirmwareChecking?.Invoke() == true) return Make("firmware-checking", HealthLevel.Info, HealthRepair.None, false);
        if (g is null) return Make("no-glasses", HealthLevel.Info, HealthRepair.User, true);
        // Problem 28 = no driver installed; no bound service at all says the same.
        if (g.ErrorCode == 28 || g.Driver.Length == 0) return Make("driver-missing", HealthLevel.Error, HealthRepair.User, true, true);
        if (g.ErrorCode is int code) return Make("device-error", HealthLevel.Error, HealthRepair.User, true, true, code.ToString());
        if (now < _switchingUntil) return Make("switching", HealthLevel.Info, HealthRepair.None, false);
        bool attaching = now - _glassesSince < AttachWindow;
        if (f.Display is null && !f.DirectMode && attaching) return Make("attaching", HealthLevel.Info, HealthRepair.None, true);
        if (!f.Running)
        {
            if (RuntimeConnection.Instance.Starting) return Make("starting", HealthLevel.Info, HealthRepair.Automatic, false);
            // A run that began and never logged its stop ended by a crash: it is being got back.
            return _sawRun && !_runStopped
                ? Make("reconnecting", HealthLevel.Warning, HealthRepair.Automatic, true)
                : Make("runtime-off", HealthLevel.Warning, HealthRepair.Automatic, true);
        }
        if (f.Status?["glassesOpen"]?.GetValue<bool>() == false) return Make("page-glasses", HealthLevel.Info, HealthRepair.None, false);
        if (f.Display is null && !f.DirectMode) return Make("no-display", HealthLevel.Warning, HealthRepair.User, true);
        // HAGS switched off waits for a restart of Windows: HwSchMode no longer says 2, so HagsOn is false by then.
        if (f.HagsOff) return Make("hags-restart", HealthLevel.Warning, HealthRepair.User, true, true);
        if (f.HagsOn) return Make("hags-on", HealthLevel.Warning, HealthRepair.User, true, true);
        if (f.SessionActive)
        {
            var fg = f.Clients.FirstOrDefault(c => c.Foreground);
            return fg is null || IsHubOwn(fg.Pid)
                ? Make("in-xr", HealthLevel.Info, HealthRepair.None, false)
                : Make("app-in-xr", HealthLevel.Info, HealthRepair.None, false, false, fg.Name);
        }
        if (f.FirmwareOld) return Make("firmware-old", HealthLevel.Warning, HealthRepair.User, true, true);
        if (f.IntegratedPort is { } ip) return Make("integrated-port", HealthLevel.Warning, HealthRepair.User, true, false, ip.Glasses ?? "", ip.Discrete ?? "");
        if (f.FallbackAt is { } at) return Make("fallback-2d", HealthLevel.Info, HealthRepair.None, false, true, at.ToLocalTime().ToString("HH:mm:ss"));
        return f.DirectMode ? Make("ready-3d", HealthLevel.Ok, HealthRepair.None, false) : Make("ready", HealthLevel.Ok, HealthRepair.None, false);
    }

    HealthState Make(string code, HealthLevel level, HealthRepair repair, bool problem, bool action = false, params string[] args)
    {
        var s = HealthState.Make(code, level, repair, problem, action, args);
        // The state that lasts keeps its instance (and its Since), so the page sees no change.
        return _current.Same(s) ? _current : s;
    }

    void Set(HealthState s)
    {
        if (ReferenceEquals(s, _current)) return;
        _current = s;
        lock (_history)
        {
            _history.Add(s);
            if (_history.Count > HistoryCap) _history.RemoveAt(0);
        }
        Raise(Changed, s);
    }

    // Listeners run after the monitor's lock is released: they take their own locks and read the monitor
    // back, which must not happen in the other order on another thread.
    readonly List<Action> _outbox = new();

    void Raise<T>(Action<T>? handlers, T arg)
    {
        if (handlers is null) return;
        lock (_outbox)
            foreach (Action<T> h in handlers.GetInvocationList())
                _outbox.Add(() => { try { h(arg); } catch (Exception e) { HubLog.Write("health", "listener failed: " + e.Message); } });
    }

    void Flush()
    {
        while (true)
        {
            Action[] due;
            lock (_outbox) { due = _outbox.ToArray(); _outbox.Clear(); }
            if (due.Length == 0) return;
            foreach (var a in due) a();
        }
    }

    static IReadOnlyList<RuntimeClient> AskClients()
    {
        if (RuntimeTools.Ask(new JsonObject { ["cmd"] = "clients" }, 1000)?["clients"] is not JsonArray list) return Array.Empty<RuntimeClient>();
        return list.OfType<JsonObject>().Select(c => new RuntimeClient((string?)c["name"] ?? "", (string?)c["api"] ?? "",
            (int?)c["pid"] ?? 0, (bool?)c["foreground"] ?? false)).ToList();
    }

    /// <summary>Which GPU ports the glasses use: on an integrated GPU, with or without a discrete GPU that
    /// has displays of its own.</summary>
    ((string?, string?)? Integrated, (string?, string?)? NoDiscrete) Ports(DisplayInfo? glassesDisplay, IReadOnlyList<DisplayInfo> displays)
    {
        var adapter = glassesDisplay?.AdapterName;
        if (adapter is null || !IsIntegrated(adapter)) return (null, null);
        var gpus = Try(() => _host.GetDeviceInfo().Gpus, Array.Empty<GpuInfo>());
        var discrete = gpus.Select(x => x.Name).FirstOrDefault(n => !IsIntegrated(n));
        if (discrete is null) return (null, null);
        return displays.Any(d => d.AdapterName == discrete) ? ((adapter, discrete), null) : (null, (adapter, discrete));
    }

    // An adapter of unknown kind counts as discrete, as before.
    static bool IsIntegrated(string gpu) => XrAdapter.IsIntegrated(gpu) == true;

    // A session of the hub's own XR page comes from a program in the hub's install folder.
    static bool IsHubOwn(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            return p.MainModule?.FileName is { } f && f.StartsWith(AppContext.BaseDirectory, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    static bool Bool(JsonObject? o, string key) => o?[key] is JsonValue v && v.TryGetValue(out bool b) && b;
    static bool Safe(Func<bool> f) { try { return f(); } catch { return false; } }
    static T Try<T>(Func<T> f, T fallback) { try { return f(); } catch { return fallback; } }

    // ---- the service log --------------------------------------------------------------------------------

    /// <summary>Starts reading at the log's end, after learning from its tail whether the last run stopped.</summary>
    void SkipToLogEnd()
    {
        _logPath = LinkPaths.ServiceLog;
        try
        {
            using var fs = Open(_logPath);
            var from = Math.Max(0, fs.Length - 256 * 1024);
            fs.Position = from;
            var bytes = new byte[fs.Length - from];
            fs.ReadExactly(bytes);
            var end = Array.LastIndexOf(bytes, (byte)'\n');
            _logOffset = from + end + 1;
            foreach (var line in Encoding.UTF8.GetString(bytes, 0, Math.Max(0, end)).Split('\n')) RunLine(Message(line));
        }
        catch (IOException) { _logOffset = 0; }
        catch (UnauthorizedAccessException) { _logOffset = 0; }
    }

    /// <summary>Takes in the lines written since the last read; true when there were any.</summary>
    bool ReadLog()
    {
        var path = LinkPaths.ServiceLog;
        if (path != _logPath) { _logPath = path; _logOffset = 0; }
        List<string> lines = new();
        try
        {
            using var fs = Open(path);
            if (fs.Length < _logOffset) _logOffset = 0;
            if (fs.Length == _logOffset) return false;
            fs.Position = _logOffset;
            var bytes = new byte[fs.Length - _logOffset];
            fs.ReadExactly(bytes);
            var end = Array.LastIndexOf(bytes, (byte)'\n');
            if (end < 0) return false;
            _logOffset += end + 1;
            lines.AddRange(Encoding.UTF8.GetString(bytes, 0, end).Split('\n'));
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        foreach (var line in lines)
        {
            RunLine(Message(line));
            if (RuntimeLogEvents.Parse(line) is { } e) OnEvent(e);
        }
        return lines.Count > 0;
    }

    void RunLine(string? message)
    {
        if (message is null) return;
        if (message.StartsWith("service start", StringComparison.Ordinal)) { _sawRun = true; _runStopped = false; EndOpenSession("runtime_restart"); }
        else if (message.StartsWith("service stop", StringComparison.Ordinal)) { _runStopped = true; EndOpenSession("runtime_stop"); }
    }

    void OnEvent(RuntimeLogEvents.Event e)
    {
        switch (e.Code)
        {
            case "client.connect" or "client.disconnect":
                var app = NormalizeAppName(e.Field("app") ?? "");
                if (app.Length > 0) Raise(XrApp, new XrAppEvent(app, e.Code == "client.connect", e.Code == "client.disconnect" ? e.Field("reason") : null));
                break;
            case "session.begin":
                _endCauses[++_xrRun] = null;
                break;
            case "session.end":
                if (_endCauses.ContainsKey(_xrRun) && _endCauses[_xrRun] is null) _endCauses[_xrRun] = e.Field("reason") ?? "app";
                break;
        }
        if (e.IsProblem || e.Name == "glasses:display_mode_change") Raise(RuntimeEvent, e);
    }

    void EndOpenSession(string cause)
    {
        if (_endCauses.TryGetValue(_xrRun, out var c) && c is null) _endCauses[_xrRun] = cause;
    }

    static string? Message(string line)
    {
        line = line.TrimEnd('\r');
        return line.Length < 24 || !DateTime.TryParseExact(line.AsSpan(0, 23), "yyyy-MM-dd HH:mm:ss.fff",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _) ? null : line[24..];
    }

    static FileStream Open(string path) => new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    sealed record Facts(UsbDeviceInfo? Glasses, DisplayInfo? Display, JsonObject? Status, bool Running,
        IReadOnlyList<RuntimeClient> Clients, bool DirectMode, bool SessionActive, bool HeadMounted, bool NoDirectMode,
        bool HagsOn, bool HagsOff, bool FirmwareOld, DateTime? FallbackAt, (int, int, int)? Panel,
        (string? Glasses, string? Discrete)? IntegratedPort, (string? Glasses, string? Discrete)? NoDiscretePort)
    {
        public static readonly Facts None = new(null, null, null, false, Array.Empty<RuntimeClient>(), false, false, false,
            false, false, false, false, null, null, null, null);
    }
}
