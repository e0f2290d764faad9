/*
 * Performance statistics of a return series: per-period Sharpe ratio and its annualisation,
 * maximum drawdown of an equity curve, sample skewness and (non-excess) kurtosis, and the
 * probabilistic and deflated Sharpe ratios of Bailey and López de Prado. Every method is static
 * and keeps no state; too little data or a flat series gives NaN instead of throwing.
 */
namespace Selvedex.Core.Statistics;

/// <summary>Metriche di performance su serie di rendimenti per periodo.</summary>
public static class Performance
{
    private const double EulerGamma = 0.5772156649015329;

    /// <summary>Sharpe per periodo (media / deviazione campionaria), senza annualizzare. NaN con meno di 2 punti o serie piatta.</summary>
    public static double Sharpe(IReadOnlyList<double> returns)
    {
        int n = returns.Count;
        if (n < 2) return double.NaN;
        double mean = 0;
        for (int i = 0; i < n; i++) mean += returns[i];
        mean /= n;
        double ss = 0;
        for (int i = 0; i < n; i++) { double d = returns[i] - mean; ss += d * d; }
        double sd = Math.Sqrt(ss / (n - 1));
        return sd > 0 ? mean / sd : double.NaN;
    }

    /// <summary>Porta uno Sharpe per periodo su base annua: moltiplica per √(periodi per anno).</summary>
    public static double Annualise(double sharpe, int periodsPerYear) => sharpe * Math.Sqrt(periodsPerYear);

    /// <summary>Massimo drawdown della curva di equity come frazione del picco (0,1 = −10%). 0 se la curva non scende mai.</summary>
    public static double MaxDrawdown(IReadOnlyList<double> equity)
    {
        double peak = double.NegativeInfinity, maxDd = 0;
        for (int i = 0; i < equity.Count; i++)
        {
            double v = equity[i];
            if (v > peak) peak = v;
            if (peak > 0) maxDd = Math.Max(maxDd, (peak - v) / peak);
        }
        return maxDd;
    }

    /// <summary>Asimmetria (terzo momento centrato / σ³). NaN con meno di 3 punti o serie piatta.</summary>
    public static double Skewness(IReadOnlyList<double> values)
    {
        var (m2, m3, _) = Moments(values);
        return values.Count > 2 && m2 > 0 ? m3 / Math.Pow(m2, 1.5) : double.NaN;
    }

    /// <summary>Curtosi non in eccesso (quarto momento centrato / σ⁴; 3 per la normale). NaN con meno di 4 punti o serie piatta.</summary>
    public static double Kurtosis(IReadOnlyList<double> values)
    {
        var (m2, _, m4) = Moments(values);
        return values.Count > 3 && m2 > 0 ? m4 / (m2 * m2) : double.NaN;
    }

    /// <summary>
    /// Probabilistic Sharpe Ratio: probabilità che lo Sharpe vero superi <paramref name="benchmark"/>,
    /// dati <paramref name="n"/> osservazioni, asimmetria e curtosi (non in eccesso). Sharpe e benchmark sono per periodo.
    /// </summary>
    public static double ProbabilisticSharpe(double sharpe, double benchmark, int n, double skewness, double kurtosis)
    {
        if (n < 2 || !double.IsFinite(sharpe)) return double.NaN;
        double denom = 1 - skewness * sharpe + (kurtosis - 1) / 4 * sharpe * sharpe;
        if (!(denom > 0)) return double.NaN;
        return NormalCdf((sharpe - benchmark) * Math.Sqrt(n - 1) / Math.Sqrt(denom));
    }

    /// <summary>
    /// Deflated Sharpe Ratio: il PSR contro lo Sharpe massimo atteso per puro caso fra <paramref name="trials"/> prove
    /// la cui varianza degli Sharpe è <paramref name="trialVariance"/>.
    /// </summary>
    public static double DeflatedSharpe(double sharpe, int n, double skewness, double kurtosis, int trials, double trialVariance)
    {
        double expectedMax = trials > 1
            ? Math.Sqrt(trialVariance) * ((1 - EulerGamma) * InverseNormalCdf(1 - 1.0 / trials)
                + EulerGamma * InverseNormalCdf(1 - 1.0 / (trials * Math.E)))
            : 0;
        return ProbabilisticSharpe(sharpe, expectedMax, n, skewness, kurtosis);
    }

    /// <summary>Funzione di ripartizione della normale standard.</summary>
    private static double NormalCdf(double x) => 0.5 * Erfc(-x / Math.Sqrt(2));

    /// <summary>Quantile della normale standard (algoritmo di Acklam, errore relativo ≈ 1e-9).</summary>
    private static double InverseNormalCdf(double p)
    {
        if (p <= 0) return double.NegativeInfinity;
        if (p >= 1) return double.PositiveInfinity;
        ReadOnlySpan<double> a = [-3.969683028665376e+01, 2.209460984245205e+02, -2.759285104469687e+02, 1.383577518672690e+02, -3.066479806614716e+01, 2.506628277459239e+00];
        ReadOnlySpan<double> b = [-5.447609879822406e+01, 1.615858368580409e+02, -1.556989798598866e+02, 6.680131188771972e+01, -1.328068155288572e+01];
        ReadOnlySpan<double> c = [-7.784894002430293e-03, -3.223964580411365e-01, -2.400758277161838e+00, -2.549732539343734e+00, 4.374664141464968e+00, 2.938163982698783e+00];
        ReadOnlySpan<double> d = [7.784695709041462e-03, 3.224671290700398e-01, 2.445134137142996e+00, 3.754408661907416e+00];
        const double pLow = 0.02425;
        if (p < pLow || p > 1 - pLow)
        {
            double q = Math.Sqrt(-2 * Math.Log(p < pLow ? p : 1 - p));
            double x = (((((c[0] * q + c[1]) * q + c[2]) * q + c[3]) * q + c[4]) * q + c[5])
                / ((((d[0] * q + d[1]) * q + d[2]) * q + d[3]) * q + 1);
            return p < pLow ? x : -x;
        }
        double r = p - 0.5, s = r * r;
        return (((((a[0] * s + a[1]) * s + a[2]) * s + a[3]) * s + a[4]) * s + a[5]) * r
            / (((((b[0] * s + b[1]) * s + b[2]) * s + b[3]) * s + b[4]) * s + 1);
    }

    // Complementary error function (Numerical Recipes erfcc, relative error < 1.2e-7).
    private static double Erfc(double x)
    {
        double z = Math.Abs(x), t = 1 / (1 + 0.5 * z);
        double r = t * Math.Exp(-z * z - 1.26551223 + t * (1.00002368 + t * (0.37409196 + t * (0.09678418 + t * (-0.18628806
            + t * (0.27886807 + t * (-1.13520398 + t * (1.48851587 + t * (-0.82215223 + t * 0.17087277)))))))));
        return x >= 0 ? r : 2 - r;
    }

    // Central moments m2, m3, m4 with divisor n.
    private static (double M2, double M3, double M4) Moments(IReadOnlyList<double> values)
    {
        int n = values.Count;
        if (n == 0) return (double.NaN, double.NaN, double.NaN);
        double mean = 0;
        for (int i = 0; i < n; i++) mean += values[i];
        mean /= n;
        double m2 = 0, m3 = 0, m4 = 0;
        for (int i = 0; i < n; i++)
        {
            double d = values[i] - mean, d2 = d * d;
            m2 += d2; m3 += d2 * d; m4 += d2 * d2;
        }
        return (m2 / n, m3 / n, m4 / n);
    }
}
