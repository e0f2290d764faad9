/*
 * Checks realized profit already saved against the broker's closed-trade history, then repairs the
 * learning state according to what was corrected. The first block runs the backfill; any failure
 * other than cancellation returns at once, so the learning state is never touched on a partial
 * result. The second block takes one of two paths. If the learner's labels are already fixed, it
 * masks the feature and replays the logistic model only when this run corrected legacy rows.
 * Otherwise, once the ledger shows legacy corrections, it writes the mask and the proceeds note
 * (each at most once), then retires the models and replays them.
 */
using System.Globalization;
using System.Text.Json;
using Selvedex.Core.Baskets;
using Selvedex.Core.Baskets.Learning;
using Selvedex.Core.Broker;
using Selvedex.Engine.Logging;

namespace Selvedex.Engine.Baskets;

/// <summary>
/// Verifica del realizzato sullo storico eToro e ritiro dei modelli addestrati su etichette
/// calcolate sui proceeds della chiusura (margine restituito + profitto) invece che sul P&amp;L.
/// </summary>
public sealed partial class BasketEngine
{
    /// <summary>
    /// Corregge i realizzati salvati col P&amp;L sbagliato e, se le etichette erano sbagliate,
    /// maschera lastNOutcomes e ritira i modelli addestrati su quelle. Se qualcosa non riesce
    /// riprova al prossimo avvio.
    /// </summary>
    private async Task BackfillRealizedAsync(CancellationToken ct)
    {
        // Declared outside the try so the second block can read it; it is always assigned there,
        // because the catch returns.
        BackfillReport report;
        try
        {
            // Symbols missing from _series map to instrument id 0; progress messages go to
            // Log.Info.
            report = await new RealizedBackfill(_ledger,
                async (from, token) => await _broker.GetClosedTradesAsync(from, token).ConfigureAwait(false),
                _runId,
                ModeLabel,
                symbol => _series.TryGetValue(symbol, out var found) ? found.Instrument.Id : 0,
                message => Log.Info(message)).RunAsync(DateTime.UtcNow, ct).ConfigureAwait(false);
            // Warns only when something was corrected or could not be verified; a run with neither
            // logs only through the Info callback.
            if (report.Corrected + report.Unverifiable > 0)
            {
                Log.Warn($"verifica del realizzato: {report.Describe()} " +
                         "(righe di baskets.csv corrette con righe «correzione» in decisions.jsonl; il file non viene toccato)");
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Log.Warn($"verifica del realizzato non eseguita ({exception.Message}): riprovo al prossimo avvio");
            return;
        }

        try
        {
            Learner.Reseed();
            var now = DateTime.UtcNow;
            // Ledger key for the lastNOutcomes feature, used both to write the mask and to check
            // whether one exists.
            var masked = LearningFeatures.Names[LearningFeatures.LastOutcomesIndex];
            // With labels already fixed, only rows corrected in this run matter: when
            // CorrectedLegacy is 0 nothing is written and the method returns.
            if (Learner.LabelsFixed)
            {
                if (report.CorrectedLegacy > 0)
                {
                    _ledger.FeatureUnreliable(
                        _runId,
                        masked,
                        LearningFeatures.LastOutcomesIndex,
                        now,
                        string.Create(CultureInfo.InvariantCulture, $"lastNOutcomes calcolata fino a questo momento anche con {report.CorrectedLegacy} " +
                                                                    $"etichette sbagliate del conto {(_mode.IsLive() ? "reale" : "demo")} " +
                                                                    $"(P&L = proceeds della chiusura), corrette solo ora: nel dataset vale 0,5, il valore neutro"));
                    Learner.ReplayLogistic(
                        now,
                        string.Create(CultureInfo.InvariantCulture, $"{report.CorrectedLegacy} etichette 4.0.0-5.0.0 del conto " +
                                                                    $"{(_mode.IsLive() ? "reale" : "demo")} " +
                                                                    $"corrette dallo storico eToro: logistica rifatta sulle etichette corrette"));
                    _versions.Bump(Section.Learning);
                }

                // Returns on both sub-branches, so the retire-and-replay path below never runs
                // once labels are fixed.
                return;
            }

            // Reads the ledger rather than this run's report, so corrections written on an earlier
            // start still lead to retirement here.
            if (!RealizedBackfill.LegacyRowsWereCorrected(_ledger))
            {
                return;
            }

            // DateTime.MinValue means no mask has been recorded for this feature; checking first
            // avoids writing a second mask on a later start.
            if (_ledger.ReadFeatureMaskUntil(masked) == DateTime.MinValue)
            {
                _ledger.FeatureUnreliable(
                    _runId,
                    masked,
                    LearningFeatures.LastOutcomesIndex,
                    now,
                    "lastNOutcomes calcolata da etichette sbagliate (P&L = proceeds della chiusura) in ogni riga di valutazione fino a " +
                    "questo momento: nel dataset vale 0,5, il valore neutro");
            }

            // Skipped when a correction of kind pnl_note_proceeds already exists in the ledger, so
            // the range note is written only once.
            if (!_ledger.HasCorrectionOfKind("pnl_note_proceeds"))
            {
                _ledger.ProceedsNotesRange(
                    _runId,
                    new DateTime(2026, 9, 16, 0, 0, 0, DateTimeKind.Utc),
                    now,
                    "fino a qui i campi pnl delle note leg_risk_unwind, orfana_chiusa e kill_switch_concluso e i testi «netto … USD» " +
                    "delle righe uscita e residuo_chiuso sono i proceeds della chiusura (margine restituito + profitto), non il P&L: " +
                    "il realizzato vero è nelle correzioni pnl_realizzato");
            }

            Learner.RetireAndReplay(now, "etichette dei basket 4.0.0-5.0.0 calcolate sui proceeds della chiusura: modelli ritirati, logistica rifatta sulle etichette corrette dallo storico eToro, bandit dal prior");
            _versions.Bump(Section.Learning);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Log.Warn($"ritiro dei modelli addestrati sulle etichette sbagliate non riuscito ({exception.Message}): riprovo al prossimo avvio");
        }
    }
}
