/*
 * Summarises how well stored entry probabilities have matched closed-basket outcomes, as one
 * RollingPerformance snapshot. Compute cuts tails of the chronological (probability, label) list
 * with Tail and feeds them to the classification metrics. AUC and its bootstrap interval need at
 * least MinCount entries overall, while the Brier score, log loss and the two means only need a
 * non-empty tail.
 */
using Selvedex.Core.Ml;

namespace Selvedex.Core.Baskets.Learning;

/// <summary>
/// Metriche rolling del ledger etichettato per <c>state.json</c>.
/// </summary>
/// <remarks>
/// Funzione pura: deterministica, nessun I/O, stesso input → stesso output. Le
/// finestre sono "gli ultimi N basket"; meno di venti osservazioni producono NaN
/// al posto di numeri instabili. I bin di calibrazione sono 10.
/// </remarks>
public static class RollingMetrics
{
    /// <summary>Finestra principale: ultimi 100 basket.</summary>
    public const int Window = 100;

    /// <summary>Finestra lunga: ultimi 200 basket.</summary>
    public const int LongWindow = 200;

    /// <summary>Sotto questa soglia le metriche sono NaN, non numeri instabili.</summary>
    public const int MinCount = 20;

    /// <summary>
    /// Calcola la fotografia rolling del ledger.
    /// </summary>
    /// <param name="recent">(probabilità, esito) nell'ordine cronologico di chiusura.</param>
    /// <param name="history">Storico (data, AUC) del champion, cronologico.</param>
    /// <param name="lastOutcomes10">Esiti degli ultimi 10 basket chiusi.</param>
    /// <param name="seed">Seme dell'intervallo bootstrap.</param>
    public static RollingPerformance Compute(
        IReadOnlyList<(double Probability, int Label)> recent,
        IReadOnlyList<AucPoint> history,
        double lastOutcomes10,
        int seed = 42)
    {
        ArgumentNullException.ThrowIfNull(recent);
        ArgumentNullException.ThrowIfNull(history);
        int count = recent.Count;
        (double[] last100Probabilities, int[] last100Outcomes) = Tail(recent, Window);
        (double[] last200Probabilities, int[] last200Outcomes) = Tail(recent, LongWindow);
        // The gate counts all entries, and both tails come from the same list, so 20 or more
        // entries give each tail at least 20. Example: 150 entries put 100 in the Window tail and
        // all 150 in the LongWindow tail.
        double auc100 = count >= MinCount
            ? Classification.Auc(last100Probabilities, last100Outcomes) : double.NaN;
        double auc200 = count >= MinCount
            ? Classification.Auc(last200Probabilities, last200Outcomes) : double.NaN;
        double low = double.NaN;
        double high = double.NaN;
        bool computed = count >= MinCount;
        // The interval uses the Window tail and the caller's seed; below MinCount both bounds stay
        // NaN.
        if (computed)
        {
            (low, high) = ModelEvaluator.BootstrapAuc(
                last100Probabilities, last100Outcomes, LongWindow, seed);
        }

        bool nonEmpty = last100Probabilities.Length > 0;
        (double[] last10Probabilities, int[] last10Outcomes) = Tail(recent, 10);
        // Tail with 10 as its length returns at most the last ten entries, so the arrays passed
        // after lastOutcomes10, and the 10 calibration bins, cover only those entries. An empty
        // list gets an empty bin list instead.
        return new RollingPerformance(
            count,
            "entry",
            auc100,
            auc200,
            low,
            high,
            nonEmpty ? Classification.Brier(last100Probabilities, last100Outcomes) : double.NaN,
            nonEmpty ? Classification.LogLoss(last100Probabilities, last100Outcomes) : double.NaN,
            nonEmpty ? last100Outcomes.Average() : double.NaN,
            nonEmpty ? last100Probabilities.Average() : double.NaN,
            lastOutcomes10,
            last10Probabilities,
            last10Outcomes,
            history.ToArray(),
            count > 0 ? Classification.Calibration(last10Probabilities, last10Outcomes, 10) : new List<CalibrationBin>());
    }

    /// <summary>Coda dello storico di probabilità allineato agli esiti.</summary>
    static (double[] Probabilities, int[] Outcomes) Tail(
        IReadOnlyList<(double Probability, int Label)> recent, int count)
    {
        // Start of the last count entries, clamped at 0 so a short list comes back whole, in its
        // original order. Example: 150 entries and count 100 give indexes 50 to 149. An empty list
        // gives two empty arrays.
        int start = Math.Max(0, recent.Count - count);
        double[] probabilities = new double[recent.Count - start];
        int[] outcomes = new int[recent.Count - start];
        for (int index = start; index < recent.Count; index++)
        {
            probabilities[index - start] = recent[index].Probability;
            outcomes[index - start] = recent[index].Label;
        }

        return (probabilities, outcomes);
    }
}
