/*
 * Gathers into one immutable record the separate reasons the engine is not opening positions: the
 * two hard brakes, operator pause, the unreconciled state and the per-instrument entry block. The
 * builder fills every field with an object initializer. The strings, the residue list and the
 * blocked-until time are taken as given, and only Halted is computed here, as the OR of the two
 * brake flags. Paused and Unreconciled never feed Halted, so an engine that is only paused or only
 * unreconciled reads as not halted even though entries are stopped. The defaults describe a clear
 * engine: false flags, empty strings, an empty residue array and a null expiry.
 */
namespace Selvedex.Engine;

/// <summary>
/// Read-only snapshot of why the engine is not opening new positions — the one place the
/// independent gates are named together, served to the API layer (and its clients) without ever
/// crossing the engine's internal types.
///
/// It exists because <see cref="RiskManagerView"/> answers "WHICH brake has latched" for the
/// manual-intervention trio (kill-switch / equity-stop / unreconciled-exposure), while
/// <see cref="EntriesBlockedReason"/> / <see cref="EntriesBlockedUntilUtc"/> answer a
/// different question — whether A PARTICULAR INSTRUMENT's own entry is blocked right now — and neither
/// question subsumes the other. Folding a further condition (e.g. a market-closed trading window) into
/// <c>RiskManagerView</c> would falsify the field's name and drag <c>HaltReason</c>'s derivation along
/// with it, so the gates are kept separate and joined only here, at the API's question.
///
/// Every value is a pure in-memory read taken under the same <c>_fundsLock</c> critical section the
/// owned snapshot is captured under (<c>BasketEngine.GetAlarms</c>), so the gates cannot straddle
/// a mid-tick release. No broker call, no guard, no rate-limit exposure — this serves the DASHBOARD
/// surface specifically, which any caller must be able to fire without consuming call budget.
///
/// This type REPORTS, it never releases anything: the only writer of any of the underlying latches is
/// the reconciliation acceptance (storno service), never the API layer and never this value.
/// </summary>
public sealed record AlarmsView
{
    /// <summary>Whether the kill-switch latch is set (a manual halt — a deliberate operating choice).</summary>
    public bool KillSwitched { get; init; }

    /// <summary>Whether the equity-stop latch is set (in memory only, distinct from drawdown).</summary>
    public bool EquityStopped { get; init; }

    /// <summary>
    /// Which of the two hard brakes is CURRENTLY set, and the residue that halts the engine.
    /// Derived, not stored: no shared reason latch is kept. The kill-switch is checked first, so when
    /// both are set the kill-switch is reported — the same priority the management panel shows, so
    /// this API and that panel always answer the same question.
    /// Empty when neither hard brake is on.
    /// </summary>
    public string HaltReason { get; init; } = string.Empty;

    /// <summary>
    /// What a halt leaves open with the broker (kill-switch only), so that what a caller sees on the
    /// broker is explainable. Empty unless the kill-switch is on AND there is something to say — which
    /// today means the broker rejected at least one close.
    /// </summary>
    public IReadOnlyList<PositionInfo> HaltResidue { get; init; } = Array.Empty<PositionInfo>();

    /// <summary>
    /// Why new uses of this named instrument are blocked — the level above operator pause. A SHORT
    /// VOCABULARY THE API PASSES THROUGH, not an enum the API deliberately does not own: the consumer
    /// renders each word with product vocabulary the engine must not carry:
    /// <list type="bullet">
    ///   <item><term>empty</term><description>No block — the default, kept when the model ceded for want of a fact.</description></item>
    ///   <item><term>transient-market-closed</term><description>The instrument's schedule says closed; it reopens inside the window ceiling.</description></item>
    ///   <item><term>indefinite-market-closed</term><description>The instrument is delisted/suspended/permanently past close. No configured bound corresponds to a fact. Latched in place — a tick's re-read never removes it.</description></item>
    ///   <item><term>rejected</term><description>The broker rejected the order for this quote. A per-quote fact, expired at the latch's own ceiling.</description></item>
    /// </list>
    /// </summary>
    public string EntriesBlockedReason { get; init; } = string.Empty;

    /// <summary>
    /// The INTERVAL's expiry, UTC, independent of how often the engine happens to look. NULL is a
    /// meaningful answer ("until the schedule says otherwise") and must reach the client as such —
    /// flattening it to "not blocked" would contradict the live decision path exactly when the gate
    /// is in force for an unbounded spell.
    /// </summary>
    public DateTime? EntriesBlockedUntilUtc { get; init; }

    /// <summary>
    /// Whether new entries have been paused by the OPERATOR (<c>BasketEngine.IsPaused</c>). Deliberately
    /// separate from the hard brakes above: this one is reversible from the management panel alone and
    /// is neither a halt nor any part of one.
    /// </summary>
    /// <remarks>
    /// Covers runtime pause only. The configured <c>Risk.KillSwitch</c> file arms the same brake from the
    /// outside and is not folded in here.
    /// </remarks>
    public bool Paused { get; init; }

    /// <summary>
    /// Whether the engine holds traded money it never opened (<c>BasketEngine.State</c> is
    /// <c>EngineState.Unreconciled</c>). Defaults to false like the rest of this snapshot.
    /// </summary>
    public bool Unreconciled { get; init; }

    /// <summary>
    /// The reason of the standing <c>Unreconciled</c> state — meaningful only when
    /// <see cref="Unreconciled"/> is true; empty otherwise.
    /// </summary>
    public string UnreconciledReason { get; init; } = string.Empty;

    /// <summary>
    /// Whether either hard brake is on. The two are deliberately not one state: the kill-switch is a
    /// manual halt and the equity-stop latch is in memory and clears only on a process restart, so no
    /// shared flag is kept for them (see <c>BasketEngine.IsHalted</c>).
    /// This is the one place the two are joined, and only to ask the single unified question.
    /// </summary>
    public bool Halted => KillSwitched || EquityStopped;

    /// <summary>
    /// All-default view meaning nothing is blocking entries: Halted is false, both reasons are
    /// empty, and the residue is the cached Array.Empty instance. A null EntriesBlockedUntilUtc
    /// means "unbounded" only when EntriesBlockedReason is non-empty. With
    /// "indefinite-market-closed" and null, the instrument stays blocked with no expiry. With an
    /// empty reason there is no block whatever the time holds, so always read the reason first.
    /// Record equality compares HaltResidue by reference, so two views holding equal positions in
    /// different list instances are not equal.
    /// </summary>
    public static readonly AlarmsView None = new();
}
