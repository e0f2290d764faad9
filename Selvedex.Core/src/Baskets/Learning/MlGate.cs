namespace Selvedex.Core.Baskets.Learning;

/// <summary>
/// Gate probabilistico di ingresso.
/// </summary>
public static class MlGate
{
    /// <summary>Vero se il filtro probabilistico è attivo.</summary>
    /// <param name="learningEnabled">learning.enabled nella configurazione runtime.</param>
    /// <param name="activationPassed">Esito del gate di attivazione del meta-modello.</param>
    /// <param name="pMl">Probabilità del meta-modello, oppure non finita se assente.</param>
    public static bool IsActive(bool learningEnabled, bool activationPassed, double pMl) =>
        learningEnabled && activationPassed && double.IsFinite(pMl);
}
