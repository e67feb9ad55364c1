using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace Link.Core.Localization;

/// <summary>The hub's string tables. zh-CN is the master table; a key missing from the chosen language falls
/// back to zh-CN, and a key missing there comes back as itself (callers use that to spot untranslated
/// keys). Tables are the embedded <c>Strings.&lt;area&gt;.&lt;language&gt;.json</c> resources, merged per
/// language.</summary>
public static class L
{
    const string Master = "zh-CN";
    static readonly object Gate = new();
    static readonly Dictionary<string, Dictionary<string, string>> Tables = new(StringComparer.OrdinalIgnoreCase);
    static volatile string _language = "en";
    static volatile string[] _offered = { "en" };

    /// <summary>Raised after the current language changes.</summary>
    public static event Action? LanguageChanged;

    public static string Language => _language;
    public static IReadOnlyList<string> Languages => _offered;

    /// <summary>The system's UI language, e.g. "zh-CN".</summary>
    public static string OsLanguage => CultureInfo.CurrentUICulture.Name is { Length: > 0 } n ? n : "en";

    /// <summary>Registers every string table embedded in the assembly.</summary>
    public static void AddResources(Assembly assembly)
    {
        foreach (var name in assembly.GetManifestResourceNames())
        {
            if (!name.StartsWith("Strings.") || !name.EndsWith(".json")) continue;
            var parts = name[..^".json".Length].Split('.');
            // Strings.<area>.<language>.json; the language is the last dot-separated part.
            var lang = parts[^1];
            using var stream = assembly.GetManifestResourceStream(name)!;
            var table = JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
            lock (Gate)
            {
                if (!Tables.TryGetValue(lang, out var t)) Tables[lang] = t = new(StringComparer.Ordinal);
                foreach (var (k, v) in table) t[k] = v;
            }
        }
    }

    /// <summary>Sets which languages may be chosen.</summary>
    public static void Offer(params string[] languages) => _offered = languages.Length > 0 ? languages.ToArray() : new[] { "en" };

    /// <summary>Maps a saved or requested language to an offered one: null or empty means the system's
    /// language, then an exact match, then the same base language (zh → zh-CN), then English, then the first
    /// offered.</summary>
    public static string Resolve(string? language)
    {
        var offered = _offered;
        var want = string.IsNullOrWhiteSpace(language) ? OsLanguage : language.Trim();
        var exact = offered.FirstOrDefault(o => o.Equals(want, StringComparison.OrdinalIgnoreCase));
        if (exact is not null) return exact;
        var baseName = want.Split('-', '_')[0];
        var same = offered.FirstOrDefault(o => o.Split('-')[0].Equals(baseName, StringComparison.OrdinalIgnoreCase));
        return same ?? (offered.Contains("en") ? "en" : offered[0]);
    }

    public static void SetLanguage(string language)
    {
        if (_language == language) return;
        _language = language;
        LanguageChanged?.Invoke();
    }

    /// <summary>The keys one language's table holds.</summary>
    public static IEnumerable<string> Keys(string language)
    {
        lock (Gate) return Tables.TryGetValue(language, out var t) ? t.Keys.ToList() : new List<string>();
    }

    public static string T(string key, string? language = null)
    {
        lock (Gate)
        {
            if (Tables.TryGetValue(language ?? _language, out var t) && t.TryGetValue(key, out var s)) return s;
            if (Tables.TryGetValue(Master, out var m) && m.TryGetValue(key, out s)) return s;
        }
        return key;
    }

    public static string F(string key, params object?[] args)
    {
        var format = T(key);
        try { return string.Format(CultureInfo.InvariantCulture, format, args); }
        catch (FormatException) { return format; }
    }

    /// <summary>Appends a second sentence to a first; an empty second leaves the first as it is. Chinese
    /// sentences join without a space.</summary>
    public static string Then(string first, string second)
    {
        if (string.IsNullOrEmpty(second)) return first;
        if (string.IsNullOrEmpty(first)) return second;
        return _language.StartsWith("zh") ? first + second : first + " " + second;
    }
}
