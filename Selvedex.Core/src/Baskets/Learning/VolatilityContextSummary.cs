namespace Selvedex.Core.Baskets.Learning;

/// <summary>What the baseline has learned about calm vs volatile, so the dashboard can show it.</summary>
public sealed record VolatilityContextSummary(int HistoryCount, double TercileLow, double TercileHigh);
