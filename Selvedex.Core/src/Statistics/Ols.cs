/*
 * Ordinary least squares. FitLine fits y = a + b·x in closed form; Fit solves the normal
 * equations XᵀX·β = Xᵀy of a multiple regression by Gaussian elimination with partial pivoting.
 * Both report failure (false or null) on too few points or a singular design instead of throwing.
 */
namespace Selvedex.Core.Statistics;

/// <summary>Regressione ai minimi quadrati ordinari.</summary>
public static class Ols
{
    /// <summary>Retta y = intercept + slope·x. False con meno di 2 punti, lunghezze diverse o x costante.</summary>
    public static bool FitLine(double[] x, double[] y, out double intercept, out double slope)
    {
        intercept = slope = double.NaN;
        int n = x.Length;
        if (n < 2 || y.Length != n) return false;
        double mx = 0, my = 0;
        for (int i = 0; i < n; i++) { mx += x[i]; my += y[i]; }
        mx /= n; my /= n;
        double sxx = 0, sxy = 0;
        for (int i = 0; i < n; i++) { double dx = x[i] - mx; sxx += dx * dx; sxy += dx * (y[i] - my); }
        if (!(sxx > 0)) return false;
        slope = sxy / sxx;
        intercept = my - slope * mx;
        return double.IsFinite(slope) && double.IsFinite(intercept);
    }

    /// <summary>
    /// Regressione multipla y ≈ X·β (le righe di <paramref name="x"/> contengono già l'eventuale colonna di 1).
    /// Null se le righe sono meno delle colonne, le lunghezze non tornano o XᵀX è singolare.
    /// </summary>
    public static OlsFit? Fit(IReadOnlyList<double[]> x, IReadOnlyList<double> y)
    {
        int n = x.Count;
        if (n == 0 || y.Count != n) return null;
        int k = x[0].Length;
        if (k == 0 || n < k) return null;
        // Augmented normal equations [XᵀX | Xᵀy].
        var a = new double[k, k + 1];
        for (int r = 0; r < n; r++)
        {
            double[] row = x[r];
            if (row.Length != k) return null;
            for (int i = 0; i < k; i++)
            {
                for (int j = i; j < k; j++) a[i, j] += row[i] * row[j];
                a[i, k] += row[i] * y[r];
            }
        }
        for (int i = 0; i < k; i++)
            for (int j = 0; j < i; j++) a[i, j] = a[j, i];
        double scale = 0;
        for (int i = 0; i < k; i++) scale = Math.Max(scale, Math.Abs(a[i, i]));
        if (!(scale > 0) || !double.IsFinite(scale)) return null;
        for (int col = 0; col < k; col++)
        {
            int pivot = col;
            for (int r = col + 1; r < k; r++)
                if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
            if (Math.Abs(a[pivot, col]) <= 1e-12 * scale) return null;
            if (pivot != col)
                for (int j = col; j <= k; j++) (a[col, j], a[pivot, j]) = (a[pivot, j], a[col, j]);
            for (int r = col + 1; r < k; r++)
            {
                double f = a[r, col] / a[col, col];
                if (f == 0) continue;
                for (int j = col; j <= k; j++) a[r, j] -= f * a[col, j];
            }
        }
        var beta = new double[k];
        for (int i = k - 1; i >= 0; i--)
        {
            double s = a[i, k];
            for (int j = i + 1; j < k; j++) s -= a[i, j] * beta[j];
            beta[i] = s / a[i, i];
            if (!double.IsFinite(beta[i])) return null;
        }
        return new OlsFit(beta);
    }
}
