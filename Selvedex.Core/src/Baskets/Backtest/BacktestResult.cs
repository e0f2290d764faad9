/*
 * Bundles one backtest trial's trades, daily series and statistics into an immutable record.
 * Summaries are derived from the trade list and skip counts on each call, with nothing cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selvedex.Core.Baskets.Backtest
{
    public sealed record BacktestResult(
        string                       TrialId,
        PresetName                   Preset,
        IReadOnlyList<BacktestTrade> Trades,
        DateTime[]                   DailyDates,
        double[]                     DailyReturns,
        double[]                     DailyEquity,
        double                       FinalEquity,
        double                       MaxDrawdown,
        double                       SharpeAnnual,
        double                       WinRate,
        double                       PnlNet,
        double                       BreakEvenCostPips,
        double                       Psr,
        double                       Skewness,
        double                       Kurtosis,
        int                          Bars,
        TimeSpan                     Elapsed,
        IReadOnlyDictionary<string,int> SkipReasons,
        int                          EquityStops)
    {
        public int    Count            => Trades.Count;

        /// <summary>
        /// Lists the most frequent skip reasons first as "reason count" pairs. Ties keep the
        /// dictionary's enumeration order, since OrderByDescending is stable. No reasons gives an
        /// empty string.
        /// </summary>
        public string DescribeSkips(int top = 6)
            => string.Join(", ", SkipReasons
                .OrderByDescending(k => k.Value)
                .Take(top)
                .Select(k => $"{k.Key} {k.Value}"));

        /// <summary>
        /// NaN stands in for an empty trade list, because Average throws on an empty sequence.
        /// </summary>
        public double AverageCostPips
            => Trades.Count > 0 ? Trades.Average(t => t.CostPips) : double.NaN;

        /// <summary>
        /// Example: with five trades and p = 0.5, idx = floor(0.5 * 4) = 2, the middle profit.
        /// </summary>
        public double PnlPercentile(double p)
        {
            if (Trades.Count == 0) return double.NaN;
            var arr = Trades.Select(t => t.PnlUsd).Order().ToArray();
            // Value at rank floor(p*(n-1)), without interpolation.
            int idx = (int)Math.Floor(p * (arr.Length - 1));
            // The clamp maps p below 0 to the lowest profit and p above 1 to the highest.
            return arr[Math.Clamp(idx, 0, arr.Length - 1)];
        }
    }
}
