/*
 * Describes one price bar that keeps separate bid and ask open, high, low and close values, along
 * with the mean spread, the tick count and a source label. Mid prices and the closing spread are
 * computed from the stored bid and ask values each time they are read, and are never stored.
 * IsValid applies a minimal consistency check.
 */
using System;

namespace Selvedex.Core.Baskets.Data
{
    /// <summary>
    /// Barra OHLC di un simbolo: una serie Bid e una Ask separate (non sintetiche).
    /// Le serie sono tenute distinte perche' la dinamica mid (PMoDyn) e lo spread si calcolano al momento.
    /// Timeframe e simbolo non appartengono alla barra: stanno nel nome file e nel contenitore.
    /// TimeUtc e' l'apertura della barra; la chiusura de facto e' TimeUtc + TimeFrame.
    /// Tutti i prezzi sono raw/unadjusted (dividendi e split non corretti).
    /// </summary>
    /// <param name="SpreadMean">Media aritmetica di (Ask-Bid) sui tick della barra; lo spread e' instabile.</param>
    /// <param name="Ticks">Tick che hanno formato la barra; zero se la barra proviene da M15 in ritardo.</param>
    /// <param name="Source">Origine del dato: Dukascopy, Dukascopy:M15, MT5...</param>
    public readonly record struct BidAskBar(
        DateTime TimeUtc,
        double BidOpen, double BidHigh, double BidLow, double BidClose,
        double AskOpen, double AskHigh, double AskLow, double AskClose,
        double SpreadMean,
        int Ticks,
        string Source)
    {
        /// <summary>
        /// Mid values average bid and ask. For example, bid 1.1000 and ask 1.1002 give a mid of
        /// 1.1001.
        /// </summary>
        public double MidOpen  => (BidOpen  + AskOpen)  * 0.5;
        public double MidHigh  => (BidHigh  + AskHigh)  * 0.5;
        public double MidLow   => (BidLow   + AskLow)   * 0.5;
        public double MidClose => (BidClose + AskClose) * 0.5;
        /// <summary>
        /// This is the spread at the close only: 1.1002 - 1.1000 = 0.0002. SpreadMean holds the
        /// per-tick average instead.
        /// </summary>
        public double SpreadClose => AskClose - BidClose;

        /// <summary>Coerenza minima: prezzi positivi, high>=low, mercato aperto (ask>=bid con tolleranza).</summary>
        public bool IsValid =>
            BidOpen > 0 && BidHigh > 0 && BidLow > 0 && BidClose > 0 &&
            AskOpen > 0 && AskHigh > 0 && AskLow > 0 && AskClose > 0 &&
            BidHigh >= BidLow && AskHigh >= AskLow &&
            AskClose >= BidClose * 0.99;
    }
}
