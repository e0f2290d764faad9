/*
 * Describes one configured pair of tokens, enabled unless set otherwise, with Name joining A and B
 * by a slash, e.g. A "X" and B "Y" give "X/Y".
 */
namespace Selvedex.Core.Baskets;

/// <summary>Un basket definito dall'utente (chiave "basketDefinitions" di strategy.json): una coppia di token A/B.</summary>
public sealed class BasketDefinition
{
    public string A { get; set; } = string.Empty;
    public string B { get; set; } = string.Empty;
    /// <summary>Se il basket è abilitato; true per default.</summary>
    public bool Enabled { get; set; } = true;
    /// <summary>Nota libera.</summary>
    public string Note { get; set; } = string.Empty;
    /// <summary>Etichetta leggibile della coppia, A/B.</summary>
    public string Name => A + "/" + B;
}
