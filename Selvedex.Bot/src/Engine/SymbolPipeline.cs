using System;
using System.Diagnostics;
using System.Threading;
using Selvedex.Core.Market;
using Selvedex.Core.Strategies;

namespace Selvedex.Bot.Engine;

/// <summary>
/// Per-symbol state and the reentrancy guards that keep concurrent feed
/// events from double-submitting the same order.
///
/// Everything here is cheap and allocation-free on the hot path.
/// </summary>
public sealed class SymbolPipeline
{
    public SymbolPipeline(int id, string symbol, IStrategy strategy, int minutesPerBar)
    {
        Id = id;
        Symbol = symbol;
        Strategy = strategy;
        Aggregator = new BarAggregator(minutesPerBar);
        // NaN means no stop or target is set; ShouldExitLocally skips NaN and non-positive levels.
        LocalStop = double.NaN;
        LocalTarget = double.NaN;
        History = new PriceHistory();
    }

    public int Id { get; }

    public string Symbol { get; }

    public IStrategy Strategy { get; }

    public BarAggregator Aggregator { get; }

    public Quote LastQuote { get; private set; }

    public double LastPrice { get; private set; }

    public Bar LastBar { get; private set; }

    public int BarsSeen { get; private set; }

    /// <summary>
    /// Prices are kept as doubles here because they are what travels in the
    /// market data feed and what the strategy stores are built on. The
    /// submission path returns to exact decimals for DOT.
    /// </summary>
    public double LocalStop { get; set; }

    public double LocalTarget { get; set; }

    public bool IsWarm => Strategy.IsReady;

    /// <summary>
    /// Rebuilt from scratch on restart, so everything shown here is only ever
    /// drawn from the current run's session, nothing held between sessions.
    /// </summary>
    public PriceHistory History { get; }

    /// <summary>
    /// True while an entry for this pipeline is being submitted and not yet
    /// confirmed one way or another. Stops two bars closing close together
    /// from both reading flat and both buying.
    /// </summary>
    public bool EntryInFlight => Volatile.Read(ref _entryInFlight) != 0;

    public DateTime InFlightSinceUtc { get; private set; }

    public bool TryClaimEntry()
    {
        // Only the caller that flips 0 to 1 wins; a concurrent second caller gets false and must
        // not submit.
        if (Interlocked.CompareExchange(ref _entryInFlight, 1, 0) != 0)
            return false;

        // Written after the claim, so a reader may briefly see the flag set with the previous
        // timestamp.
        InFlightSinceUtc = DateTime.UtcNow;
        return true;
    }

    public void ReleaseEntry() =>
        Interlocked.Exchange(ref _entryInFlight, 0);

    /// <summary>
    /// Same idea for exits. The book is usually the fastest thing on the
    /// feed, so on close stress it fires far more often than the trade and
    /// bar streams. Without this the stop condition stays true across every
    /// one of those updates and each one re-sends the cancel/replace pair,
    /// which is what was holding the whole queue up. Set when an order
    /// passes risk and is on its way, cleared once the broker has confirmed
    /// there is nothing left to cancel, or never mind after a restart.
    /// </summary>
    public bool ExitInFlight => Volatile.Read(ref _exitInFlight) != 0;

    /// <summary>
    /// Unlike entries, no timestamp is recorded for exit claims.
    /// </summary>
    public bool TryClaimExit() =>
        Interlocked.CompareExchange(ref _exitInFlight, 1, 0) == 0;

    public void ReleaseExit() =>
        Interlocked.Exchange(ref _exitInFlight, 0);

    public void OnQuote(in Quote quote)
    {
        // Invalid quotes are dropped whole, so LastQuote always holds the last valid one.
        if (!quote.IsValid)
            return;

        LastQuote = quote;
        LastPrice = quote.Mid;
        // Stopwatch ticks, not DateTime, so QuoteAge is immune to wall clock jumps.
        Volatile.Write(ref _lastQuoteTimestamp, Stopwatch.GetTimestamp());
        History.AddPrice(quote.Mid, DateTime.UtcNow);
    }

    /// <summary>
    /// Folds a trade into the pending order-flow bucket.
    ///
    /// A trade price is also real once trades are streamed it can be
    /// refreshed more often than quotes, and a stale quote is what used to
    /// let a stop sit minutes behind the market.
    ///
    /// Only trades with a known aggressor side feed the taker volume, and
    /// they only count toward it while the feed is streaming. The REST bar
    /// endpoints never report an aggressor, so folding those in as zero-price
    /// trades, as the code used to, meant every bar that closed after
    /// attaching found nothing pending and emitted zero delta.
    /// </summary>
    public void OnTrade(in Tick tick, bool takerBought, bool aggressorKnown)
    {
        // Zero-price ticks still fall through to the volume accounting below but never move
        // LastPrice or the chart.
        if (tick.Price > 0)
        {
            LastPrice = tick.Price;
            History.AddPrice(tick.Price, DateTime.UtcNow);
        }

        // Trades with unknown aggressor or no size contribute nothing to the buy/sell split.
        if (!aggressorKnown || tick.Size <= 0)
            return;

        _pendingTakerVolume += tick.Size;

        if (takerBought)
            _pendingTakerBuyVolume += tick.Size;
    }

    /// <summary>
    /// Returns the bar unchanged unless trade data has been folded in, in
    /// which case it carries the real buy/sell split instead of a zero.
    ///
    /// Zero delta is not a real reading of a bar, it is the absence of one,
    /// and leaving it in place is what makes every consumer of delta from
    /// delta exits to CrossTrend ignore the instrument.
    /// </summary>
    public Bar AttachOrderFlow(in Bar bar)
    {
        // Read and zeroed before the early return, so a bar with no volume still discards what
        // accrued and the next bar starts fresh.
        var buy = _pendingTakerBuyVolume;
        var total = _pendingTakerVolume;

        _pendingTakerBuyVolume = 0;
        _pendingTakerVolume = 0;

        if (total <= 0 || bar.Volume <= 0)
            return bar;

        // The trade-sample ratio is applied to the bar's own volume: 30 buy of 40 traded on a
        // 1000-volume bar gives TakerBuyVolume 750.
        var ratio = Math.Clamp(buy / total, 0.0, 1.0);
        var enriched = bar;
        enriched.TakerBuyVolume = bar.Volume * ratio;
        return enriched;
    }

    /// <summary>
    /// Unfinished bar flow, between bar closes. Used for stop placement and
    /// the provisional bar read, neither of which should ride a single
    /// print's size.
    /// </summary>
    public double PendingTakerBuyVolume => _pendingTakerBuyVolume;

    public void OnBarClosed(in Bar bar)
    {
        LastBar = bar;
        BarsSeen++;

        // A zero close is not allowed to overwrite a real last price.
        if (bar.Close > 0)
            LastPrice = bar.Close;

        History.AddBar(in bar);
    }

    /// <summary>
    /// Age of the last quote on the monotonic clock, so wall clock changes and
    /// DST shifts can not make a fresh quote look stale or the reverse.
    ///
    /// Zero ticks is the same "never" sentinel as in its absence.
    /// </summary>
    public TimeSpan QuoteAge
    {
        get
        {
            var ticks = Volatile.Read(ref _lastQuoteTimestamp);
            // Zero means no quote yet, reported as MaxValue so any staleness check treats it as
            // stale.
            return ticks == 0 ? TimeSpan.MaxValue : Stopwatch.GetElapsedTime(ticks);
        }
    }

    /// <summary>
    /// The price an order is put in against, the side that has to cross the
    /// spread. A market order fills there, so a limit sitting there buys the
    /// instant it is submitted instead of repricing further away each time.
    ///
    /// Falls back to the last price when no valid quote has arrived yet,
    /// which is what early in a session looks like.
    /// </summary>
    public double EntryReferencePrice(Side side)
    {
        var quote = LastQuote;
        if (quote.IsValid)
            return side == Side.Buy ? quote.AskPrice : quote.BidPrice;

        return LastPrice;
    }

    public bool ShouldExitLocally(double price, double positionQuantity, out string reason)
    {
        reason = string.Empty;

        // Flat positions and non-positive prices never trigger an exit; the sign of the quantity
        // picks long or short.
        if (positionQuantity == 0 || price <= 0)
            return false;

        var isLong = positionQuantity > 0;

        if (!double.IsNaN(LocalStop) && LocalStop > 0)
        {
            // The stop is checked before the target, so if a gap crosses both the reason reads as
            // a stop.
            if ((isLong && price <= LocalStop) || (!isLong && price >= LocalStop))
            {
                reason = $"local stop {LocalStop:F4} hit at {price:F4}";
                return true;
            }
        }

        if (!double.IsNaN(LocalTarget) && LocalTarget > 0)
        {
            if ((isLong && price >= LocalTarget) || (!isLong && price <= LocalTarget))
            {
                reason = $"local target {LocalTarget:F4} hit at {price:F4}";
                return true;
            }
        }

        return false;
    }

    public void ClearProtection()
    {
        LocalStop = double.NaN;
        LocalTarget = double.NaN;
    }

    // Pending between bar closes. Each finished bar takes and clears what
    // accrued since the previous one, so flow is measured over the bar it
    // belongs to instead of one enormous bar that swallows everything.
    private double _pendingTakerBuyVolume;
    private double _pendingTakerVolume;

    private int _entryInFlight;
    private int _exitInFlight;
    // Raw Stopwatch timestamp, through Volatile rather than Interlocked:
    // one feed task writes, the UI and status tasks read.
    // Zero is the "never" case, which reads as maximally stale.
    private long _lastQuoteTimestamp;
}
