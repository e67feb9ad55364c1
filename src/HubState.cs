using System.Runtime.Versioning;
using Link.Core;
using Link.Core.Benchmark;
using Link.Core.Bundle;
using Link.Core.Checks;
using Link.Core.Cloud;
using Link.Core.Feedback;
using Link.Core.Hosts;
using Link.Core.Logs;
using Link.Core.Runtime;
using Link.Core.Health;
using Link.Backend.Rpc;
using Localization = Link.Core.Localization;

namespace Link.Backend.Services;

/// <summary>Server-side hub state. Holds the runtime, cached check results and the current run, and exposes
/// the RPC-friendly operations (run test, pack bundle) along with the services built on them.</summary>
[SupportedOSPlatform("windows")]
public sealed class HubState : IDisposable
{
    public HubState(string[] args, HubServer server)
    {
        Server = server;
        Args = args;
        // Everything below, and every service built on this state, goes through this host; it is
        // the only place one is created here.
        Host = new LocalWindowsHost();
        Settings = LinkSettings.Load();
        // Resources are registered and English offered before the stored language is resolved, so
        // the resolve can fall back to a language that exists.
        Localization.L.AddResources(typeof(HubState).Assembly);
        Localization.L.Offer("en");
        Localization.L.SetLanguage(Localization.L.Resolve(Settings.Language));
        Checks = new CheckRunner(StandardChecks.Create());
        CheckContext = new CheckContext(Host, Settings);
        Health = new HealthMonitor(Host);
        // HAGS probes are wired only on Windows; elsewhere the monitor keeps its own defaults for
        // these two hooks.
        if (OperatingSystem.IsWindows())
        {
            Health.HagsOnNvidiaGpu = HagsSwitch.NvidiaGpuWithHagsOn;
            Health.HagsSwitchedOff = HagsSwitch.IsSwitchedOff;
        }
        Health.Changed += s => HubLog.Write("health", s.Code + ": " + s.Message);
        // Checks share the monitor's view of runtime clients rather than keeping a second copy.
        CheckContext.RuntimeClients = Health.RuntimeClients;

        // Developer mode is on either from the command line or in a developer build, independent
        // of the saved setting.
        DevModeFromArgs = args.Contains("--dev", StringComparer.OrdinalIgnoreCase) || LinkPaths.IsDeveloperBuild;
        var sessions = ArgValue("--sessions");
        // A relative --sessions path is made absolute against the current directory at start, so a
        // later directory change cannot move it.
        SessionsRoot = sessions is not null ? Path.GetFullPath(sessions) : LinkPaths.SessionsDir;

        // Optional shell overrides passed on the command line.
        var shell = ArgValue("--shell-exe");
        if (shell is not null) AutoStart.ShellExe = shell;

        // Unlike the shell exe, this is assigned even when the flag is missing, so ShellApp
        // becomes null without --shell-app.
        AutoStart.ShellApp = ArgValue("--shell-app");
        // One plugin update instance is shared with PluginsService, so both see the same update
        // state.
        var plugins = new PluginUpdateService();
        Services = new object[] { new AppService(this), new SettingsService(this), new HealthService(this), new RuntimeRecoveryService(this),
            new DevicesService(this), new LogsService(this), new FeedbackService(this), new UpdateService(this), new RuntimeUpdateService(this), new WebXrService(this),
            new DiagService(this), new RecordsService(this), plugins, new PluginsService(plugins), new PerfService(this), new GlassesViewService(this), new ViewShareService(this),
            new ShellService(this), new FirmwareService(this), new AnalyticsService(this) };

        // An already-set transport is kept; only when none exists is a CMS one attempted, and that
        // may still come back null.
        if (FeedbackChannel.Transport is null)
            FeedbackChannel.Transport = CmsFeedbackTransport.TryCreate(CloudKeys.Shared, RegionResolver.Shared);
        HubLog.Write("feedback", FeedbackChannel.Transport is not null
            ? "reports go to the CMS (keys: " + CloudKeys.Shared.Source + ")"
            : "no feedback keys: reports stay on this PC");
    }
    string? ArgValue(string name)
    {
        int i = Array.FindIndex(Args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        // A flag given as the last argument has no value and yields null, as does a missing flag.
        return i >= 0 && i + 1 < Args.Length ? Args[i + 1] : null;
    }

    public HubServer Server { get; }
    public string[] Args { get; }
    public IDeviceHost Host { get; }
    public LinkSettings Settings { get; }
    public CheckRunner Checks { get; }
    public CheckContext CheckContext { get; }
    public HealthMonitor Health { get; }

    /// <summary>Shared lock object for one-shot runtime operations.</summary>
    internal object RuntimeOperationGate { get; } = new();

    /// <summary>
    /// Found by scanning the service list, so it is null only if no recovery service was
    /// registered.
    /// </summary>
    public RuntimeRecoveryService? Recovery => Services.OfType<RuntimeRecoveryService>().FirstOrDefault();

    public bool DevModeFromArgs { get; }
    public string SessionsRoot { get; }
    public IReadOnlyList<object> Services { get; }

    public bool IsDeveloper => DevModeFromArgs || Settings.DeveloperMode;
    public bool AllowSkipChecks => IsDeveloper;

    /// <summary>The settings change hook. Fired through RaiseSettingsChanged(), which catches a misbehaving subscriber
    /// so a throwing handler is logged rather than escaping onto the calling thread.</summary>
    public event Action? SettingsChanged;

    /// <summary>Invokes the SettingsChanged hook; a handler that throws is logged and does not escape.</summary>
    public void RaiseSettingsChanged()
    {
        try { SettingsChanged?.Invoke(); }
        catch (Exception ex) { HubLog.Write("settings", "change handler failed: " + ex.Message); }
    }

    /// <summary>Best-effort: a save failure is logged rather than taking the service down.</summary>
    public void SaveSettings()
    {
        try { Settings.Save(); }
        catch (Exception ex) { HubLog.Write("settings", "save failed: " + ex.Message); }
    }

    public IReadOnlyDictionary<string, CheckResult>? LastCheckResults { get; set; }
    public DiagnosticSession? CurrentRun { get; private set; }
    public SessionRecord? LastRecord { get; private set; }
    public BundleResult? LastBundle { get; private set; }

    public AnalyticsService? Analytics => Services.OfType<AnalyticsService>().FirstOrDefault();

    /// <summary>Starts a diagnostic session against the freshly detected runtime; Pack() bundles its record.</summary>
    public DiagnosticSession BeginRun(TestPlan plan)
    {
        // The runtime is detected again so a run never starts against a stale cached runtime.
        CheckContext.InvalidateRuntime();
        var runtime = CheckContext.Runtime.Viture ?? throw new InvalidOperationException(Localization.L.T("session.noRuntime"));
        CurrentRun = new DiagnosticSession(Host, Settings, runtime, plan);
        LastRecord = CurrentRun.Record;
        // A new run clears the old bundle so Pack output always belongs to the current record.
        LastBundle = null;
        return CurrentRun;
    }

    public BundleResult Pack(string? note, UserFeedback? feedback)
    {
        // Packing needs a run started by BeginRun; otherwise this throws a localized error.
        if (CurrentRun is null || LastRecord is null)
            throw new InvalidOperationException(Localization.L.T("session.noRecord"));
        var builder = new BundleBuilder(Host, Settings);
        LastBundle = builder.Build(LastRecord, CheckContext.Runtime, LastCheckResults, CurrentRun.LogTail, note, feedback);
        return LastBundle;
    }

    public void Start()
    {
        // First start only: turns auto-start on once and records that the default was applied.
        if (!Settings.AutoStartDefaulted)
        {
            // Done once only; a user who later turns auto-start off is not overridden on the next
            // start.
            AutoStart.SetEnabled(true);
            Settings.AutoStartDefaulted = true;
            SaveSettings();
        }
        // Runs on every start, including the first.
        AutoStart.RefreshPathIfEnabled();
        Health.Start();
        // Services start after health monitoring; only those implementing IHubService are started
        // or disposed.
        foreach (var s in Services) if (s is IHubService hs) hs.Start();
    }

    public void Dispose()
    {
        // Services are disposed before the health monitor they may depend on.
        foreach (var s in Services) if (s is IHubService hs) hs.Dispose();
        Health.Dispose();
    }
}
