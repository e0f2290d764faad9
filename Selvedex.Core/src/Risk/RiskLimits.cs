namespace Selvedex.Core.Risk;

/// <summary>
/// The limits the keeper enforces. Every number is in the same units it describes, and
/// every one of them is range-checked, because an out-of-range limit does not fail
/// safe — a negative cap passes every test below it and a missing one never fires at all.
/// </summary>
public sealed class RiskLimits
{
    // ------------------------------------------------------------------ position sizing

    /// <summary>Fraction of equity risked on one trade, as the gap to the stop.</summary>
    public double MaxRiskPerTradePct { get; set; } = 0.005;

    /// <summary>
    /// Largest fraction of equity that <b>the bot may put</b> into a single trade — a ceiling,
    /// never the trade itself. The money that actually goes in is decided by the sizing
    /// that comes before it, and this cap can only reduce it. Together they bound how much
    /// of the desk's capital one signal can commit.
    /// </summary>
    public double MaxPositionNotionalPct { get; set; } = 0.10;

    // ------------------------------------------------- stake: what the user fixes

    /// <summary>
    /// <b>Money the user puts in</b> on one operation, as a fraction of equity — the one
    /// sizing control that describes "this trade is for 20% of my money" rather than a
    /// derived risk budget.
    ///
    /// The bot's default sizing is "risking <c>maxRiskPerTradePct</c> of equity to the stop",
    /// which ties the position size to the stop distance; a stake fixes the money instead.
    ///
    /// Capped by <c>maxPositionNotionalPct</c> as well, which can never increase a
    /// trade's size — only reduce it.
    ///
    /// Zero leaves sizing to the bot.
    /// </summary>
    public double StakePct { get; set; } = 0;

    /// <summary>
    /// Money put into one operation, as a fixed amount, for a desk that thinks in cash
    /// rather than in a fraction of equity.
    ///
    /// Kept separate from <c>minOrderNotional</c> and <c>maxOrderNotional</c> on purpose:
    /// those are rules of the venue and of prudence. Left at zero the money is the bot's to decide.
    /// </summary>
    public double StakeAmount { get; set; }

    /// <summary><c>true</c> when the user has fixed what goes into an operation.</summary>
    /// <remarks>
    /// Kept separate from <see cref="ResolveStake"/> on purpose: this is how the engine
    /// decides which kind of sizing to run.
    /// </remarks>
    public bool HasExplicitStake => StakePct > 0 || StakeAmount > 0;

    /// <summary>
    /// The money an operation is put into.
    /// </summary>
    /// <remarks>
    /// The percentage is taken from <paramref name="equity"/>. Where both a percentage and
    /// a fixed amount are set, the lower wins.
    /// </remarks>
    public double ResolveStake(double equity)
    {
        // With no percentage the fixed amount is the stake as it stands, including zero when
        // neither is set.
        if (StakePct <= 0) return StakeAmount;
        var fromPercentage = equity * StakePct;
        // Example: equity 50,000 at 20% gives 10,000; with a fixed 8,000 the stake is 8,000.
        return StakeAmount > 0 ? Math.Min(fromPercentage, StakeAmount) : fromPercentage;
    }

    /// <summary>How sizing was decided, for a sentence that the rejection log and the decisions file can print as-is.</summary>
    public string DescribeSizing()
    {
        // Mirrors HasExplicitStake, so the description always matches the sizing branch the engine
        // ran.
        if (StakePct <= 0 && StakeAmount <= 0)
            return $"deciso dal bot: {MaxRiskPerTradePct:P2} di equity a rischio fino allo stop";
        if (StakePct <= 0)
            return $"importo fisso di {StakeAmount:N0} per operazione";
        return StakeAmount > 0
            ? $"{StakePct:P2} dell'equity per operazione, mai oltre {StakeAmount:N0}"
            : $"{StakePct:P2} dell'equity per operazione";
    }

    /// <summary>Largest gross exposure across all symbols, as a multiple of equity (1.00 = 100%).</summary>
    public double MaxGrossExposurePct { get; set; } = 1.00;

    /// <summary>Maximum concurrent open positions. Zero means no limit.</summary>
    public int MaxOpenPositions { get; set; } = 5;

    // --------------------------------------------------------- loss and fatigue caps

    /// <summary>Trades per session across all symbols. Zero means no limit.</summary>
    public int MaxTradesPerDay { get; set; } = 40;

    /// <summary>Trades per session on one symbol — the cap that stops re-buying a recent stop.</summary>
    public int MaxTradesPerSymbolPerDay { get; set; } = 6;

    /// <summary>
    /// Daily loss limit as a fraction of the <i>session-start</i> equity. Breaching it
    /// halts all trading for the rest of the session.
    /// </summary>
    public double MaxDailyLossPct { get; set; } = 0.03;

    /// <summary>
    /// Daily profit target as a fraction of the session-start equity.
    ///
    /// <b>Zero — the default — never halts a session for making money.</b> A full session
    /// halt stops trading on <i>every</i> symbol, so one name's outcome would silence the desk.
    /// </summary>
    public double MaxDailyProfitPct { get; set; } = 0;

    /// <summary>Largest notional for a single order. Zero means no limit.</summary>
    public double MaxOrderNotional { get; set; }

    /// <summary>Minimum gap between two entries on the <i>same</i> symbol.</summary>
    public int MinSecondsBetweenEntries { get; set; } = 60;

    /// <summary>Largest bid/ask spread, as a fraction of price, at which an entry is allowed.</summary>
    public double MaxRelativeSpread { get; set; } = 0.004;

    /// <summary>
    /// Lowest price <i>permitted</i> to trade — beneath this, <b>a symbol is not traded at
    /// all</b>, rather than traded with a smaller order.
    ///
    /// A symbol held live below this floor is still managed for the exit, since all of this
    /// sits on the <i>entry</i> side.
    /// </summary>
    public double MinPrice { get; set; } = 1.0;
    /// <summary>
    /// Upper price bound; Validate requires it to be above MinPrice.
    /// </summary>
    public double MaxPrice { get; set; } = 100_000;

    /// <summary>Smallest order worth placing. Below this the fee dominates the expected edge.</summary>
    public double MinOrderNotional { get; set; } = 25;

    /// <summary>Default stop distance used when the signal does not carry one.</summary>
    public double DefaultStopPct { get; set; } = 0.02;

    /// <summary>
    /// Widest stop the keeper will accept at all. A stop further away than this is refused
    /// outright rather than silently risking more: the trade is either within the stop
    /// budget or it is not taken.
    /// </summary>
    public double MaxStopDistancePct { get; set; } = 0.15;

    /// <summary>Whether the engine may take short entries in the first place.</summary>
    /// <remarks>
    /// Read by <see cref="RiskEngine.ApproveEntry"/> for a sell with nothing held.
    /// </remarks>
    public bool AllowShorting { get; set; }

    /// <summary>
    /// Throws on any limit that would silently neutralise a control rather than tighten it.
    /// Run once at startup, before the engine is constructed.
    /// </summary>
    public RiskLimits Validate()
    {
        // The upper bound stops a mistyped whole percentage, such as 5 for 5%, from risking many
        // times equity per trade.
        Require(MaxRiskPerTradePct > 0 && MaxRiskPerTradePct <= 0.25,   nameof(MaxRiskPerTradePct),  "must be in (0, 0.25]");
        Require(MaxPositionNotionalPct > 0 && MaxPositionNotionalPct <= 1.0, nameof(MaxPositionNotionalPct), "must be in (0, 1]");
        Require(StakePct >= 0 && StakePct <= 1, nameof(StakePct), "must be in [0, 1] — it is a fraction of equity, so 0.2 means 20%");
        Require(StakeAmount >= 0, nameof(StakeAmount), "must be >= 0");
        // A stake above the position cap could never be filled at its stated size, so the mismatch
        // is refused at startup rather than silently trimmed on every trade.
        Require(StakePct <= MaxPositionNotionalPct, nameof(StakePct),
            $"is {StakePct:P0} but maxPositionNotionalPct caps a position at {MaxPositionNotionalPct:P0}; "
            + "raise the cap or lower the stake");
        // Gross exposure is a multiple of equity, so values above 1 allow leverage up to four
        // times.
        Require(MaxGrossExposurePct > 0 && MaxGrossExposurePct <= 4.0,  nameof(MaxGrossExposurePct), "must be in (0, 4]");
        Require(MaxOpenPositions >= 0,                                nameof(MaxOpenPositions),      "must be >= 0 (0 = no limit)");
        Require(MaxTradesPerDay >= 0,                                 nameof(MaxTradesPerDay),       "must be >= 0 (0 = no limit)");
        Require(MaxTradesPerSymbolPerDay >= 0,                        nameof(MaxTradesPerSymbolPerDay), "must be >= 0 (0 = no limit)");
        // Zero is refused because a zero loss limit would halt the session on the first equity
        // reading at or below the start.
        Require(MaxDailyLossPct > 0 && MaxDailyLossPct <= 1.0,         nameof(MaxDailyLossPct),       "must be in (0, 1]");
        Require(MaxDailyProfitPct >= 0,                                  nameof(MaxDailyProfitPct),        "must be >= 0");
        Require(MinSecondsBetweenEntries >= 0,                        nameof(MinSecondsBetweenEntries),"must be >= 0");
        // Only MinPrice is named in the message, but the rule covers both bounds of the price
        // range.
        Require(MinPrice > 0 && MaxPrice > MinPrice,                   nameof(MinPrice),              "must satisfy 0 < MinPrice < MaxPrice");
        // Must be positive so the minimum-notional rejection always sits above a zero-size order.
        Require(MinOrderNotional > 0,                                 nameof(MinOrderNotional),      "must be > 0");
        Require(MaxOrderNotional == 0 || MaxOrderNotional >= MinOrderNotional, nameof(MaxOrderNotional), "must be 0 (no limit) or >= MinOrderNotional");
        Require(MaxRelativeSpread >= 0 && MaxRelativeSpread < 1,      nameof(MaxRelativeSpread),     "must be in [0, 1) (0 = no limit) — it is a fraction of price");
        // A stop distance of 100% or more would put a buy's default stop at or below zero.
        Require(DefaultStopPct > 0 && DefaultStopPct < 1,             nameof(DefaultStopPct),        "must be in (0, 1)");
        Require(MaxStopDistancePct > 0 && MaxStopDistancePct < 1,     nameof(MaxStopDistancePct),    "must be in (0, 1)");
        return this;
    }

    static void Require(bool condition, string field, string requirement)
    {
        // Thrown as InvalidOperationException with the field prefixed by "risk.", so the message
        // points at the setting to change.
        if (!condition)
            throw new InvalidOperationException($"risk.{field} {requirement}.");
    }
}
