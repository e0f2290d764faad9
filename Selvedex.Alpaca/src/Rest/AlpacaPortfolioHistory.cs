using System.Text.Json;

namespace Selvedex.Alpaca.Rest;

/// <summary>
/// Parsed view of Alpaca's <c>GET /v2/account/portfolio/history</c>. Arrays
/// (<see cref="TimestampsUnix"/>, <see cref="Equity"/>,
/// <see cref="ProfitLoss"/>) are parallel: index <c>i</c> across all three
/// describes one bar of the requested timeframe.
/// </summary>
/// <remarks>
/// Alpaca pads bars where the account had no equity (extended-hours
/// off-market intervals, weekends, days before the paper account opened)
/// with <c>null</c> entries, which we surface as <c>0</c> in the
/// corresponding arrays.
/// </remarks>
public sealed record AlpacaPortfolioHistory(
    IReadOnlyList<long> TimestampsUnix,
    IReadOnlyList<double> Equity,
    IReadOnlyList<double> ProfitLoss,
    double BaseValue,
    string Timeframe)
{
    /// <summary>
    /// Reference empty instance — zero bars + a blank timeframe. Useful as a
    /// no-op return for callers that prefer sentinels over nullable types on
    /// the live chart path.
    /// </summary>
    public static readonly AlpacaPortfolioHistory Empty = new(
        Array.Empty<long>(), Array.Empty<double>(), Array.Empty<double>(),
        BaseValue: 0d, Timeframe: string.Empty);

    /// <summary>True when at least one bar is available.</summary>
    public bool HasData => Equity.Count > 0;

    /// <summary>The last equity figure, or 0 when the history is empty.</summary>
    public double LastEquity =>
        Equity.Count > 0 ? Equity[Equity.Count - 1] : 0d;

    /// <summary>
    /// Window P&amp;L in absolute currency terms: last equity minus the
    /// period's <see cref="BaseValue"/> (typically the prior period's close).
    /// </summary>
    public double TotalProfitLoss =>
        HasData && BaseValue > 0d ? LastEquity - BaseValue : 0d;

    /// <summary>
    /// Window P&amp;L as a fraction of <see cref="BaseValue"/>. Multiply by
    /// 100 for display.
    /// </summary>
    public double TotalProfitLossPct =>
        BaseValue > 0d ? TotalProfitLoss / BaseValue : 0d;

    /// <summary>
    /// Missing arrays parse as empty rather than throwing, so the three lists may differ in length
    /// when the payload omits one; callers indexing in parallel should bound by the shortest.
    /// </summary>
    public static AlpacaPortfolioHistory FromJson(JsonElement e)
    {
        long[] timestamps = ReadLongs(e, "timestamp");
        double[] equity = ReadDoubles(e, "equity");
        double[] profitLoss = ReadDoubles(e, "profit_loss");

        // A missing base_value reads as 0, which makes both TotalProfitLoss and TotalProfitLossPct
        // report 0 instead of dividing by zero.
        return new AlpacaPortfolioHistory(
            TimestampsUnix: timestamps,
            Equity: equity,
            ProfitLoss: profitLoss,
            BaseValue: Internal.JsonRead.Double(e, "base_value", 0d),
            Timeframe: Internal.JsonRead.StringOrEmpty(e, "timeframe"));
    }

    private static double[] ReadDoubles(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out JsonElement arr)
            || arr.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<double>();
        }
        // Sized from GetArrayLength up front because every element, numeric or not, fills exactly
        // one slot.
        double[] result = new double[arr.GetArrayLength()];
        int i = 0;
        foreach (JsonElement item in arr.EnumerateArray())
        {
            // Null padding entries become 0 so the index stays aligned with the other arrays; e.g.
            // equity [null, 1000.5] parses as [0, 1000.5].
            result[i++] = item.ValueKind == JsonValueKind.Number
                ? item.GetDouble()
                : 0d;
        }
        return result;
    }

    private static long[] ReadLongs(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out JsonElement arr)
            || arr.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<long>();
        }
        long[] result = new long[arr.GetArrayLength()];
        int i = 0;
        foreach (JsonElement item in arr.EnumerateArray())
        {
            // GetInt64 throws on a fractional or out-of-range number, so a timestamp like 1.5
            // fails the whole parse rather than becoming 0.
            result[i++] = item.ValueKind == JsonValueKind.Number
                ? item.GetInt64()
                : 0L;
        }
        return result;
    }
}
