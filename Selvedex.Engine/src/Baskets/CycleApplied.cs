/*
 * Immutable positional record; two results are equal only when all five values match, Summary
 * included.
 */
namespace Selvedex.Engine.Baskets;

public sealed record CycleApplied(int Version, bool Active, bool WasActive, int Rows, string Summary);
