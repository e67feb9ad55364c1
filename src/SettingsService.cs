/*
 * Serves JSON-RPC calls that read and patch the hub's shared settings and read, accept or withdraw
 * consent, all through the settings held by HubState. Update serializes the live settings into a
 * name-to-value map and overlays the known patch keys. It deserializes the result and copies back
 * only the patched properties. After saving it computes value diffs under a lock, then emits
 * analytics, applies side effects and notifies clients outside it. The consent methods change
 * settings through Consent, save, raise the change event and return a fresh ConsentInfo.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Link.Backend.Rpc;
using Link.Core;
using Link.Core.Analytics;
using Link.Core.Localization;
using Link.Core.Reports;
using Link.Core.Privacy;
using StreamJsonRpc;

namespace Link.Backend.Services;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class SettingsService
{
    /// <summary>
    /// Static, so every SettingsService instance shares one lock around the merge, save and diff in
    /// Update; the consent methods do not take it.
    /// </summary>
    private static readonly object Gate = new();

    private readonly HubState _state;

    public SettingsService(HubState state) => _state = state;

    [JsonRpcMethod("settings.get")]
    public LinkSettings Get() => _state.Settings;

    [JsonRpcMethod("settings.update")]
    public LinkSettings Update(JsonElement patch)
    {
        var settings = _state.Settings;
        var languageChanged = false;
        var keepChanged = false;
        var developerChanged = false;
        IReadOnlyList<(string Name, string Value)> changes;
        lock (Gate)
        {
            var before = SettingChanges.Snapshot(settings);

            using var doc = JsonDocument.Parse(
                JsonSerializer.Serialize(settings, HubServer.JsonOptions));
            // Case-insensitive so a patch key such as "language" replaces the serialized
            // "Language" entry instead of adding a second one.
            var dict = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in doc.RootElement.EnumerateObject()) dict[prop.Name] = prop.Value.Clone();

            var patchedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in patch.EnumerateObject())
            {
                // Keys absent from the serialized settings are skipped, so a patch can only touch
                // members that serialization writes out.
                if (!dict.ContainsKey(prop.Name)) continue;
                dict[prop.Name] = prop.Value.Clone();
                patchedNames.Add(prop.Name);
                // These flags are set when the key is present, even if the new value equals the
                // old one.
                if (prop.Name.Equals(nameof(LinkSettings.Language), StringComparison.OrdinalIgnoreCase)) languageChanged = true;
                if (prop.Name.Equals(nameof(LinkSettings.KeepSessions), StringComparison.OrdinalIgnoreCase)) keepChanged = true;
                if (prop.Name.Equals(nameof(LinkSettings.DeveloperMode), StringComparison.OrdinalIgnoreCase)) developerChanged = true;
            }

            // Merge onto the live object so sections the caller didn't send persist
            // and non-persisted members stay put.
            var merged = JsonSerializer.Deserialize<LinkSettings>(
                JsonSerializer.Serialize(dict, HubServer.JsonOptions), HubServer.JsonOptions)!;
            // Only patched names are copied, so a patch of {"language":"de"} changes Language
            // alone and leaves every other live property untouched.
            CopyPatched(merged, settings, patchedNames);

            _state.SaveSettings();

            // Diff value transitions now, emit outside the lock.
            changes = SettingChanges.Diff(before, SettingChanges.Snapshot(settings));
        }

        foreach (var (name, value) in changes)
            AnalyticsService.Current?.Event("settings:value_change",
                new JsonObject
                {
                    ["setting"] = name,
                    ["value"] = value,
                });

        if (languageChanged)
            L.SetLanguage(L.Resolve(settings.Language));
        // A KeepSessions of zero or less skips pruning entirely.
        if (keepChanged && settings.KeepSessions > 0)
        {
            try { new SessionStore(LinkPaths.SessionsDir).Prune(settings.KeepSessions); }
            catch { /* pruning is best-effort */ }
        }

        if (developerChanged)
            _state.Server.Notify("app.developerModeChanged", new ValueDto<bool>(_state.IsDeveloper));

        // Local listeners are raised before clients receive the full updated settings.
        _state.RaiseSettingsChanged();
        _state.Server.Notify("settings.changed", settings);
        return settings;
    }

    /// <summary>
    /// Copies the patched properties by name onto the live settings;
    /// unlisted properties are deliberately left untouched.
    /// </summary>
    private static void CopyPatched(LinkSettings from, LinkSettings to, HashSet<string> names)
    {
        foreach (var prop in typeof(LinkSettings).GetProperties())
        {
            // Properties without both a getter and a setter cannot be copied and are skipped.
            if (!prop.CanWrite || !prop.CanRead) continue;
            if (!names.Contains(prop.Name)) continue;
            prop.SetValue(to, prop.GetValue(from));
        }
    }

    public void NotifyChanged() => _state.Server.Notify("settings.changed", _state.Settings);

    [JsonRpcMethod("consent.get")]
    public ConsentInfo ConsentGet() => new(
        Consent.IsAccepted(_state.Settings), Consent.CurrentVersion,
        _state.Settings.ConsentVersion, _state.Settings.ConsentAcceptedUtc);

    [JsonRpcMethod("consent.accept")]
    public ConsentInfo ConsentAccept()
    {
        Consent.Accept(_state.Settings);
        _state.SaveSettings();
        _state.RaiseSettingsChanged();
        return ConsentGet();
    }

    [JsonRpcMethod("consent.withdraw")]
    public ConsentInfo ConsentWithdraw()
    {
        Consent.Withdraw(_state.Settings);
        _state.SaveSettings();
        _state.RaiseSettingsChanged();
        return ConsentGet();
    }

    public sealed record ConsentInfo(
        bool Accepted, int CurrentVersion, int AcceptedVersion, DateTime? AcceptedUtc);
}
