namespace Selvedex.Core.Baskets;

/// <summary>
/// La sezione "Learning" di strategy.json.
/// </summary>
public sealed class LearningOptions
{
    /// <summary>Abilita il modulo di apprendimento.</summary>
    public bool Enabled { get; set; }

    /// <summary>Abilita il ciclo settimanale.</summary>
    public bool WeeklyCycle { get; set; }

    /// <summary>Abilita il confronto con i candidati challenger.</summary>
    public bool Challenger { get; set; }
}
