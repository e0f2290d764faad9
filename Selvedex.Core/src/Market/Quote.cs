namespace Selvedex.Core.Market;

/// <summary>Top of book: best bid and best ask at one instant.</summary>
public readonly record struct Quote(DateTime TimeUtc, double BidPrice, double AskPrice)
{
    /// <summary>Both sides present and not crossed.</summary>
    public bool IsValid => BidPrice > 0 && AskPrice >= BidPrice;

    public double Mid => (BidPrice + AskPrice) / 2.0;

    /// <summary>Spread as a fraction of the mid: bid 99.9 and ask 100.1 give 0.002.</summary>
    public double RelativeSpread => Mid > 0 ? (AskPrice - BidPrice) / Mid : double.NaN;
}
