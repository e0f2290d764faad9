/*
 * Builds a position snapshot from a JSON object. The separate side property is folded into the
 * sign of Quantity, so short holdings come out negative.
 */
using System;
using System.Text.Json;
using Selvedex.Alpaca.Internal;

namespace Selvedex.Alpaca.Rest;

/// <summary>
/// Alpaca position snapshot returned by GET /v2/positions. Numeric fields
/// are surfaced as <see cref="double"/>.
/// </summary>
public sealed record AlpacaPosition(
    string Symbol,
    string AssetClass,
    double Quantity,
    double AverageEntryPrice,
    double CurrentPrice,
    double MarketValue,
    double UnrealizedPnl,
    double UnrealizedPnlPct)
{
    public static AlpacaPosition FromJson(JsonElement e)
    {
        double qty = JsonRead.Double(e, "qty");
        string? side = JsonRead.StringOrNull(e, "side");
        // Negates only when side is "short" in any case and qty is positive, so an already
        // negative quantity is not flipped back. For example, qty 10 with side "SHORT" becomes
        // -10, while qty -10 stays -10.
        if (string.Equals(side, "short", StringComparison.OrdinalIgnoreCase) && qty > 0)
        {
            qty = -qty;
        }
        return new(
            Symbol: JsonRead.StringOrEmpty(e, "symbol"),
            AssetClass: JsonRead.StringOrEmpty(e, "asset_class"),
            Quantity: qty,
            AverageEntryPrice: JsonRead.Double(e, "avg_entry_price"),
            CurrentPrice: JsonRead.Double(e, "current_price"),
            MarketValue: JsonRead.Double(e, "market_value"),
            UnrealizedPnl: JsonRead.Double(e, "unrealized_pl"),
            UnrealizedPnlPct: JsonRead.Double(e, "unrealized_plpc"));
    }
}
