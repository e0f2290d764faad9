using Selvedex.Core.Risk;
using Selvedex.Core.Strategies;

namespace Selvedex.Core.Backtest;

/// <summary>
/// What to run: one strategy per symbol, over bars fed by the caller. Pairing the
/// strategy with its symbol in one record removes the whole class of bug where a
/// dictionary keyed by symbol silently falls back to a default on a lookup miss.
/// </summary>
public sealed record BacktestSymbol(string Symbol, IStrategy Strategy);

/// <summary>How the replay behaves. Defaults are <em>conservative</em> on purpose.</summary>
/// <remarks>
/// <para>
/// <see cref="SlippageBps"/> and <see cref="FeeBps"/> are the transaction costs, in basis points.
/// </para>
/// <para>
/// <see cref="AllowFractional"/> defaults true because the target asset is crypto, where
/// fractional size is the norm and whole-unit rounding would under-size small accounts.
/// </para>
/// </remarks>
public sealed record BacktestSettings
{
    public RiskLimits Risk { get; init; } = new();
    public double StartingEquity { get; init; } = 10_000;
    /// <summary>
    /// One basis point is 0.01%. At 8 bps, a fill at 100 moves by 0.08.
    /// </summary>
    public double SlippageBps { get; init; } = 8;
    /// <summary>
    /// At 25 bps, a notional of 10,000 costs 25 in fees.
    /// </summary>
    public double FeeBps { get; init; } = 25;
    public bool AllowFractional { get; init; } = true;
}
