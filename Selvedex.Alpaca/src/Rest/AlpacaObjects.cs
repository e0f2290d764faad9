/*
 * Turns JSON elements from Alpaca REST responses into immutable records for orders, the market
 * clock and assets. Each record's static FromJson reads named properties through JsonRead helpers
 * and passes them to the positional constructor. Orders parse their nested legs by calling
 * FromJson recursively. The derived IsWorking and IsActive flags are computed from stored fields
 * on each read.
 */
using System.Text.Json;
using Selvedex.Alpaca.Internal;
using Selvedex.Core.Market;

namespace Selvedex.Alpaca.Rest;

public sealed record AlpacaOrder(
    string Id,
    string ClientOrderId,
    string Symbol,
    Side Side,
    string Type,
    string OrderClass,
    OrderStatus Status,
    double Quantity,
    double FilledQuantity,
    double FilledAveragePrice,
    double LimitPrice,
    double StopPrice,
    DateTime SubmittedAtUtc,
    DateTime? FilledAtUtc,
    IReadOnlyList<AlpacaOrder> Legs)
{
    /// <summary>
    /// A shared empty array used as Legs when the JSON has no non-empty legs array, so orders
    /// without legs allocate nothing.
    /// </summary>
    private static readonly AlpacaOrder[] NoLegs = [];

    public static AlpacaOrder FromJson(JsonElement e)
    {
        var legs = NoLegs;
        // Legs are read only when the property exists and is a JSON array; a missing, null or
        // non-array value, or an empty array, leaves NoLegs.
        if (e.TryGetProperty("legs", out var lg) && lg.ValueKind == JsonValueKind.Array)
        {
            var count = lg.GetArrayLength();
            if (count > 0)
            {
                // The array is sized from the JSON length and filled in document order, with each
                // leg parsed by this same method, so legs of legs are handled too.
                legs = new AlpacaOrder[count];
                var i = 0;
                foreach (var leg in lg.EnumerateArray())
                {
                    legs[i++] = FromJson(leg);
                }
            }
        }

        // Only "sell", in any casing, gives Sell; any other value, including none, falls back to
        // Buy.
        var side = string.Equals(JsonRead.StringOrNull(e, "side"), "sell", StringComparison.OrdinalIgnoreCase)
            ? Side.Sell
            : Side.Buy;

        return new AlpacaOrder(
            Id: JsonRead.StringOrEmpty(e, "id"),
            ClientOrderId: JsonRead.StringOrEmpty(e, "client_order_id"),
            Symbol: JsonRead.StringOrEmpty(e, "symbol"),
            Side: side,
            Type: JsonRead.StringOrEmpty(e, "type"),
            OrderClass: JsonRead.StringOrEmpty(e, "order_class"),
            Status: OrderStatusParser.Parse(JsonRead.StringOrNull(e, "status")),
            Quantity: JsonRead.Double(e, "qty"),
            FilledQuantity: JsonRead.Double(e, "filled_qty"),
            FilledAveragePrice: JsonRead.Double(e, "filled_avg_price"),
            LimitPrice: JsonRead.Double(e, "limit_price", double.NaN),
            StopPrice: JsonRead.Double(e, "stop_price", double.NaN),
            SubmittedAtUtc: JsonRead.Timestamp(e, "submitted_at"),
            FilledAtUtc: JsonRead.TimestampOrNull(e, "filled_at"),
            Legs: legs);
    }

    /// <summary>
    /// Recomputed from Status on each access, so it always matches the stored status.
    /// </summary>
    public bool IsWorking => OrderStatusParser.IsWorking(Status);
}

public sealed record AlpacaClock(
    DateTime TimestampUtc,
    bool IsOpen,
    DateTime NextOpenUtc,
    DateTime NextCloseUtc)
{
    public static AlpacaClock FromJson(JsonElement e) => new(
        TimestampUtc: JsonRead.Timestamp(e, "timestamp"),
        IsOpen: JsonRead.Bool(e, "is_open"),
        NextOpenUtc: JsonRead.Timestamp(e, "next_open"),
        NextCloseUtc: JsonRead.Timestamp(e, "next_close"));
}

public sealed record AlpacaAsset(
    string Symbol,
    string Name,
    string Exchange,
    string Class,
    string Status,
    bool Tradable,
    bool Marginable,
    bool Shortable,
    bool EasyToBorrow,
    bool Fractionable,
    double MinOrderSize,
    double MinTradeIncrement,
    double PriceIncrement)
{
    public static AlpacaAsset FromJson(JsonElement e) => new(
        Symbol: JsonRead.StringOrEmpty(e, "symbol"),
        Name: JsonRead.StringOrEmpty(e, "name"),
        Exchange: JsonRead.StringOrEmpty(e, "exchange"),
        Class: JsonRead.StringOrEmpty(e, "class"),
        Status: JsonRead.StringOrEmpty(e, "status"),
        Tradable: JsonRead.Bool(e, "tradable"),
        Marginable: JsonRead.Bool(e, "marginable"),
        Shortable: JsonRead.Bool(e, "shortable"),
        EasyToBorrow: JsonRead.Bool(e, "easy_to_borrow"),
        Fractionable: JsonRead.Bool(e, "fractionable"),
        MinOrderSize: JsonRead.Double(e, "min_order_size"),
        MinTradeIncrement: JsonRead.Double(e, "min_trade_increment"),
        PriceIncrement: JsonRead.Double(e, "price_increment"));

    /// <summary>
    /// Both conditions must hold: an asset with status "ACTIVE" but Tradable false reports false.
    /// </summary>
    public bool IsActive => Tradable && string.Equals(Status, "active", StringComparison.OrdinalIgnoreCase);
}
