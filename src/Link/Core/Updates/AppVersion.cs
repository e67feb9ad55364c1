namespace Link.Core.Updates;

/// <summary>The hub's own version.</summary>
public static class AppVersion
{
    /// <summary>The program's assembly version in three parts, e.g. "1.4.2".</summary>
    public static string Current { get; } = typeof(LinkPaths).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Compares dotted versions by number, so 2.10.0 is newer than 2.9.0 and 2.4 equals 2.4.0. A pre-release
    /// ("2.4.0-beta.1") comes before its release; build metadata ("+abc") is ignored. A part that is not a
    /// number counts by its leading digits, none as 0, so garbage from a feed never outranks a real version.
    /// Null counts as older than anything.
    /// </summary>
    public static int Compare(string? a, string? b)
    {
        if (a is null || b is null) return a is null ? (b is null ? 0 : -1) : 1;
        var (na, pa) = Split(a);
        var (nb, pb) = Split(b);
        for (int i = 0; i < Math.Max(na.Length, nb.Length); i++)
        {
            int c = (i < na.Length ? na[i] : 0).CompareTo(i < nb.Length ? nb[i] : 0);
            if (c != 0) return Math.Sign(c);
        }
        if (pa == pb) return 0;
        if (pa is null || pb is null) return pa is null ? 1 : -1;
        return Math.Sign(string.CompareOrdinal(pa, pb));
    }

    /// <summary>Whether a text is a plain version (digits and dots, maybe a pre-release tag), as folder and
    /// file names of downloads carry them.</summary>
    public static bool IsVersion(string s)
        => s.Length > 0 && char.IsAsciiDigit(s[0]) && s.TrimStart('v').Split('-', '+')[0].All(c => char.IsAsciiDigit(c) || c == '.');

    static (long[] Numbers, string? Pre) Split(string v)
    {
        v = v.Trim().TrimStart('v', 'V');
        int plus = v.IndexOf('+');
        if (plus >= 0) v = v[..plus];
        int dash = v.IndexOf('-');
        string? pre = dash >= 0 ? v[(dash + 1)..] : null;
        var core = dash >= 0 ? v[..dash] : v;
        var numbers = core.Split('.').Select(p =>
        {
            var digits = new string(p.TakeWhile(char.IsAsciiDigit).Take(18).ToArray());
            return digits.Length == 0 ? 0 : long.Parse(digits);
        }).ToArray();
        return (numbers, pre);
    }
}
