using Selvedex.Core.Market;

namespace Selvedex.Core.Portfolio;

/// <summary>
/// Immutable point-in-time view of a <see cref="Position"/>. It never changes after construction so
/// concurrent readers are safe.
/// </summary>
/// <param name="Symbol">Instrument identifier.</param>
/// <param name="Quantity">Signed quantity; zero when flat.</param>
/// <param name="AverageEntryPrice">Volume-weighted average entry price.</param>
/// <param name="LastPrice">Most recent known price.</param>
/// <param name="StopPrice">Protective stop price; <see cref="double.NaN"/> when none is attached.</param>
/// <param name="TargetPrice">Profit target price; <see cref="double.NaN"/> when none is attached.</param>
/// <param name="OpenedAtUtc">UTC timestamp of the entry.</param>
/// <param name="BarsHeld">Number of closed bars since the entry.</param>
/// <param name="RealizedPnl">Realized P&amp;L for the current session.</param>
public readonly record struct PositionView(
    string Symbol,
    double Quantity,
    double AverageEntryPrice,
    double LastPrice,
    double StopPrice,
    double TargetPrice,
    DateTime OpenedAtUtc,
    int BarsHeld,
    double RealizedPnl)
{
    /// <summary>Flat view for a symbol with no exposure.</summary>
    public static PositionView Flat(string symbol) =>
        new(symbol, 0, 0, 0, double.NaN, double.NaN, default, 0, 0);

    /// <summary>True when there is no open exposure.</summary>
    public bool IsFlat => Quantity == 0;

    /// <summary>True for a long position.</summary>
    public bool IsLong => Quantity > 0;

    /// <summary>True for a short position.</summary>
    public bool IsShort => Quantity < 0;

    /// <summary>Side of the current exposure.</summary>
    public Side Side => Quantity > 0 ? Side.Buy : Quantity < 0 ? Side.Sell : Side.None;

    /// <summary>Open P&amp;L for the current quantity, in account currency.</summary>
    public double UnrealizedPnl => Quantity == 0 ? 0 : Quantity * (LastPrice - AverageEntryPrice);

    /// <summary>Open P&amp;L as a fraction of entry, signed by direction.</summary>
    public double UnrealizedPnlPct => Quantity == 0 || AverageEntryPrice <= 0
        ? 0
        : (LastPrice - AverageEntryPrice) / AverageEntryPrice * Math.Sign(Quantity);

    /// <summary>Absolute notional exposure at the last known price.</summary>
    public double GrossExposure => Math.Abs(Quantity) * LastPrice;
}
