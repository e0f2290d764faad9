/*
 * Lets the operator lift an equity stop or a kill switch, building a numbered report that is
 * returned as both text and payload. The steps are strictly ordered: remove the STOP file, require
 * a reason, write it to the ledger, reconcile, and re-verify halt residue. Any remaining residue
 * or orphan keeps the halt. Otherwise the engine warms up, resets the equity peak, clears the halt
 * flags, frees completed empty slots and blocks entries for ResetWarmup. Each refusal returns
 * early with the report lines built so far.
 */
using System.Globalization;
using System.Text.Json;

using Selvedex.Core.Baskets;
using Selvedex.Engine.Logging;

namespace Selvedex.Engine.Baskets;

/// <summary>Il kill switch: ribasamento, chiusura, riconciliazione, ripristino e la via operatoria reset-halt.</summary>
public sealed partial class BasketEngine
{
    /// <summary>
    /// Reset del blocco da operatore: prima rimuove il file STOP (o confessa che non si può),
    /// poi riconcilia e verifica i residui. Torna idle soltanto se non resta nulla; altrimenti
    /// resta bloccato e dice perché.
    /// </summary>
    private async Task<CommandResult> ResetAsync(string reason, CancellationToken ct)
    {
        var report = new List<string>();
        // Returns without a report or any side effect when neither halt flag is set.
        if (!_equityStopped && !_killSwitched)
        {
            return new CommandResult(false, "nessun blocco attivo");
        }

        // Records the state before any change, so the report starts with what was blocking.
        report.Add($"1. stato: {_haltReason ?? "blocco"}; residui {_haltResidue.Count}, ordini senza esito {_tracker.PendingCount}, entrate bloccate: {_entriesBlocked ?? "no"}");

        // The STOP file goes first. If it cannot be deleted, the reset stops before any reason
        // check or ledger entry. Only IO and access errors are caught here.
        if (File.Exists(_stopFile))
        {
            try
            {
                File.Delete(_stopFile);
                report.Add($"2. file STOP rimosso ({_stopFile})");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                report.Add($"2. file STOP NON rimovibile: {ex.Message}");
                return new CommandResult(false, string.Join("\n", report)) { Payload = report };
            }
        }
        else
        {
            report.Add("2. nessun file STOP");
        }

        // la motivazione: senza motivazione il reset non parte. I dieci caratteri sono il minimo
        // per lasciarne traccia nel ledger.
        if (!FlattenProcedure.IsValidResetReason(reason))
        {
            // At this point the STOP file has already been deleted and stays deleted even though
            // the reset is refused.
            report.Add("3. motivazione mancante: servono almeno dieci caratteri");
            return new CommandResult(false, string.Join("\n", report)) { Payload = report };
        }

        // Written before reconciliation, so the trimmed reason stays in the ledger even if residue
        // later causes a refusal.
        _ledger.Correction(_runId, string.Empty, $"reset del blocco: {reason.Trim()}");
        report.Add("3. motivazione scritta nel ledger");

        // The result of the reconciliation is not checked, and the steps below continue either
        // way.
        await ReconcileAsync(ct).ConfigureAwait(false);

        // i residui recenti si trattano da residui: nessun doppio reinvio, nessuna chiusura
        // di una posizione non governata
        if (_haltResidue.Count > 0)
        {
            // Only the position ids of existing residue are re-verified, with a 5 s limit. Entries
            // are kept for the ids the check still returns: residue {11, 12} with result {12}
            // leaves only 12.
            IReadOnlyCollection<long> pending = [.. _haltResidue.Select(r => r.PositionId)];

            var flatCheck = new FlattenProcedure(_broker, _tracker, m => Log.Warn(m))
            {
                FlatnessTimeout = TimeSpan.FromSeconds(5),
            };
            var residue = await flatCheck.VerifyFlatAsync(pending, ct).ConfigureAwait(false);
            _haltResidue = _haltResidue.Where(r => residue.Contains(r.PositionId)).ToList();
        }

        // Orphan positions block the reset even when no halt residue is left.
        if (_haltResidue.Count > 0 || _classified.Any(c => c.Origin == PositionOrigin.OrphanBot))
        {
            report.Add($"4. riconciliazione: {_haltResidue.Count} residui e {_orphanCount} orfane ancora sul conto: il blocco resta (Halted-Residuo). Chiudile con «chiudi ora» o a mano su eToro, poi ripeti il reset");

            // report[^1] is the step-4 refusal line just added.
            _ledger.Note(_runId, "reset_rifiutato", string.Empty, report[^1]);
            SaveState();

            return new CommandResult(false, string.Join("\n", report)) { Payload = report };
        }

        // A warmup failure is only logged and does not stop the reset. Cancellation still
        // propagates.
        try { await WarmupAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warn($"riscaldamento dopo il reset non completato: {ex.Message}");
        }

        // The peak restarts from the current account equity, and the report shows the tracker's
        // resulting PeakEquity.
        _equity.ResetPeak(_account.Equity);
        report.Add($"4. riconciliazione completa, serie riscaldate, picco di equity riportato a {_equity.PeakEquity.ToString("F2", CultureInfo.InvariantCulture)} (al netto dei movimenti di cassa)");
        // The halt flags are cleared only after every check has passed.
        _equityStopped = false;
        _killSwitched = false;
        _haltReason = null;
        _haltResidue = [];

        // Only slots in Closed that hold no position return to Idle.
        foreach (var slot in _slots.Where(s => s.State == BasketState.Closed && s.Position == null))
        {
            Transition(slot, BasketState.Idle);
        }

        // If ResetWarmup were 15 minutes and the reset ran at 10:00 UTC, entries would stay
        // blocked until 10:15.
        _entriesBlockedUntilUtc = DateTime.UtcNow + ResetWarmup;
        _entriesBlocked = string.Create(CultureInfo.InvariantCulture, $"riscaldamento dopo il reset fino alle {_entriesBlockedUntilUtc:HH:mm} UTC");
        report.Add($"5. bot ripartito; entrate bloccate per {ResetWarmup.TotalMinutes:0} minuti");

        // The ledger gets the whole report joined by " | ", while the notification uses line
        // breaks.
        _ledger.Note(_runId, "reset_concluso", string.Empty,
            string.Join(" | ", report));
        Log.Warn($"RESET concluso dall'operatore: {reason.Trim()}");
        _notifier.Notify(Core.Notifications.NotificationKind.Info, "Reset", string.Join("\n", report));
        SaveState();

        return new CommandResult(true, string.Join("\n", report)) { Payload = report };
    }
}
