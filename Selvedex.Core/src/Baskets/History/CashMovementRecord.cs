/*
 * Records one cash deposit or withdrawal with its UTC time and reason.
 */
namespace Selvedex.Core.Baskets.History;

public sealed record CashMovementRecord(DateTime TimeUtc, double Amount, string Motivazione);
