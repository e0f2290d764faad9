namespace Selvedex.Engine.Baskets;

/// <summary>
/// Gli input di uno <see cref="LearningCycle"/>, congelati nell'istante in cui
/// si e' avviato. Una istantanea, non un riferimento.
/// </summary>
/// <param name="DataDir">La radice dati scelta.</param>
/// <param name="KnowledgeDir">La directory di conoscenza.</param>
/// <param name="MlMinProbability">La probabilita' minima passata
/// all'addestramento.</param>
/// <param name="TrainChallenger">Se addestrare anche lo sfidante, oltre al
/// champion.</param>
/// <param name="Trigger">Chi ha avviato la passata.</param>
/// <param name="StartedUtc">Istante di avvio, UTC. Il dataset si costruisce
/// su di esso, e non sull'ora corrente mentre la passata lavora.</param>
public sealed record CycleInputs(
    string DataDir, string KnowledgeDir,
    double MlMinProbability, bool TrainChallenger,
    string Trigger, DateTime StartedUtc)
{
    /// La directory del ledger sotto la radice dati scelta: <c>&lt;root&gt;/ledger</c>.
    /// Derivata, non memorizzata.
    public string LedgerDir => Path.Combine(DataDir, "ledger");
}
