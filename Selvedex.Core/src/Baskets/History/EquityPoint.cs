namespace Selvedex.Core.Baskets.History;

/// <summary>
/// Punto di equity cumulativo. Tipo value-record: 2 campi.
/// </summary>
public readonly record struct EquityPoint(DateTime TimeUtc, double CumulativeNetUsd);
