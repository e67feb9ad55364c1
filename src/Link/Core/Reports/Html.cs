using System.Globalization;

namespace Link.Core.Reports;

/// <summary>Text helpers of the report views.</summary>
public static class Html
{
    /// <summary>A reading as compact text: full precision for small numbers (5.68), one decimal from 10
    /// (41.2), whole from 100 (105); always with a point.</summary>
    public static string Num(double v)
    {
        var a = Math.Abs(v);
        return v.ToString(a >= 100 ? "0" : a >= 10 ? "0.#" : "0.##", CultureInfo.InvariantCulture);
    }
}
