/*
 * Computes rolling statistics over windows of doubles: mean, sample deviation, Pearson
 * correlation, the z-score of the last point, the half life of mean reversion from a line fit, an
 * exponentially weighted volatility, the median and cyclic time-of-day features. Every method is
 * static and keeps no state. Most methods return NaN for too little data or a degenerate window
 * instead of throwing, so callers must test results with double.IsNaN. ZScore builds on StdDev and
 * Mean, and HalfLife hands the regression to Ols.FitLine.
 */
using System.Runtime.InteropServices;

using Selvedex.Core.Baskets.Data;
using Selvedex.Core.Statistics;

namespace Selvedex.Core.Baskets;

/// <summary>
/// Statistiche su finestre di serie storiche: media, deviazione, correlazione, z-score, half life, volatilità e mediana.
/// </summary>
public static class BasketMath
{
    /// <summary>Media della finestra. Restituisce NaN se la finestra è vuota.</summary>
    public static double Mean(ReadOnlySpan<double> values)
    {
        if (values.Length == 0) return double.NaN;
        double s = 0;
        foreach (double v in values) s += v;
        return s / values.Length;
    }

    /// <summary>Deviazione standard campionaria (n-1). NaN se la finestra è più piccola di 2.</summary>
    public static double StdDev(ReadOnlySpan<double> values)
    {
        if (values.Length < 2) return double.NaN;
        // Two passes, first the mean and then squared deviations from it divided by n-1; e.g.
        // {1,2,3} gives mean 2, sum 2, sqrt(2/2) = 1.
        double mean = Mean(values);
        double s = 0;
        foreach (double v in values)
        { double d = v - mean; s += d * d; }
        return Math.Sqrt(s / (values.Length - 1));
    }

    /// <summary>
    /// Correlazione di Pearson di due serie. Usa i primi `min(x,y)` valori; NaN con meno di 3 punti o con varianza nulla.
    /// </summary>
    public static double Correlation(ReadOnlySpan<double> x, ReadOnlySpan<double> y)
    {
        // A longer series is cut to the shorter length, so both sides are compared over the same
        // leading indices.
        int n = Math.Min(x.Length, y.Length);
        if (n < 3) return double.NaN;
        double mx = 0, my = 0;
        for (int i = 0; i < n; i++) { mx += x[i]; my += y[i]; }
        mx /= n; my /= n;
        double sxy = 0, sxx = 0, syy = 0;
        for (int i = 0; i < n; i++)
        {
            double dx = x[i] - mx, dy = y[i] - my;
            sxy += dx * dy; sxx += dx * dx; syy += dy * dy;
        }
        // A constant series has zero variance, and returning NaN here avoids a division by zero.
        if (sxx <= 0 || syy <= 0) return double.NaN;
        return sxy / Math.Sqrt(sxx * syy);
    }

    /// <summary>z-score dell'ultimo valore contro la finestra stessa, z = (x_t - media) / std su finestra tipo (t-L+1,...,t).</summary>
    public static double ZScore(ReadOnlySpan<double> window)
    {
        if (window.Length < 3) return double.NaN;
        double sigma = StdDev(window);
        // The negated test also catches a NaN sigma. Example: {1,2,3} gives sigma 1 and mean 2, so
        // z = (3-2)/1 = 1.
        if (!(sigma > 0)) return double.NaN;
        return (window[^1] - Mean(window)) / sigma;
    }

    /// <summary>
    /// Half life di mean reversion: regressione s_t - s_{t-1} = a + b*s_{t-1} + eps. Half life = -ln(2) / b; NaN se b non è negativo o se la half life non è più corta della serie.
    /// </summary>
    public static double HalfLife(ReadOnlySpan<double> series)
    {
        int n = series.Length;
        if (n < 20) return double.NaN;
        var x = new double[n - 1];
        var y = new double[n - 1];
        // Pairs each level with the change that follows it: x holds s_{t-1} and y holds s_t -
        // s_{t-1}, giving n-1 points.
        for (int t = 1; t < n; t++)
        {
            x[t - 1] = series[t - 1];
            y[t - 1] = series[t] - series[t - 1];
        }
        // regressione: dy ~ a + b * series_{t-1}, dove series_{t-1} = x[t-1]
        if (!Ols.FitLine(x, y, out _, out double slope) || slope >= -1e-12) return double.NaN;
        // A false return from FitLine yields NaN, and so does any slope not below -1e-12, which
        // keeps the division away from zero and positive slopes. Example: slope -0.1 gives
        // 0.693/0.1 ≈ 6.93 bars, which is kept only when the series has more points than that.
        double hl = -Math.Log(2.0) / slope;
        return hl < n ? hl : double.NaN;
    }

    /// <summary>True range della barra rispetto alla chiusura della barra precedente. Si basa su mid high/low/close.</summary>
    private static double TrueRange(in BidAskBar bar, in BidAskBar previous)
    {
        // Takes the largest of the bar's own range and its distances from the previous mid close,
        // so a gap between bars counts toward the range.
        double a = bar.MidHigh - bar.MidLow;
        double b = Math.Abs(bar.MidHigh - previous.MidClose);
        double c = Math.Abs(bar.MidLow - previous.MidClose);
        return Math.Max(a, Math.Max(b, c));
    }

    /// <summary>
    /// ATR di Wilder in unità di prezzo (mid): media semplice dei primi <paramref name="period"/> true range,
    /// poi smussatura (ATR·(n−1) + TR)/n. NaN con meno di period + 1 barre.
    /// </summary>
    public static double AtrSmoothed(ReadOnlySpan<BidAskBar> bars, int period)
    {
        if (period < 1 || bars.Length < period + 1) return double.NaN;
        double atr = 0;
        for (int i = 1; i <= period; i++) atr += TrueRange(in bars[i], in bars[i - 1]);
        atr /= period;
        for (int i = period + 1; i < bars.Length; i++)
            atr = (atr * (period - 1) + TrueRange(in bars[i], in bars[i - 1])) / period;
        return atr;
    }

    /// <summary>
    /// Forza del trend tipo ADX di Wilder (0-100) sulle mid: +DM/−DM e true range smussati su
    /// <paramref name="period"/>, DX = 100·|DI+ − DI−|/(DI+ + DI−), ADX = media di Wilder dei DX.
    /// NaN con meno di 2·period + 1 barre.
    /// </summary>
    public static double TrendStrength(BidAskBar[] bars, int period)
    {
        if (period < 1 || bars.Length < 2 * period + 1) return double.NaN;
        double tr = 0, plus = 0, minus = 0, adx = 0;
        for (int i = 1; i < bars.Length; i++)
        {
            double up = bars[i].MidHigh - bars[i - 1].MidHigh;
            double down = bars[i - 1].MidLow - bars[i].MidLow;
            double pdm = up > down && up > 0 ? up : 0;
            double mdm = down > up && down > 0 ? down : 0;
            double t = TrueRange(in bars[i], in bars[i - 1]);
            // The first period moves seed the sums; later ones use Wilder's S − S/n + x.
            if (i <= period) { tr += t; plus += pdm; minus += mdm; }
            else { tr += t - tr / period; plus += pdm - plus / period; minus += mdm - minus / period; }
            if (i < period) continue;
            double diPlus = tr > 0 ? 100 * plus / tr : 0, diMinus = tr > 0 ? 100 * minus / tr : 0;
            double dx = diPlus + diMinus > 0 ? 100 * Math.Abs(diPlus - diMinus) / (diPlus + diMinus) : 0;
            // DX values from bar period to 2·period − 1 seed the ADX as their mean, then it is smoothed.
            if (i < 2 * period) adx += dx / period;
            else adx = (adx * (period - 1) + dx) / period;
        }
        return adx;
    }

    /// <summary>
    /// Media esponenziale mobile della volatilità di log-rendimento (span).
    /// </summary>
    public static double EwmaVolatility(ReadOnlySpan<double> returns, int span)
    {
        if (returns.Length < 2) return double.NaN;
        // Example: span 20 gives alpha 2/21 ≈ 0.095 and a seed of max(2, 20/4) = 5 returns, capped
        // by the series length.
        double alpha = 2.0 / (span + 1);
        // stato iniziale: media dei quadrati dei primi rendimenti
        double state = 0;
        int seed = Math.Min(returns.Length, Math.Max(2, span / 4));
        for (int i = 0; i < seed; i++) state += returns[i] * returns[i];
        state /= seed;
        // Squared returns are not demeaned, so the result is the root of a weighted mean square.
        // The seed returns are not fed into the recursion again.
        for (int i = seed; i < returns.Length; i++)
            state = (1 - alpha) * state + alpha * returns[i] * returns[i];
        return Math.Sqrt(state);
    }

    /// <summary>Mediana campionaria. NaN se la lista è vuota.</summary>
    public static double Median(List<double> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        if (values.Count == 0) return double.NaN;
        // Sorts a copy, so the caller's list keeps its order. Example: {4,1,3,2} sorts to
        // {1,2,3,4}, mid is 2 and the median is (2+3)/2 = 2.5; an odd count returns the middle
        // element.
        var sorted = values.ToArray();
        Array.Sort(sorted);
        int mid = sorted.Length / 2;
        if (sorted.Length % 2 != 0) return sorted[mid];
        return (sorted[mid - 1] + sorted[mid]) / 2.0;
    }

    /// <summary>Coordinate cicliche di un'ora del giorno.</summary>
    public static (double Sin, double Cos) HourFeatures(DateTime utc)
    {
        // Maps the time onto a circle so that 23:59 and 00:00 land next to each other; e.g. 06:00
        // gives angle π/2 and (1, 0). Seconds are ignored.
        double a = 2 * Math.PI * (utc.Hour + utc.Minute / 60.0) / 24.0;
        return (Math.Sin(a), Math.Cos(a));
    }
}
