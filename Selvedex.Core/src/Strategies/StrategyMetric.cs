namespace Selvedex.Core.Strategies;

/// <summary>One named internal reading of a strategy, for logs and the dashboard.</summary>
/// <param name="Name">Stable metric name; the same set on every call, so log columns line up.</param>
/// <param name="Value">Current value; NaN while not yet known.</param>
/// <param name="Format">Display hint: "P1" a fraction shown as a percentage, "F0" a whole number, anything else two decimals.</param>
public readonly record struct StrategyMetric(string Name, double Value, string Format);
