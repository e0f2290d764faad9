using Selvedex.Core.Market;

namespace Selvedex.Core.Risk;

/// <summary>
/// Holds the money regardless of what the model thinks.
/// </summary>
/// <remarks>
/// What it owns over the strategy's own checks is position history. The strategy knows
/// what it has open right now; it does not know it entered on that symbol four times
/// this morning and that doing it again is the loop that just cost the day's budget.
/// That memory has to live somewhere that survives between trades and that nothing can
/// forget — here.
/// </remarks>
public sealed class RiskEngine
{
    /// <summary>
    /// Validated once in the constructor and never replaced, so every check below reads limits that
    /// have already passed their range tests.
    /// </summary>
    readonly RiskLimits _limits;
    /// <summary>
    /// Keyed case-insensitively, so "abc" and "ABC" share one trade count and one cooldown clock.
    /// </summary>
    readonly Dictionary<string, SymbolCounters> _counters;
    /// <summary>
    /// Every field below is read and written only under this gate, including by the property
    /// getters.
    /// </summary>
    readonly Lock _gate = new();
    double _sessionStartEquity;
    double _peakEquity;
    double _dailyRealizedPnl;
    int _tradesToday;
    bool _halted;
    string _haltReason = string.Empty;
    DateOnly _sessionDate;   // the trading day the counters belong to

    public RiskEngine(RiskLimits limits)
    {
        _limits = limits.Validate();
        _counters = new Dictionary<string, SymbolCounters>(StringComparer.OrdinalIgnoreCase);
    }

    public RiskLimits Limits => _limits;

    public bool IsHalted
    {
        get { using (_gate.EnterScope()) return _halted; }
    }

    public string HaltReason
    {
        get { using (_gate.EnterScope()) return _haltReason; }
    }

    public double SessionStartEquity
    {
        get { using (_gate.EnterScope()) return _sessionStartEquity; }
    }

    public double DailyRealizedPnl
    {
        get { using (_gate.EnterScope()) return _dailyRealizedPnl; }
    }

    public int TradesToday
    {
        get { using (_gate.EnterScope()) return _tradesToday; }
    }

    /// <summary>The trading day the current counters were taken in.</summary>
    public DateOnly SessionDate
    {
        get { using (_gate.EnterScope()) return _sessionDate; }
    }

    /// <summary>Opens a trading day. Counters and the loss floor reset; nothing else does.</summary>
    /// <remarks>
    /// Meant to be called only for a *new* day. Calling it on every equity refresh would wipe
    /// the trade counter every few minutes, and the counter would then govern nothing.
    ///
    /// The peak is folded into the opening equity rather than reset separately, because the
    /// drawdown that matters is measured inside a day: a peak left over from yesterday would
    /// have that day's opening capital already counted against it before anything had been made.
    /// </remarks>
    public void StartSession(double equity, DateOnly sessionDate)
    {
        using (_gate.EnterScope())
        {
            // A non-positive opening equity keeps the previous day's figure instead of dividing by
            // zero later; on the very first session that leaves zero, which UpdateEquity fills in
            // from its first positive reading.
            _sessionStartEquity = equity > 0 ? equity : _sessionStartEquity;
            _peakEquity = _sessionStartEquity;
            _dailyRealizedPnl = 0;
            _tradesToday = 0;
            _counters.Clear();
            _halted = false;
            _haltReason = string.Empty;
            _sessionDate = sessionDate;
        }
    }

    /// <summary>Stops all trading. Positions and orders already live are unaffected.</summary>
    public void Halt(string reason)
    {
        using (_gate.EnterScope())
        {
            // A second halt keeps the first reason, so the reason logged is the one that actually
            // stopped trading.
            if (_halted) return;
            _halted = true;
            _haltReason = reason;
        }
    }

    public void Resume()
    {
        using (_gate.EnterScope())
        {
            // Clears the halt only; the day's counters and loss floor stay as they were, so a
            // breached loss limit trips again on the next equity update.
            _halted = false;
            _haltReason = string.Empty;
        }
    }

    public void RecordRealizedPnl(double pnl)
    {
        // Tracked for reporting only; the halt in UpdateEquity is decided on equity, not on this
        // sum.
        using (_gate.EnterScope())
            _dailyRealizedPnl += pnl;
    }

    /// <summary>
    /// Tracks equity against both of its floors and trips the halt when one is broken.
    /// Returns <c>true</c> when this update is the one that halted trading.
    /// </summary>
    public bool UpdateEquity(double equity)
    {
        // A zero or negative reading is treated as no reading, never as a total loss that would
        // trip the halt.
        if (equity <= 0) return false;
        using (_gate.EnterScope())
        {
            // Before any session equity is known, the first usable reading becomes the baseline
            // and cannot halt anything.
            if (_sessionStartEquity <= 0) { _sessionStartEquity = equity; _peakEquity = equity; return false; }
            if (equity > _peakEquity) _peakEquity = equity;
            // The peak keeps rising while halted, but a halted session cannot report a second
            // tripping.
            if (_halted) return false;

            // Example: start 100,000, now 96,900 gives -3.1%, which breaches the default 3% loss
            // limit.
            var dayReturn = (equity - _sessionStartEquity) / _sessionStartEquity;
            if (dayReturn <= -_limits.MaxDailyLossPct)
            {
                // Measured on equity, not realised P&L alone: a realised-only check never
                // fires while a losing position is still being held.
                _halted = true;
                _haltReason = $"daily loss limit hit ({dayReturn:P2} <= {-_limits.MaxDailyLossPct:P2})";
                return true;
            }
            // The second floor: the same loss percentage measured from the day's peak equity.
            var drawdown = (equity - _peakEquity) / _peakEquity;
            if (drawdown <= -_limits.MaxDailyLossPct)
            {
                _halted = true;
                _haltReason = $"drawdown from peak hit ({drawdown:P2} <= {-_limits.MaxDailyLossPct:P2})";
                return true;
            }
            if (_limits.MaxDailyProfitPct > 0 && dayReturn >= _limits.MaxDailyProfitPct)
            {
                // No trail by default — see RiskLimits.MaxDailyProfitPct for why.
                _halted = true;
                _haltReason = $"daily profit target reached ({dayReturn:P2} >= {_limits.MaxDailyProfitPct:P2})";
                return true;
            }
            return false;
        }
    }

    public void RecordEntry(string symbol, DateTime nowUtc)
    {
        using (_gate.EnterScope())
        {
            _tradesToday++;
            // Adds a zeroed entry for a new symbol and bumps it in place, so the first trade
            // leaves Trades at 1 with its time set.
            ref var counters = ref System.Runtime.InteropServices.CollectionsMarshal.GetValueRefOrAddDefault(_counters, symbol, out _);
            counters.Trades++;
            counters.LastEntryUtc = nowUtc;
        }
    }

    /// <summary>Decides on a proposed entry and, if allowed, how large it may be.</summary>
    public RiskVerdict ApproveEntry(in EntryRequest r)
    {
        // Checked before taking the lock because it reads nothing but the request.
        if (r.Side == Side.None || r.Price <= 0 || r.Equity <= 0 || double.IsNaN(r.Price))
            return RiskVerdict.Reject(RiskReject.InvalidRequest, "price, side or equity is not usable");

        using var _ = _gate.EnterScope();

        if (_halted) return RiskVerdict.Reject(RiskReject.TradingHalted, _haltReason);

        // A sell with something held is an exit and passes here; only a sell from flat counts as a
        // short.
        if (r.Side == Side.Sell && !_limits.AllowShorting && r.ExistingQuantity <= 0)
            return RiskVerdict.Reject(RiskReject.ShortingDisabled, "shorting is disabled");

        // Decided here rather than left to the strategy because sizing never looks at what is already
        // held: left to itself a held name keeps reviewing as a candidate and would be bought again. Adding to a position is a
        // separate, deliberate design, not something to arrive at by accident.
        if (r.ExistingQuantity != 0)
            return RiskVerdict.Reject(RiskReject.AlreadyInPosition, $"already holding {r.ExistingQuantity:0.####}");

        if (r.Price < _limits.MinPrice || r.Price > _limits.MaxPrice)
            return RiskVerdict.Reject(RiskReject.PriceOutOfBand, $"price {r.Price:F2} outside [{_limits.MinPrice:F2}, {_limits.MaxPrice:F2}]");

        if (_limits.MaxRelativeSpread > 0 && r.RelativeSpread > _limits.MaxRelativeSpread)
            return RiskVerdict.Reject(RiskReject.SpreadTooWide, $"spread {r.RelativeSpread:P3} > {_limits.MaxRelativeSpread:P3}");

        if (_limits.MaxOpenPositions > 0 && r.OpenPositions >= _limits.MaxOpenPositions)
            return RiskVerdict.Reject(RiskReject.MaxOpenPositions, $"{r.OpenPositions} positions already open");

        if (_limits.MaxTradesPerDay > 0 && _tradesToday >= _limits.MaxTradesPerDay)
            return RiskVerdict.Reject(RiskReject.MaxDailyTrades, $"{_tradesToday} trades today");

        // A symbol with no counter has never been entered today and passes both the per-symbol cap
        // and the cooldown.
        if (_counters.TryGetValue(r.Symbol, out var c)
            && _limits.MaxTradesPerSymbolPerDay > 0 && c.Trades >= _limits.MaxTradesPerSymbolPerDay)
            return RiskVerdict.Reject(RiskReject.MaxSymbolTrades, $"{c.Trades} trades today on {r.Symbol}");

        if (_counters.TryGetValue(r.Symbol, out var c2) && c2.LastEntryUtc != default)
        {
            var since = (r.NowUtc - c2.LastEntryUtc).TotalSeconds;
            // A clock that runs backwards gives a negative gap and is rejected as a cooldown too.
            if (since < _limits.MinSecondsBetweenEntries)
                return RiskVerdict.Reject(RiskReject.Cooldown, $"{since:F0}s since last entry, need {_limits.MinSecondsBetweenEntries}s");
        }

        // Stop and size.
        var stop = ResolveStop(in r);
        var perShareRisk = Math.Abs(r.Price - stop);
        if (perShareRisk <= 0)
            return RiskVerdict.Reject(RiskReject.InvalidStop, "stop equals entry price");
        // Example: price 50, stop 45 is a 10% distance, allowed under the default 15%.
        if (perShareRisk / r.Price > _limits.MaxStopDistancePct)
            return RiskVerdict.Reject(RiskReject.StopTooWide, $"stop is {perShareRisk / r.Price:P2} away, max {_limits.MaxStopDistancePct:P2}");

        // A strength outside (0, 1], including NaN, counts as full confidence rather than blocking
        // the trade.
        double strength = r.Strength is > 0 and <= 1 ? r.Strength : 1.0;

        double quantity;
        string howSized;
        if (_limits.HasExplicitStake)
        {
            // A stake is the money to put in, so it fixes the NOTIONAL, not the quantity.
            // The stop still bounds the trade, but only as a worst case (`qty * perShareRisk`).
            var stake = _limits.ResolveStake(r.Equity);
            quantity = stake / r.Price;
            howSized = $"stake {stake:F2} ({_limits.DescribeSizing()})";
        }
        else
        {
            // Risk a fixed slice of equity to the stop. The model's own confidence scales the
            // slice down but never up: a 0.2-confidence signal still gets a trade, just a
            // smaller one.
            var riskMoney = r.Equity * _limits.MaxRiskPerTradePct * strength;
            // Example: equity 100,000 at 0.5% risk and full strength is 500; with a 1.00 gap per
            // share that is 500 shares before the caps.
            quantity = riskMoney / perShareRisk;
            howSized = $"risk {riskMoney:F2} @ {perShareRisk:F4}/share";
        }

        // Position cap, then exposure cap, then what the broker will actually take, then
        // the floor below which the order is not worth making or not permitted at all.
        quantity = CapByNotional(quantity, r.Price, r.Equity * _limits.MaxPositionNotionalPct);

        // Example: equity 100,000 at a 1.00 multiple with 80,000 held leaves 20,000 of headroom.
        var exposureHeadroom = r.Equity * _limits.MaxGrossExposurePct - r.GrossExposure;
        if (exposureHeadroom <= 0)
            return RiskVerdict.Reject(RiskReject.ExposureLimit, $"gross exposure {r.GrossExposure:F0} already at the {_limits.MaxGrossExposurePct:P0} cap");
        quantity = CapByNotional(quantity, r.Price, exposureHeadroom);

        if (_limits.MaxOrderNotional > 0)
            quantity = CapByNotional(quantity, r.Price, _limits.MaxOrderNotional);

        // The 2% margin under the reported buying power leaves room for price movement between
        // sizing and fill.
        if (r.BuyingPower > 0)
            quantity = CapByNotional(quantity, r.Price, r.BuyingPower * 0.98);

        // Whole shares unless the caller says this feed allows fractions.
        quantity = r.AllowFractional ? Math.Round(quantity, 6, MidpointRounding.ToZero)
                                      : Math.Floor(quantity);

        if (quantity <= 0)
            return RiskVerdict.Reject(RiskReject.SizeTooSmall, $"computed size rounds to zero ({howSized})");

        var notional = quantity * r.Price;
        // Checked after rounding, because flooring to whole shares can pull a sized order under
        // the minimum.
        if (notional < _limits.MinOrderNotional)
            return RiskVerdict.Reject(RiskReject.BelowMinNotional, $"notional {notional:F2} < minimum {_limits.MinOrderNotional:F2}");

        // Only when buying power is known. A venue with no margin read reports 0 here, and
        // treating an unknown as an empty account would block every entry.
        if (r.BuyingPower > 0 && notional > r.BuyingPower)
            return RiskVerdict.Reject(RiskReject.InsufficientBuyingPower, $"notional {notional:F2} > buying power {r.BuyingPower:F2}");

        return RiskVerdict.Approve(quantity, stop, $"{howSized} -> {quantity:0.######} ({notional:F2} notional)");
    }

    double ResolveStop(in EntryRequest r)
    {
        bool buy = r.Side == Side.Buy;
        // A signal stop is used only when it sits on the losing side of the entry; otherwise the
        // default distance applies.
        if (!double.IsNaN(r.StopPrice) && r.StopPrice > 0
            && (buy ? r.StopPrice < r.Price : r.StopPrice > r.Price))
            return r.StopPrice;
        // Example: a buy at 50 with the default 2% gives a stop at 49.
        return buy ? r.Price * (1 - _limits.DefaultStopPct) : r.Price * (1 + _limits.DefaultStopPct);
    }

    static double CapByNotional(double quantity, double price, double maxNotional)
    {
        // A cap of zero or less sizes the order to nothing, which later rejects it as too small.
        if (maxNotional <= 0) return 0;
        var capped = maxNotional / price;
        return quantity > capped ? capped : quantity;
    }

    struct SymbolCounters
    {
        public int Trades;
        public DateTime LastEntryUtc;
    }
}
