/*
 * Holds margin limits and margin-call ratios with their defaults. Validate checks them and throws
 * InvalidOperationException naming the first invalid key. The defaults pass validation.
 */
namespace Selvedex.Core.Baskets;

/// <summary>
/// La sezione "Risk" di strategy.json: limiti di margine e soglie di margin call.
/// </summary>
public sealed class RiskOptions
{
    /// <summary>Margine massimo per basket, in percentuale.</summary>
    public double MaxMarginPerBasketPct { get; set; } = 12;

    /// <summary>Margine massimo complessivo in uso, in percentuale.</summary>
    public double MaxMarginUsePct { get; set; } = 40;

    /// <summary>Margine aggiuntivo di sicurezza, in percentuale; 0 disattiva il buffer.</summary>
    public double MarginBufferPct { get; set; } = 25;

    /// <summary>
    /// Validate requires the close ratio to be in [1, 10] and the block ratio to be between the
    /// close ratio and 10. The defaults 1.2 and 1.5 qualify.
    /// </summary>
    public double MarginCallBlockRatio { get; set; } = 1.5;
    public double MarginCallCloseRatio { get; set; } = 1.2;

    /// <summary>
    /// Turns the percentage into a multiplier: 25 gives 1.25 and 0 gives 1.0.
    /// </summary>
    public double BufferFactor => 1.0 + MarginBufferPct / 100.0;

    public bool CloseForeignOnKill { get; set; }

    public void Validate()
    {
        if (MaxMarginUsePct is <= 0 or > 100)
            throw new InvalidOperationException("strategy.json: 'risk.maxMarginUsePct' deve essere fra 0 e 100.");
        if (MaxMarginPerBasketPct is <= 0 or > 100)
            throw new InvalidOperationException("strategy.json: 'risk.maxMarginPerBasketPct' deve essere fra 0 e 100.");
        // Per-basket margin cannot exceed the overall limit; the defaults 12 and 40 pass.
        if (MaxMarginPerBasketPct > MaxMarginUsePct)
            throw new InvalidOperationException("strategy.json: 'risk.maxMarginPerBasketPct' non può superare 'risk.maxMarginUsePct'.");
        if (MarginBufferPct is < 0 or > 200)
            throw new InvalidOperationException("strategy.json: 'risk.marginBufferPct' deve essere fra 0 e 200.");
        // The close ratio is checked first, so the block check below compares against a value
        // already known to be valid.
        if (MarginCallCloseRatio is < 1 or > 10)
            throw new InvalidOperationException("strategy.json: 'risk.marginCallCloseRatio' deve essere fra 1 e 10.");
        // la soglia di blocco non può stare sotto quella di chiusura
        if (MarginCallBlockRatio < MarginCallCloseRatio || MarginCallBlockRatio > 10)
            throw new InvalidOperationException("strategy.json: 'risk.marginCallBlockRatio' deve essere fra marginCallCloseRatio e 10.");
    }
}
