namespace Selvedex.Core.Market;

/// <summary>One OHLCV bar, with the optional order-flow fields some feeds carry.</summary>
/// <remarks>
/// A mutable struct on purpose: callers copy a bar and set <see cref="TakerBuyVolume"/> on the copy once
/// the trade stream has measured the buy/sell split. Every other field is fixed at construction.
/// </remarks>
public struct Bar
{
    public Bar(DateTime timeUtc, double open, double high, double low, double close,
               double volume, double vwap, int tradeCount, double takerBuyVolume)
    {
        TimeUtc = timeUtc;
        Open = open;
        High = high;
        Low = low;
        Close = close;
        Volume = volume;
        Vwap = vwap;
        TradeCount = tradeCount;
        TakerBuyVolume = takerBuyVolume;
    }

    /// <summary>Start of the bar, UTC.</summary>
    public DateTime TimeUtc { get; }
    public double Open { get; }
    public double High { get; }
    public double Low { get; }
    public double Close { get; }
    public double Volume { get; }

    /// <summary>The bar's own VWAP; 0 when the feed has none.</summary>
    public double Vwap { get; }
    public int TradeCount { get; }

    /// <summary>Volume bought by takers (aggressive buyers); 0 when the feed carries no flow.</summary>
    public double TakerBuyVolume { get; set; }

    /// <summary>(High + Low + Close) / 3.</summary>
    public readonly double TypicalPrice => (High + Low + Close) / 3.0;

    /// <summary>True when the bar carries a buy/sell split of its volume.</summary>
    public readonly bool HasOrderFlow => TakerBuyVolume > 0 && Volume > 0;

    /// <summary>
    /// Signed volume: taker buys minus taker sells, 2·TakerBuyVolume − Volume. A bar without order flow
    /// gives 0 rather than reading its whole volume as selling.
    /// </summary>
    public readonly double Delta => HasOrderFlow ? (2 * TakerBuyVolume) - Volume : 0;
}
