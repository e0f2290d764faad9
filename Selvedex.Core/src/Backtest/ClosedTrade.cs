/*
 * Holds one finished round trip and derives net profit, win flag, holding time and return from its
 * prices, quantity and fees.
 */
using Selvedex.Core.Market;

namespace Selvedex.Core.Backtest;

/// <summary>A completed round trip, emitted when a position returns to flat.</summary>
public sealed record ClosedTrade(
    string Symbol,
    Side Side,
    DateTime EntryUtc,
    DateTime ExitUtc,
    double Quantity,
    double EntryPrice,
    double ExitPrice,
    double GrossPnl,
    double Fees,
    string ExitReason)
{
    public double Pnl => GrossPnl - Fees;
    public bool IsWin => Pnl > 0;
    public TimeSpan Holding => ExitUtc - EntryUtc;
    /// <summary>
    /// Net Pnl over entry notional: 50 on 10 units at 100 gives 0.05; a non-positive price or
    /// quantity yields 0.
    /// </summary>
    public double ReturnPct => EntryPrice > 0 && Quantity > 0
        ? Pnl / (EntryPrice * Quantity)
        : 0;
}
