using System;
using Selvedex.Core.Market;

namespace Selvedex.Bot.Engine;

/// <summary>
/// Aggregates a homogeneous 1-minute feed into fixed N-minute bars:
/// OHLCV is consolidated (O=first, H=max, L=min, C=last, V=sum, TBV=sum, TC=sum, VWAP=
/// volume-weighted mean) and stamped with the bucket's first-minute start. Only used for h>1;
/// h==1 is passthrough. Volatile fields not required: fed and flushed from a single thread.
/// </summary>
public sealed class BarAggregator
{
    // Bucketing on half-open N-minute intervals anchored at midnight.
    private readonly long _bucketTicks;
    private readonly bool _passthrough;

    private Bar _current;
    private long _bucket;
    private bool _hasCurrent;

    public BarAggregator(int minutesPerBar)
    {
        // Clamped to at least one minute so the division in TryAdd never divides by zero.
        _bucketTicks = TimeSpan.TicksPerMinute * Math.Max(1, minutesPerBar);
        _passthrough = minutesPerBar <= 1;
        _bucket = -1;
    }

    public bool IsPassthrough => _passthrough;

    /// <summary>
    /// Feeds one minute bar. Returns true plus the CLOSED aggregated bar when this minute
    /// completes (or, defensively, supersedes) a bucket; otherwise false and out = default.
    /// </summary>
    public bool TryAdd(in Bar minuteBar, out Bar closed)
    {
        if (_passthrough)
        {
            closed = minuteBar;
            return true;
        }

        // Bucket index from absolute ticks: with 5-minute bars, 09:31 and 09:34 share a bucket and
        // 09:35 starts the next.
        long b = minuteBar.TimeUtc.Ticks / _bucketTicks;
        if (!_hasCurrent)
        {
            _current = minuteBar;
            _bucket = b;
            _hasCurrent = true;
            closed = default;
            return false;
        }

        // Any change of bucket closes the current one, including a bar that goes back in time; a
        // gap just skips empty buckets.
        if (b != _bucket)
        {
            // The bucket closes only when the first minute of the next bucket arrives, never on
            // its own last minute.
            closed = _current; // previous bucket complete
            _current = minuteBar;
            _bucket = b;
            return true;
        }

        _current = Merge(in _current, in minuteBar);
        closed = default;
        return false;
    }

    /// <summary>Discards the partial bucket.</summary>
    public void Reset()
    {
        // Any partial bucket is dropped and never returned.
        _hasCurrent = false;
        _bucket = -1;
        _current = default;
    }

    /// <summary>
    /// Consolidation of <paramref name="next"/> into running bucket <paramref name="acc"/>: O=first, H=max, L=min,
    /// C=last, V=Σ, TBV=Σ, TC=Σ, VWAP=Σ(vwap·vol)/Σvol (last close if zero volume).
    /// </summary>
    private static Bar Merge(in Bar acc, in Bar next)
    {
        double v = acc.Volume + next.Volume;
        // A bar without VWAP is weighted by its typical price; e.g. volumes 100 and 300 at 10 and
        // 12 give 11.5.
        double vwap = v > 0
            ? (((acc.Vwap > 0 ? acc.Vwap : acc.TypicalPrice) * acc.Volume) +
               ((next.Vwap > 0 ? next.Vwap : next.TypicalPrice) * next.Volume)) / v
            : next.Close;

        return new Bar(
            acc.TimeUtc,                 // bucket stamped at its first minute
            acc.Open,
            Math.Max(acc.High, next.High),
            Math.Min(acc.Low, next.Low),
            next.Close,
            v,
            vwap,
            acc.TradeCount + next.TradeCount,
            acc.TakerBuyVolume + next.TakerBuyVolume);
    }
}
