namespace Selvedex.Core.Baskets;

/// <summary>
/// Outcome of <see cref="BasketContext.ExitAsync"/> or <see cref="BasketContext.FinishExitAsync"/>. Both legs close
/// together; each leg's close is matched/filled and the slippage/P&amp;L derived from the fill price versus the
/// PINNED exit reference <see cref="BasketContext.OpenedExit"/> (the price that drove the exit), not the
/// CAPTURE-TIME quote — see "Exit fill pricing" on those members. <see cref="RealizedPnlUsd"/> is what the exit
/// close credited/debited (the difference of the two pre-/post-exit balance reads). If any close fails while the
/// basket has already flipped to <see cref="BasketStatus.Paused"/>, the basket stays Paused rather than silently
/// Open with no position. <see cref="SlippagePipsA"/>/<see cref="SlippagePipsB"/> are the per-leg close-fill
/// slippages; <see cref="StuckPositionIds"/> lists any leg whose close was NOT confirmed (a stuck position —
/// alert + reconcile); the pair-level Ok survives single-leg failures.
/// </summary>
public sealed record ExitOutcome(bool Ok, double ExitPriceA, double ExitPriceB, double RealizedPnlUsd, double PipsTotal,
    double SlippagePipsA, double SlippagePipsB, string? Error, DateTime ClosedUtc,
    IReadOnlyList<long> StuckPositionIds)
{
    /// <summary>
    /// <c>true</c> when <see cref="RealizedPnlUsd"/> is authoritative: this record is the one that RETIRED the basket
    /// record (every leg's P&amp;L folded in, or every leg already confirmed closed). <c>false</c> when the record is
    /// still in flight somewhere — a pending native close queued by the exit marker (<see cref="BasketContext.FinishExitAsync"/>
    /// folds the P&amp;L only when the queue event confirms the close; until then — delayed event, odd failure — the
    /// leg persists as <see cref="BasketLegState.CloseRequested"/> and reconciliation retires it once the server
    /// confirms), OR the basket is a composite parent whose real P&amp;L sits in the
    /// children: <see cref="BasketContext.ExitAsync"/> cascaded every child's own exit and zeros its aggregate leg
    /// maps. The engine publishes a dedicated basket:closed-PnL on the <c>false</c> paths; <c>true</c> means a
    /// canonical hedged.closed already carries the figure. A <c>true</c> outcome can still be
    /// <see cref="Ok"/>-false through <see cref="StuckPositionIds"/> — an unconfirmed leg is missing from P&amp;L, with a
    /// matching non-Success CloseOutcome in <see cref="Closes"/>.
    /// </summary>
    public bool PnlFinal { get; init; }

    /// <summary>The underlying per-leg broker close outcomes, exposed for logging parity with the
    /// single-pair place path.</summary>
    public IReadOnlyList<Broker.CloseOutcome> Closes { get; init; } = [];
}
