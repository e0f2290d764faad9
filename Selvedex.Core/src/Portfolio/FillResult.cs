namespace Selvedex.Core.Portfolio;

/// <summary>
/// Outcome of applying a single execution to a position.
/// </summary>
/// <param name="Symbol">Instrument that traded.</param>
/// <param name="QuantityBefore">Signed quantity before the fill.</param>
/// <param name="QuantityAfter">Signed quantity after the fill.</param>
/// <param name="RealizedPnlDelta">Realized P&amp;L produced by this fill only.</param>
/// <param name="Opened">The fill opened a position from flat.</param>
/// <param name="Closed">The fill reduced the position to flat.</param>
/// <param name="Flipped">The fill crossed through zero into the opposite side.</param>
public readonly record struct FillResult(
    string Symbol,
    double QuantityBefore,
    double QuantityAfter,
    double RealizedPnlDelta,
    bool Opened,
    bool Closed,
    bool Flipped);
