using Selvedex.Alpaca.Rest;

namespace Selvedex.Alpaca.Internal;

/// <summary>Maps Alpaca's snake_case order statuses onto <see cref="OrderStatus"/>.</summary>
internal static class OrderStatusParser
{
    /// <summary>Case-insensitive; null, empty or an unlisted status gives <see cref="OrderStatus.Unknown"/>.</summary>
    public static OrderStatus Parse(string? status) => status?.Trim().ToLowerInvariant() switch
    {
        "new" => OrderStatus.New,
        "partially_filled" => OrderStatus.PartiallyFilled,
        "filled" => OrderStatus.Filled,
        "done_for_day" => OrderStatus.DoneForDay,
        "canceled" or "cancelled" => OrderStatus.Canceled,
        "expired" => OrderStatus.Expired,
        "replaced" => OrderStatus.Replaced,
        "pending_cancel" => OrderStatus.PendingCancel,
        "pending_replace" => OrderStatus.PendingReplace,
        "accepted" => OrderStatus.Accepted,
        "pending_new" => OrderStatus.PendingNew,
        "accepted_for_bidding" => OrderStatus.AcceptedForBidding,
        "stopped" => OrderStatus.Stopped,
        "rejected" => OrderStatus.Rejected,
        "suspended" => OrderStatus.Suspended,
        "calculated" => OrderStatus.Calculated,
        "held" => OrderStatus.Held,
        _ => OrderStatus.Unknown,
    };

    /// <summary>
    /// True while the order can still fill or is still on its way to the market; filled, done for
    /// the day, canceled, expired, replaced, rejected and unknown orders are not working.
    /// </summary>
    public static bool IsWorking(OrderStatus status) => status is
        OrderStatus.New or OrderStatus.PartiallyFilled or OrderStatus.PendingCancel or
        OrderStatus.PendingReplace or OrderStatus.Accepted or OrderStatus.PendingNew or
        OrderStatus.AcceptedForBidding or OrderStatus.Stopped or OrderStatus.Suspended or
        OrderStatus.Calculated or OrderStatus.Held;
}
