namespace Selvedex.Core.Baskets.Backtest;

/// <summary>
/// Cost and range settings for a basket replay: starting balance, slippage, overnight cost,
/// per-pair spread floors, markup, optional date range and the basket stop.
/// </summary>
public sealed record BacktestSettings
{
    /// <summary>Starting equity in account currency.</summary>
    public double StartingBalance { get; init; } = 10000.0;

    /// <summary>Extra slippage, in pips.</summary>
    public double SlippagePips { get; init; } = 0.3;

    /// <summary>
    /// Overnight/financing cost, in pips equivalent, <b>per calendar day held</b>.
    /// </summary>
    public double OvernightPipsPerDay { get; init; } = 0.3;

    /// <summary>eToro spread floor per cross, in pips.</summary>
    public IReadOnlyDictionary<string, double> SpreadFloorPips { get; init; } = DefaultEtoroSpreads();

    /// <summary>Broker price-markup floor, in pips.</summary>
    public double MarkupPips { get; init; } = 0.0;

    /// <summary>Optional UTC start of the evaluated range (replay only; null = none).</summary>
    public DateTime? From { get; init; }

    /// <summary>Optional UTC end of the evaluated range (replay only; null = none).</summary>
    public DateTime? To { get; init; }

    /// <summary>The system-level basket hard stop (on by default). Disable to ablate.</summary>
    public bool UseBasketStop { get; init; } = true;

    /// <summary>
    /// eToro's base spreads per cross, in pips (EURUSD 1.0, AUDUSD 1.0, USDCAD 1.5, …).
    /// </summary>
    public static Dictionary<string, double> DefaultEtoroSpreads() => new(StringComparer.OrdinalIgnoreCase)
    {
        ["EURUSD"] = 1.0, ["USDCHF"] = 1.5, ["AUDUSD"] = 1.0, ["USDCAD"] = 1.5,
        ["NZDUSD"] = 2.5, ["EURNZD"] = 5.0, ["EURAUD"] = 3.0, ["AUDCAD"] = 3.0,
        ["EURCHF"] = 2.0, ["EURCAD"] = 3.0,
    };
}
