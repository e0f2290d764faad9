/*
 * Runs one weekly training cycle over the labelled ledger. The logistic champion is always
 * evaluated, the MLP challenger only on request, and calibration tables are built from the same
 * rows. The challenger is declared the winner by AUC margin alone. DatasetHash gives a short
 * fingerprint of the basket ids and labels.
 */
using Selvedex.Core.Ml;
using System.Security.Cryptography;
using System.Text;

namespace Selvedex.Core.Baskets.Learning;

/// <summary>Risultato di un ciclo di addestramento settimanale.</summary>
public sealed record CycleTraining(
    LogisticWalkForward Logistic,
    ModelReport? MlpReport,
    SmallMlp? Mlp,
    bool ChallengerWins,
    IReadOnlyList<CalibrationTables.Row> Calibration);

/// <summary>
/// Addestramento walk-forward dei modelli di apprendimento sul ledger etichettato.
/// </summary>
/// <remarks>
/// Il champion è la logistica; il challenger è la MLP. La MLP prevale solo se
/// batte la logistica di almeno <see cref="ChallengerMargin" /> di AUC.
/// </remarks>
public static class CycleTrainer
{
    /// <summary>Margine di AUC minimo perché il challenger possa prevalere (1 punto).</summary>
    public const double ChallengerMargin = 0.01;

    /// <summary>Addestra logistica, opzionalmente la MLP challenger, e le tabelle di calibrazione.</summary>
    /// <param name="rows">Ledger etichettato.</param>
    /// <param name="pMin">Soglia di probabilità usata per riportare il P&L filtrato.</param>
    /// <param name="trainChallenger">Se false la MLP non viene addestrata.</param>
    /// <param name="phase">Avanzamento opzionale, una chiamata per fase.</param>
    /// <param name="ct">Token di cancellazione.</param>
    public static CycleTraining Train(
        IReadOnlyList<LabelledBasket> rows,
        double pMin,
        bool trainChallenger,
        Action<string>? phase,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(rows);
        phase?.Invoke("logistica");
        LogisticWalkForward logistic = ModelEvaluator.EvaluateLogisticWalkForward(
            rows, pMin, ct);

        ModelReport? mlpReport = null;
        SmallMlp? mlp = null;
        if (trainChallenger)
        {
            phase?.Invoke("mlp");
            (mlpReport, mlp) = ModelEvaluator.EvaluateMlp(rows, pMin, 5, null, ct);
        }

        // Cancellation is checked once more after both models, so a cancelled cycle throws instead
        // of returning a partial result.
        ct.ThrowIfCancellationRequested();
        // Both AUCs must be finite, and the MLP must reach logistic + 0.01 inclusive: against
        // 0.620, an MLP at 0.635 wins and one at 0.625 does not. Without a trained MLP the
        // challenger never wins.
        bool challengerWins = mlp is not null && mlpReport is not null &&
            double.IsFinite(mlpReport.Auc) && double.IsFinite(logistic.Report.Auc) &&
            mlpReport.Auc >= logistic.Report.Auc + ChallengerMargin;
        return new CycleTraining(
            logistic, mlpReport, mlp, challengerWins,
            CalibrationTables.Build(rows));
    }

    /// <summary>Hash SHA-256 esadecimale del dataset etichettato (prime 16 cifre).</summary>
    public static string DatasetHash(IReadOnlyList<LabelledBasket> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        StringBuilder canonical = new();
        foreach (LabelledBasket row in rows)
        {
            // Only id and label enter the hash, in ledger order. Reordering rows or flipping one
            // label changes it; edits to other fields do not.
            canonical.Append(row.BasketId).Append(':').Append(row.Label).Append(';');
        }

        // Keeps the first 16 hex digits, 64 bits of the digest, lowercased.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical.ToString())))[..16].ToLowerInvariant();
    }
}
