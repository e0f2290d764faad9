/*
 * Immutable display rows for per-symbol status, metrics and open positions, with a few values
 * worked out each time they are read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Selvedex.Bot.Engine;

public sealed record MetricRow(string Name, double Value, string Format)
{
    /// <summary>
    /// P1 treats Value as a fraction, so 0.123 shows as 12.3%; any unrecognised format falls back
    /// to two decimals, and separators follow the current culture.
    /// </summary>
    public string Display => Format switch
    {
        "P1" => (Value * 100).ToString("F1", CultureInfo.CurrentCulture) + "%",
        "F0" => Value.ToString("F0", CultureInfo.CurrentCulture),
        _ => Value.ToString("F2", CultureInfo.CurrentCulture),
    };
}

public sealed record SymbolRow(
    string Symbol,
    string Strategy,
    bool Ready,
    int BarsSeen,
    int WarmupBars,
    double LastPrice,
    double BidPrice,
    double AskPrice,
    double SpreadPct,
    double QuoteAgeSeconds,
    bool InPosition,
    IReadOnlyList<MetricRow> Metrics)
{
    /// <summary>
    /// WarmupBars of zero or less counts as fully warmed; otherwise progress is capped at 1, so 15
    /// of 30 bars gives 0.5 and 45 of 30 gives 1.0.
    /// </summary>
    public double WarmupProgress => WarmupBars <= 0 ? 1 : Math.Min(1.0, BarsSeen / (double)WarmupBars);

    public double? Score
    {
        get
        {
            // Returns the first metric named exactly "score" (case-sensitive), or null when none
            // matches.
            foreach (MetricRow m in Metrics)
                if (m.Name == "score")
                    return m.Value;
            return null;
        }
    }
}

public sealed record PositionRow(
    string Symbol,
    string Side,
    double Quantity,
    double EntryPrice,
    double LastPrice,
    double MarketValue,
    double UnrealizedPnl,
    double UnrealizedPnlPct,
    double StopPrice,
    double TargetPrice,
    int BarsHeld,
    DateTime OpenedAtUtc);
