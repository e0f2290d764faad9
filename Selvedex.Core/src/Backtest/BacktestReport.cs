/*
 * Holds the outcome of one backtest run and derives its performance statistics from it. Each ratio
 * is an expression-bodied property recomputed from the equity figures and the trade list on every
 * access, with nothing cached. Render formats these values with invariant culture and adds
 * per-symbol and per-exit-reason tables. Those tables label each trade's exit reason through
 * Bucket.
 */
using System.Globalization;
using System.Text;

namespace Selvedex.Core.Backtest;

/// <summary>Result of a backtest run.</summary>
public sealed record BacktestReport(
    double StartEquity, double EndEquity, double MaxDrawdownPct,
    IReadOnlyList<ClosedTrade> Trades, int BarsProcessed,
    DateTime FromUtc, DateTime ToUtc, double TotalFees)
{
    /// <summary>
    /// With zero equity and a zero-length period, ReturnPct, Cagr and CalmarRatio fall to 0 through
    /// their guards instead of dividing by zero.
    /// </summary>
    public static readonly BacktestReport Empty = new(0, 0, 0, Array.Empty<ClosedTrade>(), 0, DateTime.MinValue, DateTime.MinValue, 0);

    public double NetPnl       => EndEquity - StartEquity;
    public double ReturnPct    => StartEquity > 0 ? NetPnl / StartEquity : 0;
    public int Wins            => Trades.Count(t => t.IsWin);
    public int Losses          => Trades.Count - Wins;
    public double WinRate      => Trades.Count > 0 ? (double)Wins / Trades.Count : 0;
    public double GrossProfit  => Trades.Where(t => t.Pnl > 0).Sum(t => t.Pnl);
    /// <summary>
    /// Negated so it is positive, e.g. trade Pnl values of -30 and -20 give 50.
    /// </summary>
    public double GrossLoss    => -Trades.Where(t => t.Pnl < 0).Sum(t => t.Pnl);
    /// <summary>
    /// With no losing trades but some profit the factor is infinite, which Render prints as "inf".
    /// </summary>
    public double ProfitFactor => GrossLoss > 0 ? GrossProfit / GrossLoss : (GrossProfit > 0 ? double.PositiveInfinity : 0);
    public double AverageWin   => Wins > 0   ? GrossProfit / Wins       : 0;
    public double AverageLoss  => Losses > 0 ? GrossLoss   / Losses     : 0;
    /// <summary>
    /// Uses the equity change rather than summed trade Pnl, e.g. equity from 1000 to 1100 over 4
    /// trades gives 25 per trade.
    /// </summary>
    public double Expectancy   => Trades.Count > 0 ? NetPnl / Trades.Count : 0;

    /// <summary>Length of the tested period in years.</summary>
    public double Years => (ToUtc - FromUtc).TotalDays / 365.25;

    /// <summary>Compound annual growth rate over the tested period; 0 when the period is too short or equity is non-positive.</summary>
    public double Cagr => StartEquity <= 0 || EndEquity <= 0 || Years < 0.08
        ? 0 : Math.Pow(EndEquity / StartEquity, 1.0 / Years) - 1.0;

    /// <summary>CAGR divided by max drawdown (MaxDrawdownPct: 0=no DD, 1.0=-100%). 0 when no drawdown or period too short.</summary>
    public double CalmarRatio => MaxDrawdownPct > 0 ? Cagr / MaxDrawdownPct : 0;

    /// <summary>
    /// The guard is needed because Average throws on an empty sequence; otherwise minutes are
    /// averaged and turned back into a TimeSpan.
    /// </summary>
    public TimeSpan AverageHolding => Trades.Count == 0
        ? TimeSpan.Zero : TimeSpan.FromMinutes(Trades.Average(t => t.Holding.TotalMinutes));

    /// <summary>Multi-line human-readable summary.</summary>
    public string Render()
    {
        var sb = new StringBuilder(1400);
        // Invariant culture keeps number and date formatting identical on any machine.
        var ci = CultureInfo.InvariantCulture;
        sb.AppendLine(ci, $"period          {FromUtc:yyyy-MM-dd} .. {ToUtc:yyyy-MM-dd}   ({Years:F2} years, {BarsProcessed:N0} bars)");
        sb.AppendLine(ci, $"equity          {StartEquity:N2} -> {EndEquity:N2}   ({ReturnPct:P2})");
        sb.AppendLine(ci, $"CAGR            {Cagr:P2}");
        sb.AppendLine(ci, $"max drawdown    {MaxDrawdownPct:P2}      Calmar {CalmarRatio:F2}");
        sb.AppendLine(ci, $"net P&L         {NetPnl:N2}      fees paid {TotalFees:N2}");
        sb.AppendLine(ci, $"trades          {Trades.Count}  (wins {Wins} / losses {Losses}, win rate {WinRate:P1})");
        // Formatted in an explicit branch because the infinite case needs a literal label instead
        // of a number.
        sb.AppendLine(ci, $"profit factor   {(double.IsInfinity(ProfitFactor) ? "inf" : ProfitFactor.ToString("F2", ci))}");
        sb.AppendLine(ci, $"avg win / loss  {AverageWin:N2} / {AverageLoss:N2}      expectancy {Expectancy:N2}/trade");
        sb.AppendLine(ci, $"avg holding     {AverageHolding.TotalHours:F1} h");

        // The tables are skipped when there are no trades.
        if (Trades.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("per symbol:");
            foreach (var g in Trades.GroupBy(t => t.Symbol).OrderBy(g => g.Key))
                sb.AppendLine(ci, $"  {g.Key,-12} trades={g.Count(),4}  wins={g.Count(t => t.IsWin),4}  pnl={g.Sum(t => t.Pnl),14:N2}");
            sb.AppendLine();
            sb.AppendLine("exit reasons:");
            // Reason buckets are listed with the most frequent first.
            foreach (var g in Trades.GroupBy(t => Bucket(t.ExitReason)).OrderByDescending(g => g.Count()))
                sb.AppendLine(ci, $"  {g.Key,-24} {g.Count(),4}   pnl={g.Sum(t => t.Pnl),14:N2}");
        }
        return sb.ToString();
    }

    /// <summary>Groups exotic exit-reason strings into a small, readable label set.</summary>
    internal static string Bucket(string reason)
    {
        // Checks run in order and the first match wins, so "trailing stop" must precede the
        // generic "stop" test, e.g. "Trailing Stop hit" maps to "trailing stop" rather than "stop
        // loss". Any reason that matches none of the four tests becomes "signal exit".
        if (reason.Contains("trailing stop", StringComparison.OrdinalIgnoreCase)) return "trailing stop";
        if (reason.Contains("take profit",   StringComparison.OrdinalIgnoreCase)) return "take profit";
        if (reason.Contains("stop",          StringComparison.OrdinalIgnoreCase)) return "stop loss";
        if (reason.Contains("end of backtest", StringComparison.OrdinalIgnoreCase)) return "end of data";
        return "signal exit";
    }
}
