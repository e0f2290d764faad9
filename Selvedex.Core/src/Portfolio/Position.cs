using Selvedex.Core.Market;

namespace Selvedex.Core.Portfolio;

/// <summary>
/// Mutable per-symbol position. Signed <see cref="Quantity"/>: positive is long, negative is short, zero is flat.
/// Prices are stored as <see cref="double"/>.
/// </summary>
public sealed class Position
{
    /// <summary>Creates a zero-exposure position for the given symbol.</summary>
    public Position(string symbol)
    {
        Symbol = symbol;
        // NaN stands for no protective level, so a comparison against it is always false and a
        // fresh position never triggers a stop or target.
        StopPrice = double.NaN;
        TargetPrice = double.NaN;
    }

    /// <summary>Instrument identifier.</summary>
    public string Symbol { get; }

    /// <summary>Signed shares/contracts; zero when flat.</summary>
    public double Quantity { get; internal set; }

    /// <summary>Side of the current exposure.</summary>
    public Side Side => Quantity > 0 ? Side.Buy : Quantity < 0 ? Side.Sell : Side.None;

    /// <summary>True when any exposure exists.</summary>
    public bool IsOpen => Quantity != 0;

    /// <summary>Volume-weighted average entry price; zero when flat.</summary>
    public double AverageEntryPrice { get; internal set; }

    /// <summary>Most recent known market price.</summary>
    public double LastPrice { get; internal set; }

    /// <summary>Notional value of the position at the last known price, signed by direction.</summary>
    public double MarketValue => Quantity * LastPrice;

    /// <summary>Absolute notional exposure at the last known price.</summary>
    public double GrossExposure => Math.Abs(Quantity) * LastPrice;

    /// <summary>Open P&amp;L for the current quantity, in account currency.</summary>
    public double UnrealizedPnl => Quantity == 0 ? 0 : Quantity * (LastPrice - AverageEntryPrice);

    /// <summary>Open P&amp;L as a fraction of entry, signed by direction.</summary>
    public double UnrealizedPnlPct => Quantity == 0 || AverageEntryPrice <= 0
        ? 0
        : (LastPrice - AverageEntryPrice) / AverageEntryPrice * Math.Sign(Quantity);

    /// <summary>Realized P&amp;L accumulated this session.</summary>
    public double RealizedPnl { get; internal set; }

    /// <summary>UTC timestamp of the entry that opened the current exposure.</summary>
    public DateTime OpenedAtUtc { get; internal set; }

    /// <summary>UTC timestamp of the most recent fill applied.</summary>
    public DateTime LastFillUtc { get; internal set; }

    /// <summary>Protective stop price, or <see cref="double.NaN"/> when none is attached.</summary>
    public double StopPrice { get; internal set; }

    /// <summary>Profit target price, or <see cref="double.NaN"/> when none is attached.</summary>
    public double TargetPrice { get; internal set; }

    /// <summary>Closed bars elapsed since the entry.</summary>
    public int BarsHeld { get; internal set; }

    /// <summary>Broker order id of the entry.</summary>
    public string? EntryOrderId { get; internal set; }

    /// <summary>Immutable snapshot safe to hand to other components.</summary>
    public PositionView ToView() => new(
        Symbol,
        Quantity,
        AverageEntryPrice,
        LastPrice,
        StopPrice,
        TargetPrice,
        OpenedAtUtc,
        BarsHeld,
        RealizedPnl);
}
