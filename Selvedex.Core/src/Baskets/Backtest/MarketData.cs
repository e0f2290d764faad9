/*
 * Loads each requested symbol's stored 15-minute bid/ask bars from one directory into a
 * case-insensitive map. It tracks the earliest and latest bar time across all symbols and can
 * merge every bar time into one sorted timeline for the replay.
 */
using Selvedex.Core.Baskets.Data;

namespace Selvedex.Core.Baskets.Backtest;

/// <summary>
/// In-memory candle store of the backtester: the M15 bars of every symbol
/// of the universe, plus one timeline shared by all of them.
/// Single-threaded: built once, then queried.
/// </summary>
public sealed class MarketData
{
    public Dictionary<string, List<BidAskBar>> Bars { get; } = new(StringComparer.OrdinalIgnoreCase);
    public DateTime From { get; private set; } = DateTime.MaxValue;
    public DateTime To { get; private set; } = DateTime.MinValue;

    public static MarketData Load(string directory, IEnumerable<string> symbols,
        DateTime? from = null, DateTime? to = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        var market = new MarketData();
        foreach (var symbol in symbols)
        {
            var file = Path.Combine(directory, BidAskBarCsv.FileName(symbol, "M15"));
            var series = BidAskBarCsv.Read(file, from, to);
            // Keys are upper-cased and the map ignores case, so a symbol listed twice in any
            // casing keeps only its last load.
            market.Bars[symbol.ToUpperInvariant()] = series;
            if (series.Count > 0)
            {
                // The first and last elements are taken as the earliest and latest bars. If no
                // series has any bars, From stays MaxValue and To stays MinValue.
                if (series[0].TimeUtc < market.From) market.From = series[0].TimeUtc;
                if (series[^1].TimeUtc > market.To) market.To = series[^1].TimeUtc;
            }
        }
        return market;
    }

    /// <summary>Sorted, de-duplicated timeline of every bar open across the universe.</summary>
    public DateTime[] Timeline()
    {
        // The set drops duplicates, so a time shared by several symbols appears once.
        var times = new SortedSet<DateTime>();
        foreach (var series in Bars.Values)
            foreach (var bar in series) times.Add(bar.TimeUtc);
        return [.. times];
    }
}
