/*
 * Short number formatting for report texts: invariant culture, so decimals always use a dot, and
 * "n/d" for NaN or infinities.
 */
using System.Globalization;

namespace Selvedex.Engine.Baskets;

public static class DoubleFormat
{
    /// <summary>Il numero nel formato dato (es. "0.000"), "n/d" se non finito.</summary>
    public static string Dec(this double value, string format) =>
        double.IsFinite(value) ? value.ToString(format, CultureInfo.InvariantCulture) : "n/d";
}
