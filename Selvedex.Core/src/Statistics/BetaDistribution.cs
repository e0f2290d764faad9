/*
 * Beta distribution: the regularized incomplete beta function I_x(a, b), evaluated with the
 * Lentz continued fraction, and its inverse, the quantile, found by Newton steps kept inside a
 * shrinking bisection bracket. Log-gamma uses the Lanczos approximation.
 */
namespace Selvedex.Core.Statistics;

/// <summary>Distribuzione Beta(α, β): funzione di ripartizione e quantili.</summary>
public static class BetaDistribution
{
    /// <summary>Quantile: il valore x in [0, 1] con I_x(α, β) = <paramref name="p"/>. NaN per parametri non positivi.</summary>
    public static double Quantile(double p, double alpha, double beta)
    {
        if (!(alpha > 0) || !(beta > 0) || !(p >= 0 && p <= 1)) return double.NaN;
        if (p == 0) return 0;
        if (p == 1) return 1;
        double lbeta = LogGamma(alpha) + LogGamma(beta) - LogGamma(alpha + beta);
        double lo = 0, hi = 1, x = alpha / (alpha + beta);
        for (int it = 0; it < 200; it++)
        {
            double f = Cdf(x, alpha, beta) - p;
            if (Math.Abs(f) < 1e-14) break;
            if (f < 0) lo = x; else hi = x;
            double pdf = Math.Exp((alpha - 1) * Math.Log(x) + (beta - 1) * Math.Log(1 - x) - lbeta);
            double next = pdf > 0 && double.IsFinite(pdf) ? x - f / pdf : double.NaN;
            // Newton step when it stays inside the bracket, bisection otherwise.
            x = next > lo && next < hi ? next : 0.5 * (lo + hi);
            if (hi - lo < 1e-15) break;
        }
        return x;
    }

    /// <summary>Funzione di ripartizione: I_x(α, β), la beta incompleta regolarizzata.</summary>
    private static double Cdf(double x, double alpha, double beta)
    {
        if (x <= 0) return 0;
        if (x >= 1) return 1;
        double front = Math.Exp(LogGamma(alpha + beta) - LogGamma(alpha) - LogGamma(beta)
            + alpha * Math.Log(x) + beta * Math.Log(1 - x));
        // The continued fraction converges fast for x < (a+1)/(a+b+2); otherwise use the symmetry
        // I_x(a,b) = 1 - I_{1-x}(b,a).
        return x < (alpha + 1) / (alpha + beta + 2)
            ? front * ContinuedFraction(x, alpha, beta) / alpha
            : 1 - front * ContinuedFraction(1 - x, beta, alpha) / beta;
    }

    // Modified Lentz evaluation of the incomplete beta continued fraction.
    private static double ContinuedFraction(double x, double a, double b)
    {
        const double tiny = 1e-300, eps = 1e-15;
        double qab = a + b, qap = a + 1, qam = a - 1;
        double c = 1, d = 1 - qab * x / qap;
        if (Math.Abs(d) < tiny) d = tiny;
        d = 1 / d;
        double h = d;
        for (int m = 1; m <= 10_000; m++)
        {
            int m2 = 2 * m;
            double aa = m * (b - m) * x / ((qam + m2) * (a + m2));
            d = 1 + aa * d; if (Math.Abs(d) < tiny) d = tiny;
            c = 1 + aa / c; if (Math.Abs(c) < tiny) c = tiny;
            d = 1 / d; h *= d * c;
            aa = -(a + m) * (qab + m) * x / ((a + m2) * (qap + m2));
            d = 1 + aa * d; if (Math.Abs(d) < tiny) d = tiny;
            c = 1 + aa / c; if (Math.Abs(c) < tiny) c = tiny;
            d = 1 / d;
            double del = d * c;
            h *= del;
            if (Math.Abs(del - 1) < eps) break;
        }
        return h;
    }

    // ln Γ(z) for z > 0 (Lanczos, g = 7, nine coefficients).
    private static double LogGamma(double z)
    {
        ReadOnlySpan<double> g = [0.99999999999980993, 676.5203681218851, -1259.1392167224028, 771.32342877765313,
            -176.61502916214059, 12.507343278686905, -0.13857109526572012, 9.9843695780195716e-6, 1.5056327351493116e-7];
        if (z < 0.5) return Math.Log(Math.PI / Math.Sin(Math.PI * z)) - LogGamma(1 - z);
        z -= 1;
        double s = g[0];
        for (int i = 1; i < 9; i++) s += g[i] / (z + i);
        double t = z + 7.5;
        return 0.5 * Math.Log(2 * Math.PI) + (z + 0.5) * Math.Log(t) - t + Math.Log(s);
    }
}
