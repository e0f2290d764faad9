/*
 * Records for an offline learning cycle: its run status, one model's comparison report and a
 * logistic walk-forward. ModelReport turns its metrics into one invariant-culture line.
 * LogisticWalkForward pairs each basket in Ordered with the probability at the same index in P,
 * and EntryPairs keeps only the finite pairs after a burn-in.
 */
using System.Globalization;
using Selvedex.Core.Ml;

namespace Selvedex.Core.Baskets.Learning;

/// <summary>Stato dell’ultimo (o del corrente) ciclo offline.</summary>
public sealed record CycleRunStatus(bool Running, DateTime? RunningSinceUtc, string Phase, string Trigger,
    string LastError, long? LastDurationMs, string LastTrigger, DateTime? LastFinishedUtc)
{
    /// <summary>
    /// Shared starting value: not running, every time and duration null, every text field empty.
    /// </summary>
    public static readonly CycleRunStatus Idle = new(false, null, string.Empty, string.Empty, string.Empty, null, string.Empty, null);
}

/// <summary>Un modello a confronto, decifrato per il cruscotto e i post HTML: i termini
/// dell’attivazione, la verità di <see cref="ModelReport.PassesActivation"/> e <see cref="ModelReport.Motivazione"/>.</summary>
public sealed record ModelReport(string Model, int Rows, double Auc, double AucLow, double AucHigh,
    double Brier, double LogLoss, IReadOnlyList<CalibrationBin> Calibration,
    double PnlAll, double PnlFiltered, int FilteredCount,
    double SharpeAll, double SharpeFiltered, double DsrFiltered,
    bool PassesActivation, string Motivazione)
{
    /// <summary>Summary stampabile nel cruscotto e nel post:
    /// AUC puntuale con IC95, Brier, log-loss e i due P&amp;L (tutti / filtrati), il DSR dei filtrati
    /// e la verità dell’attivazione.</summary>
    public string Summary => string.Create(CultureInfo.InvariantCulture,
        $"{Model}: {Rows} basket, AUC {Auc:F3} [{AucLow:F3}; {AucHigh:F3}], Brier {Brier:F3}, "
        + $"log-loss {LogLoss:F3}; P&L tutti {PnlAll:F0} USD, filtrati ({FilteredCount}) {PnlFiltered:F0} USD, "
        + $"DSR {DsrFiltered:F2} → {(PassesActivation ? "ATTIVABILE" : "resta in ombra")}");
}

/// <summary>Il walk-forward della logistica online: il report del modello
/// montato e la P(target) fuori campione di ciascun basket.
/// <see cref="Ordered"/> e <see cref="P"/> sono compagni indice per indice.</summary>
public sealed record LogisticWalkForward(ModelReport Report, OnlineLogistic Model,
    IReadOnlyList<LabelledBasket> Ordered, IReadOnlyList<double> P)
{
    /// <summary>Coppie <c>(P, label)</c> per calibrazione e soglia, ordinate per chiusura, con burn-in
    /// esplicito; le P non finite non entrano.</summary>
    public IReadOnlyList<(double P, int Label, DateTime ClosedUtc, string BasketId)> EntryPairs(int burnIn = ModelEvaluator.BurnIn)
    {
        var pairs = new List<(double P, int Label, DateTime ClosedUtc, string BasketId)>();
        // A negative burnIn becomes zero, and the loop stops at the shorter list. The burn-in
        // counts positions in Ordered, before any sorting. Example: burnIn 30, 100 baskets and 98
        // values in P give indices 30 to 97, so at most 68 pairs.
        for (var i = Math.Max(0, burnIn); i < Ordered.Count && i < P.Count; i++)
        {
            // NaN and infinite values are skipped without notice, so fewer pairs can come back.
            if (double.IsFinite(P[i]))
                pairs.Add((P[i], Ordered[i].Label, Ordered[i].ClosedUtc, Ordered[i].BasketId));
        }
        // Puts the pairs in closing order whatever order Ordered had. List.Sort is unstable, so
        // pairs with equal ClosedUtc have no fixed order.
        pairs.Sort((a, b) => a.ClosedUtc.CompareTo(b.ClosedUtc));
        return pairs;
    }
}
