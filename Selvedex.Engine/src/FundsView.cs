/*
 * Carries one engine-built snapshot of account money figures to the API as plain scalars plus one
 * closed-trade stats value. The snapshot is filled with an object initializer and never changed
 * afterward. Every figure that can be unknown defaults to NaN rather than zero, and the flags and
 * counts default to false and zero, so anything the builder leaves unset still reads as not yet
 * known. Known is recomputed on each read from AccountUtc alone, so a builder marks the view as
 * read just by stamping that time. CumulativeCashFlow is the one figure defaulting to zero, so it
 * cannot signal "unknown" by itself, and Known covers that case. Consumers must test figures with
 * double.IsNaN, because NaN compared with == is never equal, even to itself.
 */
using Selvedex.Core.Baskets.History;

namespace Selvedex.Engine;

/// <summary>
/// Read-only snapshot of the account's funds and P&amp;L, served to the API layer (and its clients)
/// without ever crossing the engine's internal types.
///
/// It carries a handful of scalars — no eToro protocol type and no live engine object — so it can
/// cross the API boundary by value. Like every reader in this package it holds no reference into
/// engine internals.
///
/// Every figure is taken from the same broker response the close evaluator and the equity-stop latches
/// already consume — the account equity snapshot fed by <c>getAccountStateInfo</c> (at most one
/// per account per tick) and the close-condition snapshot of the close cycle. No extra request is
/// issued for this view: it must never burn the API rate-limit budget just to be displayed.
///
/// Two figures are genuinely optional rather than merely zero-until-known — the peak equity of the
/// drawdown latch (unseeded until the first fresh snapshot) and the today's-P&amp;L baseline (only as
/// fresh as the last daily-reset seed). Such a figure is surfaced as NaN while it is not computable,
/// and each carries an explicit flag saying so, so a consumer never has to guess whether a zero means
/// "nothing was lost" or "the baseline is not there yet".
/// </summary>
public sealed record FundsView
{
    /// <summary>When the engine last read the account-state figures (<c>DateTime.MinValue</c> while never).</summary>
    public DateTime AccountUtc { get; init; } = DateTime.MinValue;

    /// <summary>Account value, including the result of every open position. NaN when not yet read.</summary>
    public double Equity { get; init; } = double.NaN;

    /// <summary>Balance — the equity net of unrealized P&amp;L. NaN when not yet read.</summary>
    public double Balance { get; init; } = double.NaN;

    /// <summary>Cash available for new allocations. NaN when not yet read.</summary>
    public double Available { get; init; } = double.NaN;

    /// <summary>Invested amount (used margin). NaN when not yet read.</summary>
    public double UsedMargin { get; init; } = double.NaN;

    /// <summary>Floating result of the open positions. NaN when not yet read.</summary>
    public double UnrealizedPnl { get; init; } = double.NaN;

    /// <summary>Result claimed by the presentation layer only — informational, never a decision input. NaN when not yet read.</summary>
    public double OpenPnl { get; init; } = double.NaN;

    /// <summary>Drawdown latch's bench: the highest equity seen since the last reset. NaN until the first seed.</summary>
    public double PeakEquity { get; init; } = double.NaN;

    /// <summary>Same quantity as the drawdown latch reports. NaN while not computable.</summary>
    public double DrawdownPct { get; init; } = double.NaN;

    /// <summary>Money moved in and out of the account since the first seed (not included in the P&amp;L).</summary>
    public double CumulativeCashFlow { get; init; }

    /// <summary>Equity stamped at the daily reset. NaN while the fund has not been seeded today.</summary>
    public double DayStartEquity { get; init; } = double.NaN;

    /// <summary>Today's equity move net of cash flow, freshly recomputed each read. NaN while the baseline is missing.</summary>
    public double TodayPnl { get; init; } = double.NaN;

    /// <summary>True while the value rests on the start-of-day baseline or a fresh pass in which the broker reported no equity.</summary>
    public bool TodayPnlProvisional { get; init; }

    /// <summary>Equity move today net of cash flow — the authoritative rule's value, before the provisional fallback.</summary>
    public double TodayEquityChange { get; init; } = double.NaN;

    /// <summary>The broker's own closed-trade report for the audit day — every position the session closed, dated by the account's own time (e.g. eToro's New York day, not UTC).</summary>
    public TodayClosedStats TodayClosed { get; init; } = TodayClosedStats.Empty;

    /// <summary>Fraction of the daily-loss budget already booked today. NaN while the baseline is missing.</summary>
    public double DailyLossUsedPct { get; init; } = double.NaN;

    /// <summary>True while today's loss has reached or passed the daily-loss circuit-breaker threshold.</summary>
    public bool DailyLossHit { get; init; }

    /// <summary>True once the session-latched breach has fired and the fact is recorded — distinct from <see cref="DailyLossHit"/>, which is a recomputed condition.</summary>
    public bool DailyLossLatched { get; init; }

    /// <summary>Settlement-blackout count from the <c>CapitalRelease</c> provider — never the eligibility count.</summary>
    public int PendingSettlements { get; init; }

    /// <summary>Whether the engine has read the account figures at least once (false until then).</summary>
    public bool Known => AccountUtc != DateTime.MinValue;

    /// <summary>
    /// Shared all-default view. AccountUtc is MinValue, so Known is false; every NaN-defaulted
    /// figure is NaN; CumulativeCashFlow and PendingSettlements are zero; the flags are false; and
    /// TodayClosed is TodayClosedStats.Empty. Every property is init-only, so one instance can be
    /// handed to every caller, and a with expression yields a filled copy while this one stays as
    /// it is. Record equality compares doubles through Equals, under which NaN equals NaN, so NaN
    /// figures alone do not make two views unequal.
    /// </summary>
    public static readonly FundsView Unknown = new();
}
