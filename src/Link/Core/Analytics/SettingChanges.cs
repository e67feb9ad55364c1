using System.Text.Json;

namespace Link.Core.Analytics;

/// <summary>Which user-facing settings changed, for the <c>settings:value_change</c> event. Only choices a
/// user makes are tracked; ids, consent stamps and one-time flags are not settings changes.</summary>
public static class SettingChanges
{
    static readonly string[] Tracked =
    {
        nameof(LinkSettings.Language), nameof(LinkSettings.DeveloperMode), nameof(LinkSettings.KeepSessions),
        nameof(LinkSettings.GlassesViewScale), nameof(LinkSettings.RecordMicrophone), nameof(LinkSettings.UseCamera),
        nameof(LinkSettings.RecordPcSound), nameof(LinkSettings.UsageReports), nameof(LinkSettings.ExperimentalFeatures),
        nameof(LinkSettings.LogExportRange), nameof(LinkSettings.PerfThresholds),
    };

    /// <summary>An immutable capture of the tracked settings as analytics name → value text.</summary>
    public static IReadOnlyDictionary<string, string> Snapshot(LinkSettings s)
    {
        var map = new Dictionary<string, string>();
        foreach (var name in Tracked)
        {
            var v = typeof(LinkSettings).GetProperty(name)!.GetValue(s);
            map[SnakeCase(name)] = v switch
            {
                null => "",
                bool b => b ? "true" : "false",
                string str => str,
                IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
                _ => JsonSerializer.Serialize(v),
            };
        }
        return map;
    }

    public static IReadOnlyList<(string Name, string Value)> Diff(IReadOnlyDictionary<string, string> before, IReadOnlyDictionary<string, string> after)
        => after.Where(kv => !before.TryGetValue(kv.Key, out var old) || old != kv.Value)
                .Select(kv => (kv.Key, kv.Value)).ToList();

    static string SnakeCase(string name) => JsonNamingPolicy.SnakeCaseLower.ConvertName(name);
}
