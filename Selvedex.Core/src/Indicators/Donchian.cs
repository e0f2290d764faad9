using Selvedex.Core.Market;

namespace Selvedex.Core.Indicators;

/// <summary>
/// Donchian channel: the highest high and lowest low over a lookback.
/// A close above the prior upper band is the classic breakout trigger; a trailing
/// stop on the opposite band is the classic exit.
/// </summary>
public sealed class Donchian : IIndicator
{
    private readonly RollingWindow<double> _highs;
    private readonly RollingWindow<double> _lows;

    public Donchian(int period)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(period, 1);
        Period = period;
        _highs = new RollingWindow<double>(period);
        _lows  = new RollingWindow<double>(period);
        // The bounds start at the opposite infinities, so the first high and low always replace
        // them.
        Upper  = double.NegativeInfinity;
        Lower  = double.PositiveInfinity;
    }

    public int Period { get; }
    public bool IsReady => _highs.IsFull;

    /// <summary>Highest high across the window (an evicted extreme triggers a rescan).</summary>
    public double Upper { get; private set; }
    public double Lower { get; private set; }
    public double Value => IsReady ? (Upper + Lower) * 0.5 : double.NaN;

    public void Update(double high, double low)
    {
        bool h = _highs.TryAdd(high, out double evictedHigh);
        // Both windows share one capacity and fill together, so the eviction flag from the highs
        // also holds for the lows.
        _ = _lows.TryAdd(low, out double evictedLow);

        // A new extreme replaces the bound at once. A rescan is only needed when the value leaving
        // the window was the current extreme, e.g. highs [5,9,7] with 9 evicted and 6 added give
        // 7.
        if (high >= Upper) Upper = high;
        else if (h && evictedHigh >= Upper)
        {
            Upper = double.NegativeInfinity;
            for (int i = 0; i < _highs.Count; i++) if (_highs[i] > Upper) Upper = _highs[i];
        }

        if (low <= Lower) Lower = low;
        else if (h && evictedLow <= Lower)
        {
            Lower = double.PositiveInfinity;
            for (int i = 0; i < _lows.Count; i++) if (_lows[i] < Lower) Lower = _lows[i];
        }
    }

    public void Update(in Bar bar) => Update(bar.High, bar.Low);

    public void Reset()
    {
        _highs.Clear();
        _lows.Clear();
        Upper = double.NegativeInfinity;
        Lower = double.PositiveInfinity;
    }
}
