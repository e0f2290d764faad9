namespace Selvedex.Core.Market;

/// <summary>One print on the tape: a trade at a price for a size.</summary>
public readonly record struct Tick(DateTime TimeUtc, double Price, double Size);

/// <summary>Which side crossed the spread on a trade.</summary>
public enum Aggressor : byte
{
    /// <summary>The feed did not say.</summary>
    Unknown,

    /// <summary>A buyer lifted the ask.</summary>
    Buyer,

    /// <summary>A seller hit the bid.</summary>
    Seller
}
