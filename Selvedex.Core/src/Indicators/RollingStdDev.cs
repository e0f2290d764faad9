namespace Selvedex.Core.Indicators;

/// <summary>
/// Sample standard deviation over a fixed window, maintained in O(1).
/// Uses the running-sum / running-sum-of-squares identity
/// <c>var = (Σx² − (Σx)²/n) / (n − 1)</c> with a periodic exact recompute
/// to bound floating-point drift.
/// </summary>
public sealed class RollingStdDev : IIndicator
{
    /// <summary>
    /// Each refresh costs a full window scan, so this interval spreads it to once per 4096 updates
    /// while still capping how far the running sums can drift.
    /// </summary>
    private const int RecomputeEvery = 4096;

    private readonly RollingWindow<double> _window;
    private double _sum;
    private double _sumSq;
    private int _sinceRecompute;

    public RollingStdDev(int period)
    {
        // A period of at least 2 keeps the n − 1 divisor nonzero once the window is full.
        ArgumentOutOfRangeException.ThrowIfLessThan(period, 2);
        Period = period;
        _window = new RollingWindow<double>(period);
    }

    public int Period { get; }
    public bool IsReady => _window.IsFull;

    /// <summary>The simple mean of the window, exposed so callers can z-score without a second indicator.</summary>
    public double Mean => _window.IsEmpty ? double.NaN : _sum / _window.Count;

    public double Value
    {
        get
        {
            int n = _window.Count;
            if (n < 2) return double.NaN;
            double variance = (_sumSq - (_sum * _sum) / n) / (n - 1);
            // Clamp tiny negatives from cancellation: a constant window is 0.0, not NaN.
            return variance <= 0 ? 0.0 : Math.Sqrt(variance);
        }
    }

    public double Update(double sample)
    {
        // The evicted value has to come out of both sums before the new sample goes in, or the
        // sums would cover period + 1 values.
        if (_window.TryAdd(sample, out double evicted))
        {
            _sum   -= evicted;
            _sumSq -= evicted * evicted;
        }
        _sum   += sample;
        _sumSq += sample * sample;

        // The exact recompute replaces the drifted sums and does not add to them, so any
        // cancellation error collected since the last pass is dropped.
        if (++_sinceRecompute >= RecomputeEvery)
        {
            _sinceRecompute = 0;
            double s = 0, q = 0;
            for (int i = 0; i < _window.Count; i++)
            {
                double v = _window[i];
                s += v;
                q += v * v;
            }
            _sum = s; _sumSq = q;
        }

        return Value;
    }

    public void Reset()
    {
        _window.Clear();
        _sum = _sumSq = 0;
        _sinceRecompute = 0;
    }
}
