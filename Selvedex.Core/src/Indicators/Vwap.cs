using Selvedex.Core.Market;

namespace Selvedex.Core.Indicators;

/// <summary>
/// Session VWAP: cumulative price×volume / cumulative volume, reset at the session
/// boundary. VWAP is an institutional benchmark — price above it means the day's
/// average buyer is winning — and the mean it reverts to intraday.
/// </summary>
/// <remarks>
/// The session reset is deliberately the caller's responsibility rather than being
/// inferred from bar timestamps. Sessions differ (24/7 crypto has no natural daily
/// open; FX rolls at 17:00 New York), so baking one definition in would be wrong for
/// some venue. Call <see cref="Reset"/> at your session open. Price uses the bar's
/// own VWAP when it has one, otherwise its typical price. Zero-volume
/// bars are skipped rather than allowed to divide by zero.
/// </remarks>
public sealed class SessionVwap : IIndicator
{
    private double _cumulativePv;
    private double _cumulativeVolume;

    public bool IsReady => _cumulativeVolume > 0;
    public double Value => _cumulativeVolume > 0 ? _cumulativePv / _cumulativeVolume : double.NaN;

    public double Update(in Bar bar)
    {
        // A bar with no volume changes neither sum, so the value stays what it was, NaN if nothing
        // has been added yet.
        if (bar.Volume <= 0)
        {
            return Value;
        }

        // For example, a bar VWAP of 101 with volume 50 adds 5050 to Σpv and 50 to Σv.
        double pv = (bar.Vwap > 0 ? bar.Vwap : bar.TypicalPrice) * bar.Volume;
        _cumulativePv += pv;
        _cumulativeVolume += bar.Volume;
        return Value;
    }

    public void Reset()
    {
        _cumulativePv = 0;
        _cumulativeVolume = 0;
    }
}

/// <summary>Rolling volume-weighted average price over N bars.</summary>
public sealed class RollingVwap : IIndicator
{
    private readonly RollingWindow<double> _priceVolume;
    private readonly RollingWindow<double> _volume;
    private double _sumPv;
    private double _sumVolume;

    public RollingVwap(int period)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(period, 2);
        Period = period;
        _priceVolume = new(period);
        _volume = new(period);
    }

    public int Period { get; }
    /// <summary>
    /// Ready needs a full window and some volume in it. A full window of zero-volume bars stays not
    /// ready, and its value is NaN.
    /// </summary>
    public bool IsReady => _volume.IsFull && _sumVolume > 0;
    public double Value => _sumVolume > 0 ? _sumPv / _sumVolume : double.NaN;

    public double Update(in Bar bar)
    {
        double price = bar.Vwap > 0 ? bar.Vwap : bar.TypicalPrice;
        // Negative volume counts as zero, so a bad bar cannot take volume away from the window.
        double volume = Math.Max(0, bar.Volume);
        double pv = price * volume;
        // Both windows share one capacity and evict on the same bar, so the price×volume and
        // volume sums always cover the same bars.
        if (_priceVolume.TryAdd(pv, out double evictedPv))
        {
            _sumPv -= evictedPv;
        }
        if (_volume.TryAdd(volume, out double evictedVolume))
        {
            _sumVolume -= evictedVolume;
        }

        _sumPv += pv;
        _sumVolume += volume;
        // Subtracting an evicted value can leave a small negative rounding residue, and this clamp
        // keeps that from showing up as a negative or flipped average.
        if (_sumVolume < 0)
        {
            _sumVolume = 0;
        }
        return Value;
    }

    public double RelativeDistance(double price)
        => IsReady && Value > 0 ? (price - Value) / Value : 0;

    public void Reset()
    {
        _priceVolume.Clear();
        _volume.Clear();
        _sumPv = 0;
        _sumVolume = 0;
    }
}
