using Selvedex.Core.Market;

namespace Selvedex.Core.Risk;

/// <summary>An entry the strategy wants to make, described without naming a market.</summary>
/// <remarks>
/// A risk decision has to be testable without a live session. The fields here are the
/// minimum the limits need and no more — symbol, side and size to count and cap, the two
/// prices to measure the stop, the account figures to measure exposure.
///
/// Carried rather than queried because the check is run under the keeper's lock. A check
/// that calls back out to the broker or the venue from inside that lock is a deadlock
/// waiting for its moment.
/// </remarks>
public readonly record struct EntryRequest(
    string Symbol,
    Side Side,
    double Price,
    double StopPrice,
    double Strength,
    double Equity,
    double BuyingPower,
    double GrossExposure,
    int OpenPositions,
    double ExistingQuantity,
    double RelativeSpread,
    bool AllowFractional,
    DateTime NowUtc);

/// <summary>The keeper's ruling on a proposed entry.</summary>
/// <remarks>
/// Carries the size it would allow rather than only yea or nay, because for a sizing
/// rule that is the whole answer — "approved, but smaller" is the common case, and a
/// boolean forces the caller to recompute the number or leave the constraint out of the
/// order. The reason is here too so the strategy's rejection log and the engine's say
/// the same thing instead of each re-deriving it.
/// </remarks>
public readonly record struct RiskVerdict(
    bool Approved,
    double Quantity,
    double StopPrice,
    RiskReject Reason,
    string Detail)
{
    /// <summary>
    /// A rejection carries no size and a NaN stop, so a caller that reads Quantity without checking
    /// Approved sends nothing rather than a stale number.
    /// </summary>
    public static RiskVerdict Reject(RiskReject reason, string detail) => new(false, 0, double.NaN, reason, detail);

    /// <summary>
    /// The quantity and stop are passed through as the engine computed them; the reason is always
    /// None for an approval.
    /// </summary>
    public static RiskVerdict Approve(double quantity, double stopPrice, string detail) => new(true, quantity, stopPrice, RiskReject.None, detail);
}
