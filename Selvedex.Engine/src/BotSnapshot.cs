/*
 * Carries one immutable picture of the bot's status, identity, API health, account figures,
 * today's results, risk latches, book counts, display currency, events, baskets, quotes and
 * context from the engine to whatever draws it. Every value is an init-only property, so a
 * snapshot can only be changed by building a new one, for example with a `with` expression.
 * `State` and `Mode` are `required`, so any object initializer that leaves them out fails to
 * compile. Unset fields fall back to their defaults: NaN for figures that are not yet known, empty
 * lists and strings, or null where no default is given. Two computed properties are derived from
 * stored values on every read, so they cannot disagree with the flags they come from.
 */
using Selvedex.Core.Baskets;
using Selvedex.Core.Baskets.History;

namespace Selvedex.Engine;

/// <summary>
/// Atomic, read-only picture of the bot for rendering. Immutable, <em>render-ready</em> and
/// image-independent: it is assembled once in <see cref="BotInstance.Snapshot"/> under the lock,
/// and the console present loop only <em>reads</em> it — it makes no network/disk call of its own
/// while drawing. Because it carries only strings, numbers and small records (no broker responses,
/// no secrets), it lets the same loop drive either the full-screen or the plain console.
/// </summary>
public sealed record BotSnapshot
{
    /// <summary>
    /// Required, so a snapshot cannot be built without stating the bot's state.
    /// </summary>
    public required BotState State { get; init; }
    /// <summary>
    /// No default is given, so this is null unless the builder sets it, and a renderer must test
    /// for null rather than for an empty string.
    /// </summary>
    public string Error { get; init; }
    /// <summary>
    /// Null until a start time is supplied, which a renderer can use to tell "never started" apart
    /// from a real time.
    /// </summary>
    public DateTime? StartedAtUtc { get; init; }
    /// <summary>
    /// Defaults to `TimeSpan.Zero` and is stored as given rather than computed from `StartedAtUtc`,
    /// so the two are only consistent if the builder makes them so.
    /// </summary>
    public TimeSpan Uptime { get; init; }

    // --- identity ---
    public required string Mode { get; init; }
    /// <summary>
    /// Defaults to "demo", like `Account`, but the two are set separately and may differ when the
    /// active credentials have been switched away from the launch-time kind.
    /// </summary>
    public string EnvironmentKind { get; init; } = "demo";
    /// <summary>The accounting value of the currently active credentials ("demo"/"real"), honoured
    /// by every trading loop via IBrokerSession.ActiveValue. The header shows THIS — not the
    /// launch-time settings.json fallback — so the complementary-test switch is visible at a glance.</summary>
    public string Account { get; init; } = "demo";

    // --- control ---
    public bool Paused { get; init; }

    /// <summary>Where the broker secrets stand, for the top bar ("empty"/"locked"/"loaded").</summary>
    public string SecretsState { get; init; } = "empty";
    /// <summary><c>true</c> when a secrets file exists but is locked (no password yet). Derived from
    /// <see cref="SecretsState"/> (not a second flag), so a locked file is unambiguously distinct from
    /// "not configured" — keyed there the WebUI shows the unlock wall; when empty it shows the
    /// credentials form. No secret value is ever included.</summary>
    public bool SecretsLocked => SecretsState == "locked";

    /// <summary>
    /// Defaults to false, so a snapshot that never sets it asks for no confirmation.
    /// </summary>
    public bool LiveNeedsConfirmation { get; init; }

    /// <summary>BOT_*-prefixed variables present in the process environment but ignored by the bot
    /// (prefix removed; values are never included). Surfaced in the Set-up view so an operator who
    /// configures via BOT_DEMO_* / BOT_KEYCODE fails legibly instead of silently running unconfigured.
    /// Names only, never values.</summary>
    public IReadOnlyList<string> IgnoredEnv { get; init; } = [];
    /// <summary>
    /// These identity strings default to "" rather than null, so the display can print them without
    /// a null check.
    /// </summary>
    public string ExecutionMode { get; init; } = "";
    public string Endpoint { get; init; } = "";
    /// <summary>
    /// Defaults to an em dash, so an unset preset still shows a visible placeholder instead of a
    /// blank cell.
    /// </summary>
    public string Preset { get; init; } = "—";
    public string StrategyVersion { get; init; } = "";

    // --- api ---
    /// <summary>Broker API health. Owned by the App read-model refresher; the engine never
    /// classifies on its own. Defaults to <c>"fermo"</c> so a snapshot built straight from the
    /// engine (e.g. <c>HealthTests</c>) reads degraded until the App projection overrides it.
    /// Omitting it would default to the empty string, which the web client reads as "ok" — a
    /// false green during a refresh gap.</summary>
    public string ApiState { get; init; } = "fermo";
    /// <summary>
    /// NaN means no latency has been measured, which keeps it distinct from a real 0 ms. Every
    /// comparison with NaN is false, so callers must use `double.IsNaN` before testing thresholds.
    /// </summary>
    public double ApiLatencyMs { get; init; } = double.NaN;
    /// <summary>
    /// Defaults to 0, so an unset skew reads the same as a measured skew of zero seconds.
    /// </summary>
    public double ClockSkewSeconds { get; init; }

    // --- equity ---
    /// <summary>Account equity — always USD.</summary>
    public double Equity { get; init; }

    /// <summary>Live broker cash balance (USD). Corrected WITHOUT a poll by a certified debit/credit
    /// on the transaction stream, or seeded once from <see cref="Equity"/> when no baseline exists.
    /// Model runs carry it forward. Distinct from equity (cash + floating PnL).</summary>
    public double Balance { get; init; }

    /// <summary>Free margin the broker reports. Diagnostic only — never a limit or denominator.</summary>
    public double AvailableBalance { get; init; }

    /// <summary>Equity high-water mark, observational only.</summary>
    public double PeakEquity { get; init; }

    /// <summary>(Peak - equity) / peak, percent. 0 when at a new high or before any reconcile.</summary>
    public double DrawdownPct { get; init; }

    /// <summary>Configured equity stop, percent — mirrored from <see cref="RiskLimits"/> so the
    /// Drawdown and Daily-loss-budget cards can render their limit/used/bar from the sealed
    /// snapshot alone, without a second lock-taking settings read of an immutable boot value.</summary>
    public double EquityStopPct { get; init; }

    /// <summary>Configured daily loss budget, percent of day-start equity — mirrored likewise.</summary>
    public double DailyLossPct { get; init; }

    // --- today ---
    /// <summary>Today's PnL in USD (settled + open), or NaN before day-start equity is known
    /// (cold boot past midnight until the first reconcile).</summary>
    public double TodayPnl { get; init; } = double.NaN;

    /// <summary>Today's PnL as a percentage of day-start equity. NaN when day-start equity is unknown —
    /// computer code: derive-on-read must never launder the unknown sentinels into a real 0.0.</summary>
    public double TodayPnlPct { get; init; } = double.NaN;

    /// <summary><c>true</c> when today's PnL is PROVISIONAL — an entry-equity derivation with no
    /// settlement yet (no trade executed THIS session). Today's settlement baseline is anchored only
    /// at ≥NY-open equity, and every broker transaction read is server-clamped to ≥NY-open, so
    /// overnight profit from carried-over positions is NOT visible from settlements; the only anchor
    /// then available is the entry equity (reset on every restart, a deliberate fresh baseline) —
    /// which OVERSTATES the day on a carried-open morning (v51 field evidence). A settled days-stream
    /// delta retires the flag even when that settlement predates a later restart (its cause matches
    /// day-start equity alone), so a pre-NY close does not leave today provisional all day. Row-visible: the PnL card
    /// labels the value as estimated so, exactly like the unknown -/- it replaces.</summary>
    public bool TodayPnlProvisional { get; init; }

    /// <summary>Raw equity minus day-start equity, USD (unclamped).</summary>
    public double TodayEquityChange { get; init; } = double.NaN;

    /// <summary>Day-start equity anchor for today's PnL.</summary>
    public double DayStartEquity { get; init; } = double.NaN;

    /// <summary>The single closed-trades-today roll-up hanging off the day's settlement stream
    /// (count, wins/losses/flat, gross PnL) — <see cref="TodayClosedStats.Empty"/> when nothing has
    /// closed today. Pre-computed here so the Today card never re-reads ConversionHistory.</summary>
    public TodayClosedStats TodayClosed { get; init; } = TodayClosedStats.Empty;

    /// <summary>Share of the daily loss budget consumed (clamped ≥ 0); NaN when unmeasurable.
    /// NaN means have no fresh measurement, not "disabled".</summary>
    public double DailyLossUsedPct { get; init; } = double.NaN;

    /// <summary><c>true</c> when the configured share (daily loss %) is strictly exceeded.</summary>
    public bool DailyLossHit { get; init; }

    /// <summary>Session-wide latch: once the daily-loss limit has been breached this session it
    /// stays latched (entries blocked) until restart. Mirrors <see cref="EquityStopped"/>/<see cref="KillSwitched"/>.</summary>
    public bool DailyLossLatched { get; init; }

    /// <summary>Settled days whose close is not yet withdrawn from baselines.PendingSettlementUsd (or
    /// whose certainty is still pending). Drives the phase-2 resync banner; flips back to 0 once the
    /// resync's certain re-derivation catches up to the raw equity again.</summary>
    public int PendingSettlements { get; init; }

    // --- book ---
    public double OpenPnl { get; init; }

    /// <summary>
    /// Unlike `TodayPnlPct`, this defaults to 0 rather than NaN, so an unset value renders as flat
    /// instead of unknown.
    /// </summary>
    public double OpenPnlPct { get; init; }

    /// <summary>
    /// These counts all default to 0. Nothing in the record ties `OpenBaskets` to `MaxBaskets`, so
    /// a display of "3 / 5" is only as consistent as the values the builder supplies.
    /// </summary>
    public int OpenBaskets { get; init; }
    public int MaxBaskets { get; init; }
    public int PendingBaskets { get; init; }
    public int PendingOrders { get; init; }
    public int OrphanLegs { get; init; }
    /// <summary>Open/pending legs the broker holds under this account that Selvedex does NOT adopt —
    /// manually opened, from another bot, or inherited from an older cohort. Counted on EVERY scan
    /// (the journal reconcile runs regardless of <see cref="Unreconciled"/>), scoped to this account
    /// with the app's own deal-reference predicate (<see cref="IBracketOrders.IsOurDealReference"/>),
    /// and read even in demo where the seed reconciliation is skipped. Informational, never trading.</summary>
    public int ForeignPositions { get; init; }

    /// <summary>The whole account's floating PnL, USD — summed raw from the live snapshot
    /// (<see cref="PositionInfo.PnlUsd"/>, no conversion). The floating half of the Balance/Equity
    /// split: settled cash plus this ≈ equity.</summary>
    public double AccountOpenPnl { get; init; }

    /// <summary>
    /// Defaults to 0 and is stored exactly as given; no unit is fixed here.
    /// </summary>
    public double UsedMargin { get; init; }

    /// <summary>Cumulative non-trade cash delta since Reset PnL, USD — the exactly-money side of the
    /// cash/trade classification. Informational; the sealedClassification.verified decision rests on
    /// a CASH flow vs a TRADE flow, not on this aggregate's sign or magnitude.</summary>
    public double CumulativeCashFlow { get; init; }

    /// <summary>
    /// When `Unreconciled` is true, `UnreconciledReason` carries the text. It defaults to "" rather
    /// than null, unlike `HaltReason`, so the two reasons need different emptiness checks.
    /// </summary>
    public bool Unreconciled { get; init; }
    public string UnreconciledReason { get; init; } = "";
    public bool Halted { get; init; }
    /// <summary>
    /// No default is given, so this is null unless the builder supplies a reason.
    /// </summary>
    public string HaltReason { get; init; }

    /// <summary>Exposure the bot could not confirm closed at halt; rendered loud and restored.</summary>
    public IReadOnlyList<PositionInfo> HaltResidue { get; init; } = [];
    /// <summary>
    /// Computed on every read rather than stored. It is true only when the bot is halted and at
    /// least one residue position remains: halted with an empty list gives false, and residue
    /// without `Halted` also gives false.
    /// </summary>
    public bool HaltedWithResidue => Halted && HaltResidue.Count > 0;
    /// <summary>
    /// Both flags default to false and are set separately from `DailyLossLatched`. A view that
    /// wants to know whether any latch is active must check all three, or read
    /// `EntriesBlockedReason`.
    /// </summary>
    public bool EquityStopped { get; init; }
    public bool KillSwitched { get; init; }

    /// <summary>The single explainability line naming every reason entries are blocked right now,
    /// joined by " · " — or <c>null</c> when nothing blocks. Built under the engine lock alongside
    /// each flag read (Selvedex.Engine.BotInstance.Snapshot), so the App's Decisions panel can drill
    /// down from the Entry-safety badge to a plain-English explanation without re-deriving the
    /// rule from raw flags or taking the lock a second time.</summary>
    public string EntriesBlockedReason { get; init; }

    /// <summary>Analytical count histogram over think/decision + TradeOutcome events for the
    /// currently active RunId, computed in the same lock window from the history ring (a
    /// projection of observability history, not a second publish path — the ring stays the
    /// events' only publish destination). Empty only when the snapshot shell itself is empty;
    /// normally carries at least <c>open.fired</c>. Informational only — never a threshold or
    /// trading input.</summary>
    public string Counters { get; init; } = "";
    /// <summary>
    /// Defaults to "", so an unset notifier status renders as blank rather than null.
    /// </summary>
    public string NotifierStatus { get; init; } = "";

    // --- display currency ---
    /// <summary>Active display currency (ISO 4217) — the Settings view's single source of truth
    /// for what equity is rendered in. Monitoring only, default USD.</summary>
    public string DisplayCurrency { get; init; } = "USD";

    /// <summary>Builds exactly like <see cref="Events"/>/<see cref="Baskets"/>/<see cref="Quotes"/>:
    /// snapshotted UNDER the engine lock in <see cref="BotInstance.Snapshot"/> (currency copied out
    /// of <see cref="BotSettings"/> there) and assembled, currency-free, in
    /// <c>BotSnapshotBuilder.Build</c> — the web client never reads the engine's settings object in a
    /// render path. USD-only accounts get this unchanged from day one, not just post-flip.</summary>
    public IReadOnlyList<FxRate> FxRates { get; init; } = [];

    // --- events & contexts ---
    /// <summary>Event strip — real signal/trade records from the engine. Newest first, filled under
    /// the engine lock alongside <see cref="Counters"/>.</summary>
    public IReadOnlyList<EventRow> Events { get; init; } = [];

    /// <summary>
    /// Lists default to empty collections, so renderers can loop over them without a null check.
    /// Record equality compares these list references, not their contents, so two snapshots with
    /// equal but separately built lists are unequal.
    /// </summary>
    public IReadOnlyList<BasketRow> Baskets { get; init; } = [];
    public IReadOnlyList<QuoteRow> Quotes { get; init; } = [];
    /// <summary>
    /// No default is given, so this is null unless the builder sets a context row.
    /// </summary>
    public ContextRow Context { get; init; }
}
