using Selvedex.Core.Market;
using Selvedex.Core.Portfolio;

namespace Selvedex.Core.Strategies;

/// <summary>A bar strategy: fed closed bars (and quotes between them), it answers with a <see cref="Signal"/>.</summary>
public interface IStrategy
{
    string Name { get; }

    /// <summary>Bars needed before <see cref="IsReady"/> can turn true.</summary>
    int WarmupBars { get; }

    /// <summary>True once the strategy has seen enough bars for its signals to mean anything.</summary>
    bool IsReady { get; }

    /// <summary>The strategy's internal readings, always the same names in the same order.</summary>
    IReadOnlyList<StrategyMetric> Diagnostics { get; }

    /// <summary>Called on every closed bar.</summary>
    Signal OnBar(in Bar bar, in PositionView position);

    /// <summary>Called on quotes between bars while a position is open.</summary>
    Signal OnQuote(in Quote quote, in PositionView position);

    /// <summary>One line on what the strategy is waiting for at this price; empty when nothing to say.</summary>
    string Explain(double price, in PositionView position);

    /// <summary>Clears all state before the instance is reused.</summary>
    void Reset();
}
