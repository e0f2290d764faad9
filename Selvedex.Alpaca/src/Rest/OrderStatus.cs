namespace Selvedex.Alpaca.Rest;

/// <summary>An order's lifecycle state, as Alpaca reports it in <c>status</c>.</summary>
public enum OrderStatus
{
    /// <summary>A status this client does not know, or none at all.</summary>
    Unknown,
    New,
    PartiallyFilled,
    Filled,
    DoneForDay,
    Canceled,
    Expired,
    Replaced,
    PendingCancel,
    PendingReplace,
    Accepted,
    PendingNew,
    AcceptedForBidding,
    Stopped,
    Rejected,
    Suspended,
    Calculated,
    Held
}
