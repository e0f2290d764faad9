using System.Collections.Generic;

namespace Selvedex.Bot.Engine;

/// <summary>Immutable, lock-free dashboard frame. Replaced (never mutated) on every tick.</summary>
public sealed record BotSnapshot
{
    /// <summary>Engine lifecycle state.</summary>
    public required BotState State { get; init; }
    /// <summary>Last fatal error text, or null when healthy.</summary>
    public string? Error { get; init; }
    /// <summary>Engine start time (UTC), or null when never started.</summary>
    public DateTime? StartedAtUtc { get; init; }
    /// <summary>Engine uptime.</summary>
    public TimeSpan Uptime { get; init; }

    /// <summary>"DRY-RUN" (signals only, no orders), "PAPER" or "LIVE".</summary>
    public required string Mode { get; init; }
    /// <summary>
    /// Paper and DryRun are set independently of the Mode text. The record does not derive one from
    /// the other, so the builder must keep them consistent.
    /// </summary>
    public bool Paper { get; init; }
    public bool DryRun { get; init; }

    /// <summary>
    /// The required strings must be set in every object initializer, or the frame does not compile.
    /// That keeps the view from ever seeing null text for them.
    /// </summary>
    public required string AssetClass { get; init; }
    public required string TimeFrame { get; init; }
    public required string Endpoint { get; init; }

    // Account
    public double Equity { get; init; }
    /// <summary>
    /// The account figures default to 0 when not set. A zero here cannot be told apart from a real
    /// zero without checking Account for null.
    /// </summary>
    public double Cash { get; init; }
    public double BuyingPower { get; init; }
    /// <summary>Day P&L: equity minus the previous trading day's equity close (Alpaca's published "today" figure).</summary>
    public double PnlToday { get; init; }
    /// <summary>Day P&L percent vs previous-day close.</summary>
    public double PnlTodayPct { get; init; }
    /// <summary>Session P&L: equity minus session start equity (starts at ~0; grows during the run).</summary>
    public double PnlSession { get; init; }
    /// <summary>Session P&L percent vs session start.</summary>
    public double PnlSessionPct { get; init; }
    /// <summary>All-time P&L: equity minus the account lifetime peak equity (Alpaca portfolio history when available, else persisted peak across restarts).</summary>
    public double PnlAllTime { get; init; }
    /// <summary>All-time P&L percent vs lifetime peak equity (0 when peak is 0/unknown).</summary>
    public double PnlAllTimePct { get; init; }
    /// <summary>True when lifetime peak equity is known (Alpaca all-time history or persisted baseline). False shows "—" instead of a misleading $0.00.</summary>
    public bool HasAllTime { get; init; }
    public double UnrealizedPnl { get; init; }
    public double RealizedToday { get; init; }
    /// <summary>
    /// These are plain doubles with no unit check. ExposurePct is published as given, not computed
    /// from GrossExposure and Equity here.
    /// </summary>
    public double GrossExposure { get; init; }
    public double ExposurePct { get; init; }

    // Session / risk
    public required string SessionStatus { get; init; }
    public bool MarketOpen { get; init; }
    public bool Halted { get; init; }
    /// <summary>
    /// Nullable: null is a valid value even while Halted is true, so the view must handle a halt
    /// without a reason.
    /// </summary>
    public string? HaltReason { get; init; }
    public int TradesToday { get; init; }
    /// <summary>
    /// This is the cap shown beside TradesToday; the record itself does not enforce TradesToday
    /// &lt;= MaxTradesPerDay.
    /// </summary>
    public int MaxTradesPerDay { get; init; }
    public int OpenPositions { get; init; }
    /// <summary>
    /// This is the cap shown beside OpenPositions. Nothing here checks OpenPositions against it.
    /// </summary>
    public int MaxOpenPositions { get; init; }
    public double RiskPerTradePct { get; init; }
    public double MaxDailyLossPct { get; init; }

    // Connectivity
    public required string MarketDataState { get; init; }
    /// <summary>
    /// Required alongside MarketDataState, so each frame reports both links even when one is idle.
    /// </summary>
    public required string TradeStreamState { get; init; }
    /// <summary>Why a stream server last refused us (market data first, then trade updates); null when none.</summary>
    public string? StreamRejection { get; init; }
    /// <summary>
    /// The reconnect count is an int, while the other activity counters are long.
    /// </summary>
    public int Reconnects { get; init; }

    // Counters
    public long Ticks { get; init; }
    /// <summary>
    /// The counters are 64-bit, so a long-running engine at high message rates stays far from
    /// overflow. Record equality compares these values, so any change in them makes a frame unequal
    /// to the previous one.
    /// </summary>
    public long Quotes { get; init; }
    public long Bars { get; init; }
    public long Signals { get; init; }
    public long Orders { get; init; }
    public long Fills { get; init; }
    public long Exits { get; init; }
    public long RiskRejects { get; init; }
    public long Errors { get; init; }

    // Latency (EWMA ms)
    public required string BarToSignal { get; init; }
    /// <summary>
    /// Latency is carried as display text rather than a number, so formatting happens before the
    /// frame is published. It is required like the other strings.
    /// </summary>
    public required string SignalToOrder { get; init; }

    // Collections – replaced wholesale so the View never iterates a mutating list.
    public IReadOnlyList<PositionRow> Positions { get; init; } = [];
    /// <summary>
    /// Defaults to an empty list, so a frame built without rows binds to an empty grid instead of
    /// null. Record equality compares these lists by reference, so two frames with equal contents
    /// but different list instances are not equal.
    /// </summary>
    public IReadOnlyList<SymbolRow> Symbols { get; init; } = [];
    /// <summary>
    /// Same as Positions: a new list per frame. A snapshot holding the same list instance as the
    /// previous frame compares equal on this member.
    /// </summary>
    public IReadOnlyList<EquityPoint> EquityCurve { get; init; } = [];
    public IReadOnlyList<EventRow> Events { get; init; } = [];
    /// <summary>Account block (equity, cash, buying power, pattern-day-trader). Null before the broker account has been fetched.</summary>
    public AccountRow? Account { get; init; }
    /// <summary>Recent account orders (newest first).</summary>
    public IReadOnlyList<OrderRow> OrderHistory { get; init; } = [];
    /// <summary>Per-symbol price series for the charts.</summary>
    public IReadOnlyList<PriceSeriesRow> Prices { get; init; } = [];
}
