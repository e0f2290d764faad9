using Selvedex.Core.Market;

namespace Selvedex.Core.Strategies;

/// <summary>What a strategy asks for, with the levels it wants attached to an entry.</summary>
/// <param name="Kind">The requested action.</param>
/// <param name="StopPrice">Protective stop for an entry; <see cref="double.NaN"/> when none.</param>
/// <param name="TargetPrice">Profit target for an entry; <see cref="double.NaN"/> when none.</param>
/// <param name="Strength">Conviction, used by the risk engine when sizing.</param>
/// <param name="Reason">Human-readable motive, carried into logs and the trade journal.</param>
public readonly record struct Signal(SignalKind Kind, double StopPrice, double TargetPrice, double Strength, string Reason)
{
    /// <summary>No action.</summary>
    public static Signal Flat => new(SignalKind.None, double.NaN, double.NaN, 0, string.Empty);

    /// <summary>Close the position, for the given reason.</summary>
    public static Signal Exit(string reason) => new(SignalKind.Exit, double.NaN, double.NaN, 0, reason);

    /// <summary>True for EnterLong and EnterShort.</summary>
    public bool IsEntry => Kind is SignalKind.EnterLong or SignalKind.EnterShort;

    /// <summary>Side of the entry order; <see cref="Side.None"/> when this is not an entry.</summary>
    public Side EntrySide => Kind switch
    {
        SignalKind.EnterLong => Side.Buy,
        SignalKind.EnterShort => Side.Sell,
        _ => Side.None
    };
}
