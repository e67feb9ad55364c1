using System.Text.Json.Serialization;
using Link.Core.Localization;

namespace Link.Core.Analysis;

/// <summary>One thing the analyzer noticed. Only the code, severity, occurrence times (seconds from the
/// session start) and the invariant-formatted arguments are kept; the texts are looked up on every read,
/// so a stored analysis.json reads in whatever language is current.</summary>
public sealed record Finding(string Code, FindingSeverity Severity, IReadOnlyList<double> Times, IReadOnlyList<string> Args)
{
    [JsonIgnore] public string Title => Text("title") ?? Code;
    [JsonIgnore] public string? Detail => Text("detail");
    [JsonIgnore] public string? Hint => Text("hint");

    private string? Text(string part)
    {
        var key = $"analysis.{Code}.{part}";
        var t = L.F(key, [.. Args]);
        return t == key ? null : t;
    }
}
