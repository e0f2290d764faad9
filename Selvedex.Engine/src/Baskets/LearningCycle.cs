/*
 * Runs one learning pass synchronously. It builds the dataset from the ledger as of the inputs'
 * start instant, trains only when the dataset has rows, and wraps inputs, dataset, optional
 * training and elapsed time into a CycleResult. Phase notes go through the optional progress
 * callback.
 */
using System.Diagnostics;
using Selvedex.Core.Baskets.Learning;

namespace Selvedex.Engine.Baskets;

/// <summary>
/// Una passata dell'imparare-dal-ledger: dataset -> training -> esito.
/// </summary>
public static class LearningCycle
{
    /// La nota di fase mentre si costruisce il dataset.
    public const string PhaseDataset = "dataset";

    /// La nota mentre si scrive il risultato: i passi del training hanno gia'
    /// segnalato le proprie fasi.
    public const string PhaseWriting = "scrittura";

    /// <summary>
    /// Costruisce il dataset dal ledger all'istante di avvio di
    /// <paramref name="inputs"/>, addestra se ci sono righe e restituisce il
    /// risultato con la durata della passata.
    /// </summary>
    public static CycleResult Train(
        CycleInputs inputs,
        IProgress<string>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        var sw = Stopwatch.StartNew();

        progress?.Report(PhaseDataset);
        // The token reaches both the build and the training. Nothing here catches, so an exception
        // or cancellation from either step leaves Train with no result.
        var dataset = LearningDataset.Build(inputs.LedgerDir, inputs.StartedUtc, ct);

        CycleTraining? training = dataset.Rows.Count == 0
            ? null
            : CycleTrainer.Train(
                dataset.Rows, inputs.MlMinProbability, inputs.TrainChallenger,
                phase => progress?.Report(phase), ct);

        progress?.Report(PhaseWriting);
        // The stopwatch started before the dataset build, so the duration covers both building and
        // training.
        return new CycleResult(inputs, dataset, training, sw.ElapsedMilliseconds, DateTime.UtcNow);
    }
}
