/*
 * Runs the emergency stop in a fixed order: set the halt flag and reason, cancel pending orders,
 * close the baskets, then close every leg, orphan and optionally external position still listed.
 * The combined ID set is then checked against the account and any residue is recorded. Positions
 * that fill during cancellation join the known set and the close targets. The outcome is written
 * to the ledger, the log, saved state and a notification.
 */
using Selvedex.Core.Baskets;
using Selvedex.Core.Notifications;
using Selvedex.Engine.Logging;

namespace Selvedex.Engine.Baskets;

public sealed partial class BasketEngine
{
    /// <summary>
    /// Kill-switch: blocca le entrate, annulla ogni ordine pendente, chiude la posizione di
    /// ogni gamba di basket aperta, ogni posizione orfana del bot e, con
    /// <paramref name="includeForeign"/>, ogni posizione esterna. Poi verifica che il conto
    /// sia piatto per le posizioni del bot e salva lo stato.
    /// </summary>
    private async Task<FlattenReport> KillCoreAsync(
        string reason,
        bool includeForeign = false,
        string? foreignBy = null,
        CancellationToken ct = default)
    {
        // Set before the first await, so the flag is already in place while every later step runs.
        _killSwitched = true;
        _haltReason = "kill-switch (" + reason + ")";
        // When foreignBy equals ForeignByCommand, the suffix names the command for either choice.
        // Otherwise it is non-empty only when includeForeign is true, crediting the setting.
        var origin = foreignBy == ForeignByCommand
            ? includeForeign
                ? " (anche le posizioni esterne, scelto nel comando)"
                : " (le posizioni esterne restano, scelto nel comando)"
            : includeForeign
                ? " (anche le posizioni esterne, per l'impostazione risk.closeForeignOnKill)"
                : string.Empty;
        _ledger.Note(_runId, "kill_switch_avviato", string.Empty, "kill-switch: " + reason + origin);
        Log.Warn("KILL-SWITCH (" + reason + "): blocco le entrate, annullo gli ordini pendenti, chiudo basket e orfane" + origin);

        var flatten = new FlattenProcedure(_broker, _tracker, message => Log.Warn(message));
        // Orders that filled during cancellation come back in open. They are recorded as known
        // positions so later steps treat them as the bot's.
        var (cancelled, open) = await flatten.CancelPendingAsync(ct).ConfigureAwait(false);
        foreach (var position in open) _knownPositions.Add(position.PositionId);

        await CloseAllAsync(_haltReason, ct).ConfigureAwait(false);

        // Legs still listed after CloseAllAsync become targets with InstrumentId 0. They are
        // filtered out of closing below and take part only in verification.
        var targets = new List<FlattenTarget>();
        foreach (var slot in _slots)
            foreach (var legPositionId in slot.LegPositionIds())
                targets.Add(new FlattenTarget(legPositionId, 0, slot.Name, false, 0, slot.Name, "gamba di basket non chiusa"));
        foreach (var position in _classified)
        {
            if (position.Origin == PositionOrigin.OrphanBot
                || (includeForeign && position.Origin == PositionOrigin.Foreign))
                targets.Add(new FlattenTarget(
                    position.Position.PositionId, position.Position.InstrumentId,
                    SymbolOf(position.Position.InstrumentId), position.Position.IsBuy,
                    position.Position.Units, position.Basket,
                    position.Origin == PositionOrigin.Foreign ? "esterna" : "orfana-bot"));
        }
        // Filled orders not already targeted are added as bot orphans, so no position ID appears
        // twice.
        foreach (var position in open)
            if (targets.All(t => t.PositionId != position.PositionId))
                targets.Add(new FlattenTarget(position.PositionId, position.InstrumentId,
                    SymbolOf(position.InstrumentId), position.IsBuy, position.Units, string.Empty, "orfana-bot"));

        // Only targets with a positive InstrumentId are sent to ClosePositionAsync.
        var closed = await FlattenProcedure.CloseTargetsAsync(
            targets.Where(t => t.InstrumentId > 0).ToList(), ClosePositionAsync,
            message => Log.Warn(message), ct).ConfigureAwait(false);
        var (foreignEstimate, foreignCount, foreignUnknown) = SettleFlattened(closed, "kill_switch", "kill-switch: " + reason);
        // The verified set joins every target ID with the legs the slots report now, including any
        // that CloseAllAsync left open.
        var consolidated = new HashSet<long>(targets.Select(t => t.PositionId));
        foreach (var slot in _slots) consolidated.UnionWith(slot.LegPositionIds());
        var residue = await flatten.VerifyFlatAsync(consolidated, ct).ConfigureAwait(false);

        await ReconcileAsync(ct).ConfigureAwait(false);
        // After reconciliation, any position still classified as an orphan counts as residue even
        // if verification passed it. The Contains check keeps each ID once.
        foreach (var position in _classified)
            if (position.Origin == PositionOrigin.OrphanBot && !residue.Contains(position.Position.PositionId))
                residue.Add(position.Position.PositionId);
        _haltResidue = residue.Select(ResidueRow).ToList();
        var consolidatedClean = residue.Count == 0;

        // A null _collect is treated as empty, so the bot P&L comes out with zero positions.
        var collected = _collect ?? [];
        var (botEstimate, botUnknown) = Sum(collected);
        var foreignNote = foreignCount > 0
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"; esterne chiuse {foreignCount}: stima {Signed(foreignEstimate)} USD{(foreignUnknown > 0 ? $" ({foreignUnknown} senza stima)" : string.Empty)}, fuori dal P&L del bot")
            : string.Empty;
        var summary = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{closed.Closed.Count + closed.Failed.Count} posizioni trattate oltre ai basket; P&L del bot: {Describe(botEstimate, collected.Count, botUnknown)}{foreignNote}; " +
            $"{cancelled.Count} ordini annullati, {open.Count} eseguiti nel frattempo, {_tracker.PendingCount} ancora senza esito; " +
            $"{(consolidatedClean ? "conto piatto per le posizioni del bot" : "RESIDUO: " + string.Join(", ", residue))}");
        var report = new FlattenReport(cancelled, open.Select(p => p.PositionId).ToList(), closed.Closed, residue,
            closed.RealizedKnown, consolidatedClean, summary) { UnknownPnl = closed.UnknownPnl };

        // With residue, the halt reason is rewritten with its count, for example three IDs give "3
        // posizioni ancora sul conto".
        if (!consolidatedClean)
        {
            _haltReason = "kill-switch (" + reason + ") con RESIDUO: " + residue.Count + " posizioni ancora sul conto";
            Log.Error("KILL-SWITCH: " + summary);
        }
        else Log.Warn("KILL-SWITCH concluso: " + summary);
        _ledger.Note(_runId, "kill_switch_concluso", string.Empty, summary);

        // State is saved before the alert, so the stored halt reason matches the one sent.
        SaveState();
        _notifier.Notify(NotificationKind.Warning, "Kill-switch", TelegramEscape(_haltReason + "\n" + summary));
        return report;
    }
}
