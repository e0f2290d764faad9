using System;
using System.Collections.Generic;
using System.Threading;
using Selvedex.Core.Market;

namespace Selvedex.Bot.Engine;

/// <summary>
/// A bounded rolling window of the one market data observes, bars for the
/// long scale and sparse ticks for the short scale, plus the session open,
/// high, and low that living-candle mode stretches against.
///
/// Written under its own lock from the feed threads; every write is
/// O(1) and no allocation is held past those bounds, so a weeks running
/// bot does not grow its feed by a single byte.
/// </summary>
/// <remarks>
/// There are two scales because one scale cannot do two jobs. Ticks alone
/// cannot show a trend, they move milliseconds apart and lose all shape in
/// seconds. Bars alone cannot show the instant a price disregards the
/// averages, they close once a minute. Keeping one second ticks and minute
/// bars side by side is what lets the long scale stay readable while the
/// short scale stays instant, which is the whole point of living-candle
/// mode.
/// </remarks>
public sealed class PriceHistory
{
    /// <summary>
    /// Defaults give three hours of one-minute bars and thirty minutes of one-second ticks, if bars
    /// arrive once a minute.
    /// </summary>
    public PriceHistory(int barCapacity = 180, int tickCapacity = 1800)
    {
        _barCapacity = barCapacity;
        _tickCapacity = tickCapacity;
        _bars = new Queue<Bar>(_barCapacity);
        _ticks = new Queue<PricePoint>(_tickCapacity);
        // MaxValue is the "no low yet" marker, so the first price always becomes the low; Snapshot
        // reports it as zero.
        _sessionLow = double.MaxValue;
    }

    /// <summary>
    /// One second is the finest interval worth keeping, a symbol that trades
    /// thousands of times a second otherwise buries its own chart underwater
    /// and gains nothing a one second chart does not already show.
    /// </summary>
    private static readonly TimeSpan SampleEvery = TimeSpan.FromSeconds(1);

    private readonly Lock _gate = new();

    private readonly Queue<Bar> _bars;
    private readonly Queue<PricePoint> _ticks;
    private readonly int _barCapacity;
    private readonly int _tickCapacity;

    private DateTime _lastSampleUtc;
    private double _sessionOpen;
    private double _sessionHigh;
    private double _sessionLow;

    public void AddBar(in Bar bar)
    {
        lock (_gate)
        {
            // Drop the oldest before adding, so the queue never holds more than the capacity and
            // the preallocated buffer never grows.
            if (_bars.Count >= _barCapacity)
                _bars.Dequeue();

            _bars.Enqueue(bar);
        }
    }

    /// <summary>
    /// Folds a live price into the short scale and into the session
    /// high/low. The session fields are kept for the whole session, not
    /// just the sampled points, because a high or low that lands between
    /// two samples still has to widen the band on the next read.
    /// </summary>
    public void AddPrice(double price, DateTime nowUtc)
    {
        // Zero, negative, NaN and infinite prices are ignored so they cannot pin the session low
        // or poison the open.
        if (price <= 0 || !double.IsFinite(price))
            return;

        lock (_gate)
        {
            // The first valid price after construction or ResetSession becomes the session open.
            if (_sessionOpen is <= 0)
                _sessionOpen = price;

            if (price > _sessionHigh)
                _sessionHigh = price;

            if (price < _sessionLow)
                _sessionLow = price;

            // Extremes are updated before this check, so a price arriving 300 ms after the last
            // sample still widens high/low but adds no tick.
            if (nowUtc - _lastSampleUtc < SampleEvery)
                return;

            // The sample clock advances only when a tick is stored, so ticks land at least one
            // second apart by caller time.
            _lastSampleUtc = nowUtc;

            if (_ticks.Count >= _tickCapacity)
                _ticks.Dequeue();

            _ticks.Enqueue(new PricePoint(nowUtc, price));
        }
    }

    /// <summary>
    /// Copies both scales out under the lock. The chart reads this a few
    /// times a second, so two small copies per render is nothing.
    /// </summary>
    public PriceSnapshot Snapshot()
    {
        lock (_gate)
        {
            // Copies taken under the lock, so the chart never iterates a queue a feed thread is
            // mutating.
            IReadOnlyList<Bar> bars = [.. _bars];

            IReadOnlyList<PricePoint> ticks = [.. _ticks];

            return new PriceSnapshot(
                bars,
                ticks,
                _sessionOpen,
                _sessionHigh,
                _sessionLow == double.MaxValue ? 0 : _sessionLow);
        }
    }

    /// <summary>
    /// Drops the session extremes when the bot starts a new one, so the
    /// band stretches against this session and not one that ended weeks
    /// ago. The bars and ticks themselves are deliberately kept, the chart
    /// can still show yesterday on the long scale.
    /// </summary>
    public void ResetSession()
    {
        lock (_gate)
        {
            // High resets to zero, which any valid price beats, mirroring MaxValue for the low.
            _sessionOpen = 0;
            _sessionHigh = 0;
            _sessionLow = double.MaxValue;
        }
    }
}
