using Selvedex.Alpaca.Rest;
using Selvedex.Core.Market;

namespace Selvedex.Alpaca.Streaming;

/// <summary>One message of the <c>trade_updates</c> stream.</summary>
/// <param name="Event">Alpaca's event name: new, fill, partial_fill, canceled, expired, rejected, …</param>
/// <param name="TimestampUtc">When the event happened (receive time when the message had none).</param>
/// <param name="Symbol">The order's symbol.</param>
/// <param name="Side">The order's side.</param>
/// <param name="Price">Price of this execution (fills only; otherwise the order's average fill price).</param>
/// <param name="Quantity">Quantity of this execution; 0 for non-fill events.</param>
/// <param name="PositionQuantity">Position size after the event, as Alpaca reports it.</param>
/// <param name="Order">The order as it stands after the event.</param>
public sealed record TradeUpdate(
    string Event,
    DateTime TimestampUtc,
    string Symbol,
    Side Side,
    double Price,
    double Quantity,
    double PositionQuantity,
    AlpacaOrder Order)
{
    /// <summary>True for <c>fill</c> and <c>partial_fill</c>: events that change the position.</summary>
    public bool IsExecution => Event is "fill" or "partial_fill";

    /// <summary>True when the order is finished: filled, canceled, expired, rejected or done for the day.</summary>
    public bool IsTerminal => Event is "fill" or "canceled" or "expired" or "rejected" or "done_for_day";
}
