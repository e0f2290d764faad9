/*
 * Turns one candidate's walk-forward report into an immutable evaluation record, then groups two
 * such evaluations (logistic and MLP) with cycle metadata and a challenger-wins flag into one
 * summary per training cycle. AucPoint stores a UTC instant and the AUC multiplied by 100 as
 * separate fields, so a chart keeps real timestamps. The only behaviour here is
 * ModelEvaluation.From. It copies report fields one to one, takes burn-in from the caller rather
 * than from the report, and rebuilds the calibration bins as a collection of its own. CycleSummary
 * requires both evaluations to be supplied together, so a cycle record always compares exactly two
 * candidates.
 */
using Selvedex.Core.Ml;

namespace Selvedex.Core.Baskets.Learning;
/// <summary>
/// Valutazione di un candidato sul tratto di holdout OOS (scaduto, non visto in training).
/// </summary>
/// <param name="Model">Tag del modello ("logistic", "mlp", eventualmente varianti).</param>
/// <param name="Rows">Righe del dataset considerate (prima del burn-in).</param>
/// <param name="BurnIn">Righe scartate per leakage embargo (<see cref="HorizonCheck"/>).</param>
/// <param name="Auc">AUC OOS eventualmente calibrata (isotonica).</param>
/// <param name="AucLow">Limite inferiore bootstrap al 95% dell'AUC OOS.</param>
/// <param name="AucHigh">Limite superiore bootstrap al 95% dell'AUC OOS.</param>
/// <param name="Brier">Brier score OOS.</param>
/// <param name="LogLoss">LogLoss OOS.</param>
/// <param name="Calibration">Bin di calibrazione isotonica holdout OOS (reliability-plot CSV).</param>
/// <param name="PnlAllUsd">PnL totale di mercato sulla holdout OOS.</param>
/// <param name="PnlFilteredUsd">PnL del sottoinsieme filtrato da <see cref="ActivationPolicy"/>.</param>
/// <param name="FilteredCount">Trade accettati dalla soglia (0 se il modello non passa mai la config).</param>
/// <param name="SharpeAll">Sharpe per-trade su tutta la holdout OOS.</param>
/// <param name="SharpeFiltered">Sharpe per-trade sul sottoinsieme filtrato.</param>
/// <param name="DsrFiltered">DSR (Bailey-Lopez de Prado 2014) sul sottoinsieme filtrato.</param>
/// <param name="PassesActivation">True iff il candidato soddisfa le soglie assolute di attivazione.</param>
/// <param name="Motivazione">Spiegazione del verdetto di attivazione.</param>
public sealed record ModelEvaluation(
    string Model,
    int Rows,
    int BurnIn,
    double Auc,
    double AucLow,
    double AucHigh,
    double Brier,
    double LogLoss,
    IReadOnlyList<CalibrationBin> Calibration,
    double PnlAllUsd,
    double PnlFilteredUsd,
    int FilteredCount,
    double SharpeAll,
    double SharpeFiltered,
    double DsrFiltered,
    bool PassesActivation,
    string Motivazione)
{
    /// <summary>
    /// Costruisce una <see cref="ModelEvaluation"/> dal report walk-forward del candidato
    /// (materializza i bin calibrazione in una lista indipendente, un <see cref="ModelReport"/> pu&#242;
    /// condividere l'array col suo <see cref="ModelReport.Predictions"/>).
    /// </summary>
    /// <param name="r">Valutazione walk-forward.</param>
    /// <param name="burnIn">Righe scartate per leakage embargo.</param>
    public static ModelEvaluation From(ModelReport r, int burnIn)
    {
        // Rejects a null report before any member is read, so the caller gets an
        // ArgumentNullException naming r instead of a failure partway through. burnIn is not
        // checked, so any int, including zero or a negative value, is stored exactly as passed.
        ArgumentNullException.ThrowIfNull(r);
        // Most fields pass through unchanged, but PnlAll and PnlFiltered are renamed to the
        // Usd-suffixed properties. Rows is taken as reported and burn-in is not subtracted from
        // it: with Rows 1000 and burnIn 50 the record holds 1000 and 50, so a consumer that wants
        // the rows actually scored must subtract the two itself. The spread expression builds a
        // new collection from r.Calibration, so later writes to the report's array do not change
        // this record's list. The bin elements themselves are the same instances, not duplicates.
        return new ModelEvaluation(
            Model: r.Model,
            Rows: r.Rows,
            BurnIn: burnIn,
            Auc: r.Auc,
            AucLow: r.AucLow,
            AucHigh: r.AucHigh,
            Brier: r.Brier,
            LogLoss: r.LogLoss,
            Calibration: [.. r.Calibration],
            PnlAllUsd: r.PnlAll,
            PnlFilteredUsd: r.PnlFiltered,
            FilteredCount: r.FilteredCount,
            SharpeAll: r.SharpeAll,
            SharpeFiltered: r.SharpeFiltered,
            DsrFiltered: r.DsrFiltered,
            PassesActivation: r.PassesActivation,
            Motivazione: r.Motivazione);
    }
}

/// <summary>
/// Riepilogo di un ciclo di training persistito come singola riga JSON-lines di
/// <c>cycles.jsonl</c>. Un record per ciclo visibile a dashboard via
/// <c>GET /api/learning/status</c>.
/// </summary>
/// <param name="Version">Numero progressivo intero = numero di run gi&#224; completati nella cartella.</param>
/// <param name="Utc">Istante UTC di completamento.</param>
/// <param name="DurationMs">Durata del ciclo in millisecondi.</param>
/// <param name="Trigger">Cosa ha innescato il ciclo: <c>scheduler</c>, <c>gap-change</c>, <c>pool-change</c>, o manuale da API.</param>
/// <param name="Rows">Righe del dataset (dopo filtro regime opzionale).</param>
/// <param name="DatasetHash">SHA(256) lowercase-hex del feature set usato.</param>
/// <param name="TrainedOnUntilUtc">Data in UTC dell'ultimo candidato totale (per il cursore scheduler); <c>null</c> se il dataset e&#768; vuoto.</param>
/// <param name="Logistic">Valutazione OOS del candidato logistico.</param>
/// <param name="Mlp">Valutazione OOS del candidato MLP.</param>
/// <param name="ChallengerWins">Vittoria del challenger MLP.</param>
public sealed record CycleSummary(
    int Version,
    DateTime Utc,
    long DurationMs,
    string Trigger,
    int Rows,
    string DatasetHash,
    DateTime? TrainedOnUntilUtc,
    ModelEvaluation Logistic,
    ModelEvaluation Mlp,
    bool ChallengerWins);

/// <summary>
/// Punto di test evolutivo del modello attivo, <c>(Utc, Auc*100)</c>
/// (serie nativa <see cref="DateTime"/> UTC, senza collasso in stringa arbitraria).
/// </summary>
public sealed record AucPoint(DateTime Utc, double Auc100);
