using Selvedex.Core.Baskets.Learning;

namespace Selvedex.Engine.Baskets;

/// <summary>
/// Il risultato di un ciclo, insieme alla istantanea dei suoi input. Tenere gli
/// input accanto al risultato e' cio' che rende la relazione
/// dataset -> candidato verificabile.
/// </summary>
/// <param name="Inputs">Gli input con cui la passata e' partita.</param>
/// <param name="Dataset">Il dataset da cui e' partito l'addestramento.</param>
/// <param name="Training">Addestramento e promozione. Null quando il dataset non ha
/// righe.</param>
/// <param name="DurationMs">La durata della passata, in millisecondi.</param>
/// <param name="FinishedUtc">Istante di conclusione, UTC.</param>
public sealed record CycleResult(
    CycleInputs Inputs,
    LearningDataset.Result Dataset,
    CycleTraining? Training,
    long DurationMs,
    DateTime FinishedUtc)
{
    /// La chiusura massima tra le righe di questa passata: il cursore del
    /// dataset. Derivata, non memorizzata.
    public DateTime? TrainedOnUntilUtc
        => Dataset.Rows.Count == 0 ? null : Dataset.Rows.Max(r => r.ClosedUtc);
}
