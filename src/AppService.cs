using System.Reflection;
using System.Runtime.Versioning;
using Link.Core;
using Link.Core.Localization;
using Link.Core.Runtime;
using StreamJsonRpc;

namespace Link.Backend.Services;

/// <summary>App-level calls: info, settings, developer mode, localization; and the OpenXR runtime registrations.</summary>
[SupportedOSPlatform("windows")]
public sealed class AppService
{
    private readonly HubState _state;

    public AppService(HubState state) { _state = state; }

    // ---------------- app ----------------

    [JsonRpcMethod("app.info")]
    public AppInfo Info()
    {
        var asm = typeof(LinkPaths).Assembly;
        string? build = null;
        try
        {
            // The build time is the last write time of the running executable, or of the assembly
            // when ProcessPath is null. Any failure leaves Build null rather than failing
            // app.info.
            build = File.GetLastWriteTime(Environment.ProcessPath ?? asm.Location)
                .ToString("yyyy-MM-dd HH:mm");
        }
        catch { }
        return new AppInfo(
            asm.GetName().Version?.ToString(3) ?? "0.0.0",
            build, _state.IsDeveloper, _state.DevModeFromArgs, _state.AllowSkipChecks,
            _state.SessionsRoot,
            L.Language, L.OsLanguage, L.Languages,
            new AppPaths(LinkPaths.LinkDataDir, LinkPaths.SessionsDir, LinkPaths.ExportsDir,
                LinkPaths.SettingsFile, LinkPaths.LinkLog, LinkPaths.ServiceLog, LinkPaths.XrRuntimeDataDir));
    }

    // ---------------- i18n ----------------

    /// <summary>
    /// Sends the string table for zh-CN and the current language. The UI uses only known keys and takes all its text from here.
    /// </summary>
    [JsonRpcMethod("i18n.table")]
    public Dictionary<string, string> Table(string? language = null)
    {
        var chosen = L.Resolve(language ?? L.Language);
        // zh-CN backs every key: a key missing in the chosen language falls back to zh-CN (as L.T does).
        var table = new Dictionary<string, string>(StringComparer.Ordinal);
        // Every key known for zh-CN is filled first, so the table covers the full zh-CN key set
        // even when the chosen language lacks some entries.
        foreach (var key in L.Keys("zh-CN")) table[key] = L.T(key, chosen);
        // A second pass only for other languages adds keys that exist in the chosen language but
        // not in zh-CN; for zh-CN it would repeat the first pass.
        if (chosen != "zh-CN")
            foreach (var key in L.Keys(chosen)) table[key] = L.T(key, chosen);
        return table;
    }

    /// <summary>Tells the backend the languages the UI actually offers (only zh-CN and en are accepted; en when neither is).</summary>
    [JsonRpcMethod("i18n.offer")]
    public string Offer(string[] languages)
    {
        // Only zh-CN and en are accepted; anything else the interface sends is dropped, and
        // duplicates are removed before L.Offer.
        var offered = languages.Where(l => l is "zh-CN" or "en").Distinct().ToArray();
        // An empty or fully filtered list falls back to en, so L.Offer never receives an empty
        // set.
        if (offered.Length == 0) offered = ["en"];
        L.Offer(offered);
        // Resolves the language saved in settings again, so the UI language lands on an offered one.
        L.SetLanguage(L.Resolve(_state.Settings.Language));
        return L.Language;
    }

    [JsonRpcMethod("i18n.setLanguage")]
    public string SetLanguage(string language)
    {
        L.SetLanguage(L.Resolve(language));
        return L.Language;
    }

    [JsonRpcMethod("app.setDeveloperMode")]
    public bool SetDeveloperMode(bool on)
    {
        // Saving and both notifications happen only on an actual change, so repeating the same
        // value writes nothing and notifies no one.
        if (_state.Settings.DeveloperMode != on)
        {
            _state.Settings.DeveloperMode = on;
            _state.SaveSettings();
            // The notification and return value carry IsDeveloper rather than the requested flag,
            // since IsDeveloper is a separate property and may differ from the saved setting.
            _state.Server.Notify("app.developerModeChanged", new { enabled = _state.IsDeveloper });
            _state.Server.Notify("settings.changed", _state.Settings);
        }
        return _state.IsDeveloper;
    }

    /// <summary>Opens the link in the default browser.</summary>
    [JsonRpcMethod("app.openUrl")]
    public void OpenUrl(string url) => _state.Host.OpenUrl(url);

    // ---------------- runtime ----------------

    [JsonRpcMethod("runtime.snapshot")]
    public RuntimeSnapshotDto RuntimeSnapshot(bool refresh = false)
    {
        // Dropping the cached runtime state forces CheckContext to rebuild it before the read on
        // the next line.
        if (refresh) _state.CheckContext.InvalidateRuntime();
        var s = _state.CheckContext.Runtime;
        return new RuntimeSnapshotDto(
            s.ActiveManifestPath, s.PreviousActiveManifestPath,
            s.Runtimes.Select(r => new RuntimeDto(
                r.ManifestPath, r.Vendor.ToString(), r.DisplayName, r.Version,
                r.IsActive, r.IsRegistered, r.ManifestExists, r.ServiceExists)).ToList(),
            s.Viture?.ManifestPath, s.VitureIsActive);
    }

    /// <summary>Makes the runtime of the given manifest the active one.</summary>
    [JsonRpcMethod("runtime.setActive")]
    public async Task<SwitchResult> SetActive(string manifestPath, CancellationToken ct)
    {
        var (ok, msg) = await RuntimeSwitcher.SetActiveAsync(manifestPath, ct);
        // The cache is invalidated even when switching fails, so the next snapshot re-reads the
        // registration state.
        _state.CheckContext.InvalidateRuntime();
        return new SwitchResult(ok, msg);
    }

    [JsonRpcMethod("runtime.restore")]
    public async Task<SwitchResult> Restore(CancellationToken ct)
    {
        var (ok, msg) = await RuntimeSwitcher.RestoreAsync(ct);
        _state.CheckContext.InvalidateRuntime();
        return new SwitchResult(ok, msg);
    }

    // ---------------- DTOs ----------------

    public sealed record AppInfo(
        string Version, string? Build, bool IsDeveloper, bool DevModeFromArgs,
        bool AllowSkipChecks, string SessionsRoot,
        string Language, string SystemLanguage, IReadOnlyList<string> Languages,
        AppPaths Paths);

    public sealed record AppPaths(
        string LinkDataDir, string SessionsDir, string ExportsDir,
        string SettingsFile, string LinkLog, string ServiceLog, string XrRuntimeDataDir);

    public sealed record RuntimeDto(
        string ManifestPath, string Vendor, string DisplayName, string Version,
        bool IsActive, bool IsRegistered, bool ManifestExists, bool ServiceExists);

    public sealed record RuntimeSnapshotDto(
        string? ActiveManifestPath, string? PreviousActiveManifestPath,
        IReadOnlyList<RuntimeDto> Runtimes, string? VitureManifestPath, bool VitureIsActive);

    public sealed record SwitchResult(bool Ok, string Message);
}
