/*
 * Defines three fixed risk profiles and two ways to pick one. Get maps an enum value to its shared
 * record instance, and TryParse maps free English or Italian text to an enum value. Both fall back
 * to Moderate: Get for any value not listed, and TryParse in its out parameter even when it
 * returns false.
 */
namespace Selvedex.Core.Baskets;

/// <summary>Profilo di rischio di un basket.</summary>
public enum PresetName
{
    Conservative,
    Moderate,
    Aggressive,
}

/// <summary>
/// Un preset completo: soglia di entrata, rischio per basket, numero massimo di basket, take profit, aggiunte e z-stop.
/// </summary>
/// <param name="Name">Quale profilo.</param>
/// <param name="ZIn">Z-score minimo per aprire.</param>
/// <param name="RiskPerBasketPct">Percentuale di equity rischiata su un basket.</param>
/// <param name="MaxBaskets">Numero massimo di basket aperti.</param>
/// <param name="TpPips">Take profit in pip.</param>
/// <param name="MaxAdds">Aggiunte consentite; 0 = nessun averaging.</param>
/// <param name="ZStop">Z-score di stop.</param>
public sealed record BasketPreset(
    PresetName Name,
    double ZIn,
    double RiskPerBasketPct,
    int MaxBaskets,
    double TpPips,
    int MaxAdds,
    double ZStop)
{
    /// <summary>
    /// The enum name in upper case, e.g. MODERATE.
    /// </summary>
    public string Label => Name.ToString().ToUpperInvariant();
}

public static class BasketPresets
{
    /// <summary>
    /// Arguments follow the record order ZIn, RiskPerBasketPct, MaxBaskets, TpPips, MaxAdds, ZStop.
    /// Conservative has MaxAdds 0, so it allows no averaging.
    /// </summary>
    public static readonly BasketPreset Conservative = new(PresetName.Conservative, 2.50, 0.25, 2, 8.0, 0, 3.0);
    public static readonly BasketPreset Moderate     = new(PresetName.Moderate,      2.00, 0.50, 3, 10.0, 1, 3.5);
    public static readonly BasketPreset Aggressive   = new(PresetName.Aggressive,    1.50, 1.00, 5, 12.0, 2, 4.0);

    /// <summary>Il preset per nome; Moderate per valori non previsti.</summary>
    public static BasketPreset Get(PresetName name) => name switch
    {
        PresetName.Conservative => Conservative,
        PresetName.Aggressive   => Aggressive,
        _                       => Moderate,
    };

    /// <summary>Tollerante, accetta le etichette italiane; falso se non corrisponde a nulla.</summary>
    public static bool TryParse(string? text, out PresetName name)
    {
        // Trims and lower-cases with the invariant culture, so " Moderato " matches. Null text
        // reaches the default case.
        switch (text?.Trim().ToLowerInvariant())
        {
            case "conservative": case "conservativo": case "prudente": name = PresetName.Conservative; return true;
            case "moderate": case "moderato": name = PresetName.Moderate; return true;
            case "aggressive": case "aggressivo": name = PresetName.Aggressive; return true;
            default: name = PresetName.Moderate; return false;
        }
    }
}
