using Selvedex.Core.Market;

namespace Selvedex.Alpaca.Rest;

/// <summary>Request body for <c>POST /v2/orders</c>.</summary>
public sealed record NewOrder
{
    /// <summary>Construct with all optional prices unset (<c>NaN</c>).</summary>
    public NewOrder()
    {
        // NaN marks a price as unset, since 0 could be mistaken for a real price; every leg check
        // below tests IsNaN, not zero.
        LimitPrice = double.NaN;
        StopPrice = double.NaN;
        TakeProfitLimitPrice = double.NaN;
        StopLossStopPrice = double.NaN;
        StopLossLimitPrice = double.NaN;
    }

    /// <summary>Symbol to trade (case-sensitive on the Alpaca side, upper-case typical).</summary>
    public required string Symbol { get; init; }

    /// <summary>Buy or sell.</summary>
    public required Side Side { get; init; }

    /// <summary>Order quantity — may be fractional for crypto.</summary>
    public required double Quantity { get; init; }

    /// <summary>Order type. Default: market.</summary>
    public OrderType Type { get; init; } = OrderType.Market;

    /// <summary>Time-in-force. Default: day.</summary>
    public TimeInForce TimeInForce { get; init; } = TimeInForce.Day;

    /// <summary>Limit price — required for limit orders; ignored for market.</summary>
    public double LimitPrice { get; init; }

    /// <summary>Stop price — required for stop orders; ignored for market and limit.</summary>
    public double StopPrice { get; init; }

    /// <summary>Optional client-supplied order id for tracking.</summary>
    public string? ClientOrderId { get; init; }

    /// <summary>
    /// Allow order to fill during pre- / after-market hours. Only valid with
    /// limit orders and TIF=day. Ignored by Alpaca for market orders.
    /// Default <c>false</c>.
    /// </summary>
    public bool ExtendedHours { get; init; }

    /// <summary>
    /// Take-profit child leg limit price. Set together with
    /// <see cref="StopLossStopPrice"/> to submit a bracket order. Default
    /// <c>NaN</c> = no take-profit.
    /// </summary>
    public double TakeProfitLimitPrice { get; init; }

    /// <summary>
    /// Stop-loss child leg stop price. Set together with
    /// <see cref="TakeProfitLimitPrice"/> to submit a bracket order.
    /// Default <c>NaN</c> = no stop-loss.
    /// </summary>
    public double StopLossStopPrice { get; init; }

    /// <summary>
    /// Optional limit price for the stop-loss child leg (stop-limit instead
    /// of stop-market). Default <c>NaN</c> = pure stop.
    /// </summary>
    public double StopLossLimitPrice { get; init; }

    /// <summary>True when at least one of the TP and SL legs is configured.</summary>
    public bool HasBracket =>
        !double.IsNaN(TakeProfitLimitPrice) || !double.IsNaN(StopLossStopPrice);

    /// <summary>
    /// Alpaca order-class wire string derived from the populated optional fields.
    /// </summary>
    public string OrderClass
    {
        get
        {
            // Both legs set gives a bracket; e.g. take-profit 110 and stop 95 around a 100 entry.
            if (!double.IsNaN(TakeProfitLimitPrice) && !double.IsNaN(StopLossStopPrice))
            {
                return "bracket";
            }

            // Exactly one leg set gives a one-triggers-other order, which is why HasBracket is
            // true here even though the class is not "bracket".
            if (!double.IsNaN(TakeProfitLimitPrice) || !double.IsNaN(StopLossStopPrice))
            {
                return "oto";
            }

            // StopLossLimitPrice alone does not change the class; without StopLossStopPrice it has
            // no leg to attach to.
            return "simple";
        }
    }
}
