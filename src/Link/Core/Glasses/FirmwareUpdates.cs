namespace Link.Core.Glasses;

/// <summary>Firmware version text: comparing two versions and showing one to the user.</summary>
public static class FirmwareUpdates
{
    /// <summary>The version as the user reads it: no leading "v", no build suffix after '_' or '+', no leading
    /// zeros in numeric parts ("01.02.0300_1234" → "1.2.300").</summary>
    public static string DisplayVersion(string raw)
    {
        var s = raw.Trim().TrimStart('v', 'V');
        var cut = s.IndexOfAny(['_', '+', ' ']);
        if (cut > 0) s = s[..cut];
        return string.Join('.', s.Split('.').Select(p => int.TryParse(p, out var n) ? n.ToString() : p));
    }

    /// <summary>Above 0 when <paramref name="a"/> is newer. Parts compare numerically where both are numbers,
    /// otherwise ordinally; a missing part counts as 0 ("1.2" equals "1.2.0").</summary>
    public static int Compare(string a, string b)
    {
        var x = DisplayVersion(a).Split('.');
        var y = DisplayVersion(b).Split('.');
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var p = i < x.Length ? x[i] : "0";
            var q = i < y.Length ? y[i] : "0";
            var c = int.TryParse(p, out var m) && int.TryParse(q, out var n) ? m.CompareTo(n) : string.CompareOrdinal(p, q);
            if (c != 0) return Math.Sign(c);
        }
        return 0;
    }
}
