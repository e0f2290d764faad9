using Selvedex.Core.Broker;

namespace Selvedex.Core.Baskets;

/// <summary>
/// Outcome of <see cref="BasketContext.TryEnterAsync"/>. When <see cref="Ok"/> is <c>false</c> and
/// <see cref="PendingLeg"/> is not <c>None</c>, nothing was filled: either a leg is a working broker order
/// awaiting fill (<see cref="PendingLeg.Legs"/>: <see cref="PendingEntry"/>) or a leg errored before any position
/// opened (<see cref="PendingLeg.One"/>/<see cref="PendingLeg.Two"/>, NoFill resting, no SLTP). Otherwise, if
/// <see cref="Unwound"/> is <c>true</c>, the second leg failed and a previously filled first leg was flattened
/// via a compensating market close — check <see cref="UnwindClose"/> and <see cref="UnwoundLeg"/> to see which
/// leg was flattened and the fill outcome so the caller can tell a clean unwind from a stuck one. If
/// <see cref="Unwound"/> is <c>false</c> while <c>Ok</c> is <c>false</c>, the failure happened before any
/// position was filled (pricing/deviation rejection or a throw) and nothing was opened.
/// <see cref="SlippagePipsA"/>/<see cref="SlippagePipsB"/> are the per-leg market-fill slippages and
/// <see cref="LatencyMs"/> the total basket place+fill duration (0 for cTrader-native baskets).
/// </summary>
public sealed record EntryOutcome(bool Ok, BasketPosition? Position, bool Unwound, string? Error,
    double SlippagePipsA, double SlippagePipsB, double LatencyMs)
{
    /// <summary>Which leg(s) are resting (entry outside the real-time band) as working broker
    /// orders awaiting fills — neither traded, no position, the band's sole place-then-fill exception.
    /// <see cref="PendingLeg.None"/> for every other outcome (placed, locally paper, or immediate rejection).</summary>
    public PendingLeg PendingLeg { get; init; } = PendingLeg.None;
    /// <summary>When <see cref="PendingLeg"/> is <see cref="PendingLeg.One"/>/<see cref="PendingLeg.Two"/>: only that one
    /// leg rested while the other filled — the optimal proportion when exactly one leg is AT
    /// risk. <c>Null</c> otherwise (nothing rested, or BOTH rested in <see cref="PendingLeg.Legs"/> mode).</summary>
    public PendingEntry? Pending { get; init; }
    /// <summary>When <see cref="PendingLeg"/> is <see cref="PendingLeg.Legs"/>: leg A's own
    /// resting order (its <see cref="TrackedOrder.Units"/> pick-off-risk-weighted proportion of its full size); the real
    /// job counts both <see cref="PendingOrder"/> and <see cref="Pending"/>.</summary>
    public TrackedOrder? PendingOrder { get; init; }
    /// <summary><c>true</c> whenever <see cref="PendingLeg"/> is not <see cref="PendingLeg.None"/>, i.e. at least one
    /// leg is resting as a working broker order awaiting its fill.</summary>
    public bool IsPending => PendingLeg != PendingLeg.None;
    /// <summary>Set when <c>Ok</c> is <c>false</c> because the second leg failed and an already-filled first leg was
    /// closed by a compensating market order; <c>null</c> when the close itself could not be confirmed.</summary>
    public CloseOutcome? UnwindClose { get; init; }
    /// <summary>Which leg was at risk when an unwind happened: the already-filled first leg normally, or — when the
    /// FIRST leg was the failure so the SECOND leg's resting order was cancelled/filled instead — the already-filled
    /// second leg. Meaningful only while <c>Ok</c> is <c>false</c> and <c>Unwound</c> is <c>true</c>.</summary>
    public BasketLeg UnwoundLeg { get; init; }
}
