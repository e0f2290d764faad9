/*
 * Immutable record pairing session summary figures with bar and live price lists, with flags for
 * whether each list holds enough points.
 */
using System.Collections.Generic;

namespace Selvedex.Bot.Engine {
    /// <summary>
    /// Lightweight snapshot of a stock's price history.
    /// </summary>
    public sealed record PriceSeriesRow(
        string Symbol,
        double LastPrice,
        double SessionOpen,
        double SessionHigh,
        double SessionLow,
        double SessionChangePct,
        IReadOnlyList<double> BarCloses,
        IReadOnlyList<double> BarHighs,
        IReadOnlyList<double> BarLows,
        IReadOnlyList<double> BarOpens,
        IReadOnlyList<double> LivePrices
    ) {
        /// <summary>
        /// Both flags need at least two points, so a one-element list reads as false.
        /// </summary>
        public bool HasBars => BarCloses.Count > 1;
        public bool HasLive => LivePrices.Count > 1;
    }
}
