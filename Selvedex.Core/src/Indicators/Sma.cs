namespace Selvedex.Core.Indicators;

/// <summary>
/// Simple moving average over a fixed window, maintained in O(1) with a running sum and a periodic
/// exact recompute to bound floating-point drift.
/// </summary>
public sealed class Sma : IIndicator
{
    /// <summary>Same refresh interval as <see cref="RollingStdDev"/>.</summary>
    private const int RecomputeEvery = 4096;

    private readonly RollingWindow<double> _window;
    private double _sum;
    private int _sinceRecompute;

    public Sma(int period)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(period, 1);
        Period = period;
        _window = new RollingWindow<double>(period);
    }

    public int Period { get; }
    public bool IsReady => _window.IsFull;

    /// <summary>The mean of the full window; NaN until the window is full.</summary>
    public double Value => _window.IsFull ? _sum / _window.Count : double.NaN;

    public double Update(double sample)
    {
        if (_window.TryAdd(sample, out double evicted))
            _sum -= evicted;
        _sum += sample;

        if (++_sinceRecompute >= RecomputeEvery)
        {
            _sinceRecompute = 0;
            double s = 0;
            for (int i = 0; i < _window.Count; i++) s += _window[i];
            _sum = s;
        }

        return Value;
    }

    public void Reset()
    {
        _window.Clear();
        _sum = 0;
        _sinceRecompute = 0;
    }
}
