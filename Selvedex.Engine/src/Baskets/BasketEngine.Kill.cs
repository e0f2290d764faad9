/*
 * Flattens everything the bot holds when the kill switch fires, then settles the resulting closes.
 * KillAsync gives KillCoreAsync a fresh _collect list for the run and clears it on every exit.
 * When shutdown cancels the run, RecordInterruptedKill saves the possibly open ids into
 * _haltResidue and _haltReason before the cancellation is rethrown. PruneResidue later shrinks
 * that residue as positions leave the account. SettleFlattened and CloseAllAsync drop a position
 * from _knownPositions and the slot state only after its close is confirmed.
 */
using System.Globalization;
using Selvedex.Core.Baskets;
using Selvedex.Core.Baskets.History;
using Selvedex.Core.Broker;

namespace Selvedex.Engine.Baskets;

/// <summary>
/// Kill-switch flatten, residue tracking after a halt cut short, and warmup expiry.
/// </summary>
public sealed partial class BasketEngine
{
    /// <summary>
    /// Runs the kill-switch flatten. The settlements it produces are collected while it runs;
    /// a cancellation by shutdown records what may still be open on the account.
    /// </summary>
    private async Task<FlattenReport> KillAsync(string reason, bool includeForeign,
        CancellationToken ct, string foreignBy = "impostazione")
    {
        // A new list per run means collection always starts empty. The finally block sets it back
        // to null on success, on cancellation and on any other failure.
        _collect = new List<PendingSettlement>();
        try
        {
            return await KillCoreAsync(reason, includeForeign, foreignBy, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only a cancellation of this token is recorded as residue; any other cancellation
            // propagates untouched. The rethrow still lets the caller see the cancellation.
            RecordInterruptedKill(reason, includeForeign);
            throw;
        }
        finally
        {
            _collect = null;
        }
    }

    /// <summary>
    /// The process stops while the kill-switch is still closing positions. Whatever the engine
    /// knows it owns is journaled and written to the halt reason, so the next start does not
    /// look like a clean stop.
    /// </summary>
    private void RecordInterruptedKill(string reason, bool includeForeign)
    {
        // Ids come from every slot's legs and from owned orphans. Foreign positions are added only
        // when this flatten included them. The set drops an id found both in a slot and in the
        // classification.
        HashSet<long> ids = [];
        foreach (BasketSlot slot in _slots) ids.UnionWith(slot.LegPositionIds());
        foreach (ClassifiedPosition candidate in _classified)
        {
            if (candidate.Origin is PositionOrigin.OrphanBot
                || (includeForeign && candidate.Origin is PositionOrigin.Foreign)) ids.Add(candidate.Position.PositionId);
        }
        // Id 0 is never reported or counted; elsewhere only ids above 0 are treated as positions
        // on the account.
        ids.Remove(0);
        _haltResidue = ids.Select(ResidueRow).ToList();
        _haltReason = string.Create(CultureInfo.InvariantCulture,
            $"kill-switch ({reason}) INTERROTTO dall'arresto del motore: {ids.Count} posizioni forse ancora sul conto");
        string text = ids.Count == 0
            ? "kill-switch interrotto dall'arresto del motore: nessuna posizione del bot nota ancora aperta"
            : "kill-switch interrotto dall'arresto del motore: residuo " + string.Join(", ", ids)
              + "; al prossimo avvio verificalo e chiudilo con «chiudi i residui» o con un nuovo kill-switch";
        Logging.Log.Error(text);
        _ledger.Note(_runId, "kill_switch_interrotto", string.Empty, text,
            w => w.WriteNumber("residuo", ids.Count));
        // The state is saved after the residue and the reason are set, so the next start reads
        // them.
        SaveState();
        _notifier.Notify(Core.Notifications.NotificationKind.Error, "Kill-switch interrotto", TelegramEscape(text));
    }

    private PositionInfo ResidueRow(long id)
    {
        // An id missing from _classified still gets a row: "?" for symbol and origin, zero or
        // default for the numbers.
        ClassifiedPosition? classified = _classified.FirstOrDefault(x => x.Position.PositionId == id);
        BrokerPosition? position = classified?.Position;
        return new PositionInfo(id,
            position is null ? "?" : SymbolOf(position.InstrumentId), position?.IsBuy ?? false, position?.Units ?? 0,
            position?.OpenedUtc ?? default, position?.UnrealizedPnl ?? 0,
            classified is null ? "?" : classified.Origin is PositionOrigin.Foreign ? "esterna"
                : classified.Origin is PositionOrigin.Basket ? "basket" : "orfana-bot",
            classified?.Basket ?? string.Empty, classified?.Reason ?? "non più classificabile");
    }

    /// <summary>
    /// Best-effort close of everything the bot holds: open baskets exit, a pending basket's
    /// first leg already on the account is unwound, and every orphan is closed.
    /// </summary>
    private async Task CloseAllAsync(string reason, CancellationToken ct)
    {
        // The code is picked by substring, in any case: a reason such as "Equity stop" gives
        // equity_stop, anything else gives kill_switch.
        string code = reason.Contains("equity", StringComparison.OrdinalIgnoreCase) ? "equity_stop" : "kill_switch";
        foreach (BasketSlot slot in _slots)
        {
            // A basket whose legs do not both have a quote is not exited by this loop.
            if (slot.Position is not null && slot.A.HasQuote && slot.B.HasQuote)
            {
                BasketContext context = await BuildContextAsync(slot, DateTime.UtcNow, false, ct).ConfigureAwait(false);
                await ExecuteExitAsync(slot, context, null, reason, code, ct).ConfigureAwait(false);
            }

            // a pending basket may already hold its first leg on the account
            if (Selvedex.Core.Baskets.BasketLifecycle.IsPending(slot.State))
            {
                BasketLeg? owned = slot.Pending?.LegA;
                // Only a leg with a real position id is unwound. The slot returns to Idle only
                // when the unwind reports Closed; a failed close leaves the pending entry as it
                // was.
                if (owned is { PositionId: > 0 })
                {
                    CloseOutcome outcome = await _executor.UnwindLegAsync(
                        owned, slot.Name, slot.Pending!.BasketId, reason, ct).ConfigureAwait(false);
                    if (outcome.Closed)
                    {
                        _knownPositions.Remove(owned.PositionId);
                        RecordLoneLegClose(slot.Name, slot.Pending.BasketId, owned, outcome, code, reason, double.NaN, double.NaN,
                            PlanPresetOf(slot.Pending));
                        slot.Pending = null;
                        slot.PositionBasketId = string.Empty;
                        Transition(slot, Selvedex.Core.Baskets.BasketState.Idle);
                    }
                }
            }
        }

        // ToList copies the orphans before any close is awaited, so changes to _classified during
        // a close do not disturb the loop.
        foreach (ClassifiedPosition orphan in _classified.Where(c => c.Origin is PositionOrigin.OrphanBot).ToList())
            await CloseOrphanAsync(orphan, code, reason, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Settles the closes of a flatten. A foreign position only adds its estimated P&L to the
    /// total; a bot position not held by an open basket is recorded as a lone-leg close, through
    /// its pending basket when it was that basket's first leg. Returns the foreign P&L total,
    /// the foreign positions settled and how many of them had no estimable P&L.
    /// </summary>
    private (double Pnl, int Settled, int Unknown) SettleFlattened(FlattenCloses closes, string exitReason, string why)
    {
        double pnl = 0;
        int settled = 0;
        int unknown = 0;
        foreach ((FlattenTarget target, CloseOutcome outcome) in closes.Outcomes)
        {
            // A failed close leaves the position known, classified and eligible for orphan
            // retries.
            if (!outcome.Closed) continue;
            _knownPositions.Remove(target.PositionId);
            // the position is gone: no more orphan retries and no stale classification
            _orphanAttempts.Remove(target.PositionId);
            // The classification is read before ForgetClassified removes it, because its rate,
            // units, fees and open time fill the leg.
            BrokerPosition? source = _classified.FirstOrDefault(x => x.Position.PositionId == target.PositionId)?.Position;
            ForgetClassified(target.PositionId);
            double open = source?.OpenRate ?? 0.0;
            // Units come from the target when positive, else from the classified position, else 0.
            // Without a classification the entry price is 0 and the open time is now.
            BasketLeg leg = new()
            {
                Symbol = target.Symbol, InstrumentId = target.InstrumentId, IsBuy = target.IsBuy,
                Units = target.Units > 0 ? target.Units : source?.Units ?? 0.0, EntryPrice = open,
                PositionId = target.PositionId, OpenedUtc = source?.OpenedUtc ?? DateTime.UtcNow
            };
            // Foreign positions only feed the returned totals. Estimates of 12.5 and NaN, the
            // second with no finite unrealized P&L, give Pnl 12.5, Settled 2, Unknown 1.
            if (target.Kind == "esterna")
            {
                // a foreign position is only estimated, falling back to its last unrealized P&L
                double own = EstimateLegClose(leg.Symbol, leg.IsBuy, leg.Units, leg.EntryPrice,
                    source?.Fees ?? 0.0, outcome);
                own = double.IsFinite(own) ? own : source?.UnrealizedPnl ?? double.NaN;
                settled++;
                if (double.IsFinite(own)) pnl += own; else unknown++;
                continue;
            }
            if (_slots.Any(s => s.Position is { } position && LegsOf(position).Contains(target.PositionId)))
                continue; // still held by an open basket, which settles it on its own exit
            // A position that was a pending basket's first leg closes through that basket, which
            // also resets the slot to Idle.
            BasketSlot? pendingSlot = _slots.FirstOrDefault(s => s.Pending?.LegA?.PositionId == target.PositionId);
            PendingEntry? pending = pendingSlot?.Pending;
            if (pending?.LegA is { } pendingLeg)
            {
                RecordLoneLegClose(pendingSlot!.Name, pending.BasketId, pendingLeg, outcome, exitReason, why,
                    double.NaN, double.NaN, PlanPresetOf(pending));
                pendingSlot.Pending = null;
                pendingSlot.PositionBasketId = string.Empty;
                Transition(pendingSlot, BasketState.Idle);
                continue;
            }
            // Any other bot position is recorded under its basket name, or under its symbol when
            // that name is empty.
            RecordLoneLegClose(target.Basket.Length > 0 ? target.Basket : target.Symbol, string.Empty, leg, outcome, exitReason, why, source?.Fees ?? double.NaN, source?.UnrealizedPnl ?? double.NaN, null);
        }
        return (pnl, settled, unknown);
    }

    private static IEnumerable<long> LegsOf(BasketPosition position)
        => position.A.AllPositionIds.Concat(position.B.AllPositionIds);

    /// <summary>Strips the residue and interruption notes from the halt reason.</summary>
    private void ForgetResidueInHaltReason()
    {
        // Each marker cuts the reason at its first occurrence. A marker at index 0 is ignored, so
        // the text never becomes empty. "kill-switch (x) INTERROTTO …" becomes "kill-switch (x)".
        foreach (string marker in new[] { " con RESIDUO", " INTERROTTO" })
        {
            int at = _haltReason?.IndexOf(marker, StringComparison.Ordinal) ?? -1;
            if (at > 0) _haltReason = _haltReason![..at];
        }
    }

    /// <summary>
    /// Drops from the halt residue the positions no longer on the account; once none is left,
    /// the halt reason stops mentioning a residue.
    /// </summary>
    private void PruneResidue(IReadOnlySet<long> onVenue)
    {
        // When every residue id is still on the account, nothing changes.
        List<long> gone = _haltResidue.Where(r => !onVenue.Contains(r.PositionId)).Select(r => r.PositionId).ToList();
        if (gone.Count == 0) return;
        _haltResidue = _haltResidue.Where(r => onVenue.Contains(r.PositionId)).ToList();
        Logging.Log.Info("residuo del kill-switch: le posizioni " + string.Join(", ", gone) + " non sono più sul conto"
                         + (_haltResidue.Count == 0 ? "; nessun residuo, il blocco resta fino al reset" : $"; ne restano {_haltResidue.Count}"));
        // Only the residue note is trimmed; the halt itself stays.
        if (_haltResidue.Count == 0) ForgetResidueInHaltReason();
    }

    /// <summary>
    /// Ends the warmup entry block once its deadline has passed.
    /// </summary>
    private void ExpireWarmupBlock(DateTime now)
    {
        // The deadline is cleared once reached. The block text is cleared only when it carries the
        // warmup prefix, so a block set for another reason survives; an operator's pause, which the
        // warmup text wrote over, comes back.
        if (_entriesBlockedUntilUtc is { } until && now >= until)
        {
            _entriesBlockedUntilUtc = null;
            if (_entriesBlocked?.StartsWith("riscaldamento", StringComparison.Ordinal) == true)
            {
                _entriesBlocked = _pausedByOperator ? PauseReason : null;
                Logging.Log.Info(_pausedByOperator ? "riscaldamento concluso: resta la pausa" : "riscaldamento concluso: entrate riabilitate");
            }
        }
    }
}
