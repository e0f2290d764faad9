namespace Selvedex.Core.Baskets.Backtest;

/// <summary>One closed basket sleeve from the replay, with the entry-time features the ML dataset needs.</summary>
public sealed record BacktestTrade(
    string Basket, DateTime OpenedUtc, DateTime ClosedUtc, bool BuyCross,
    double EntryZ, double ExitZ, double PnlUsd, double Pips, double CostPips,
    int Adds, int BarsHeld, string ExitReason, double EquityAtEntry)
{
    /// <summary>1 = winner (PnlUsd &gt; 0), 0 = loser. The classifier's 0/1 target.</summary>
    public int Label => PnlUsd > 0 ? 1 : 0;
}
