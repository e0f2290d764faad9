/*
 * Aligns the engine's basket slots with the broker's position list at the start of a cycle, and
 * returns false only when that list cannot be fetched. The fetched ids drive every later step. Ids
 * that vanished since the last cycle feed closed P&L into the account refresh. Slot legs are
 * checked for presence, and pending orders and opened positions are mapped to baskets. Everything
 * left is classified as orphan or foreign. The last-seen id set, the reported-orphan and foreign
 * sets, and the unreconciled timer persist across cycles, so warnings fire once per position or on
 * a throttle instead of every cycle.
 */
using System.Globalization;
using Selvedex.Core.Baskets;
using Selvedex.Core.Broker;
using Selvedex.Core.Notifications;
using Selvedex.Engine.Logging;

namespace Selvedex.Engine.Baskets;

public sealed partial class BasketEngine
{
    /// <summary>Reconcile del conto: allinea lo stato del motore a quello che il broker dice,
    /// *prima* di ogni decisione e di ogni ordine del ciclo.
    /// Riallineamenti (tutti idempotenti, sanano uno stato rimasto aperto da un riavvio):
    ///  - basket con entrambe le gambe sparite dal conto: chiusura subita registrata,
    ///  - una gamba A sparita mentre attende la B annulla l'ingresso,
    ///  - basket Open con una gamba sparita: il superstite è chiuso subito con motivo
    ///    leg_risk, via exit idempotente,
    ///  - posizioni sul conto di strumenti del basket ma non riferibili a nessun basket noto:
    ///    orfane — adottate e chiuse se OrphanPolicy.Close (default),
    ///    altrimenti segnalate e lasciate in attesa della bonifica,
    ///  - posizioni sul conto non del basket: estere, si lasciano in pace.</summary>
    private async Task<bool> ReconcileAsync(CancellationToken ct)
    {
        IReadOnlyList<BrokerPosition> positions;
        try
        {
            positions = await _broker.GetPositionsAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation propagates, but any other failure is published on the positions view
            // and its section version is bumped so readers see the problem; no slot is touched
            // this cycle.
            Log.Warn($"riconciliazione non riuscita: {ex.Message}");
            _positionsView = _positionsView with { Problem = $"riconciliazione non riuscita: {ex.Message}" };
            _versions.Bump(Section.Positions);
            return false;
        }
        var onVenue = new HashSet<long>(positions.Select(p => p.PositionId));

        // Posizioni viste al ciclo precedente e ora sparite: il loro P&L chiuso entra nel conto.
        var vanished = _lastPositionIds.Where(id => !onVenue.Contains(id)).ToList();
        // The vanished list has already been captured, so replacing the set here makes the next
        // cycle compare against the current positions.
        _lastPositionIds = onVenue;
        PruneResidue(onVenue);
        var closedNet = await ClosedNetAsync(vanished, ct).ConfigureAwait(false);
        // Pending closed net and the unsettled list are cleared only when the refresh succeeds and
        // the closed net is finite; otherwise they stay for a later cycle.
        if (await RefreshAccountAsync(closedNet, ct, false).ConfigureAwait(false) && double.IsFinite(closedNet))
        {
            _vanishedUnsettled.Clear();
            _pendingClosedNet = 0d;
        }
        await MarginGuardAsync(ct).ConfigureAwait(false);

        // Survivors closed below are still in the list just read: they are not orphans.
        var closedNow = new HashSet<long>();
        foreach (var slot in _slots)
        {
            var position = slot.Position;
            // A slot in the middle of an operation is left alone for this cycle.
            if (position is null || slot.Busy)
                continue;
            // A leg counts as present if any of its position ids is still open, so a leg split
            // over several positions survives until its last part closes.
            var aOnVenue = position.A.AllPositionIds.Any(onVenue.Contains);
            var bOnVenue = position.B.AllPositionIds.Any(onVenue.Contains);
            if (aOnVenue && bOnVenue)
            {
                // Commissioni maturate (overnight ecc.) oltre a quelle d'ingresso.
                double fees = 0d;
                foreach (var p in positions)
                    if (position.A.AllPositionIds.Contains(p.PositionId) || position.B.AllPositionIds.Contains(p.PositionId))
                        fees += p.Fees;
                // Accrued fees are the total reported fees minus entry fees, floored at zero: 12
                // reported with entry fees 4 and 5 gives 3. A total of zero leaves the previous
                // value unchanged.
                if (fees > 0d)
                    position.AccruedFeesUsd = Math.Max(0d, fees - position.A.EntryFeesUsd - position.B.EntryFeesUsd);
                continue;
            }
            if (!aOnVenue && !bOnVenue)
            {
                Log.Warn($"[{slot.Name}] entrambe le gambe sono sparite dal conto (chiuse dal broker o a mano): registro la chiusura");
                RecordExternalClose(slot, position, "chiuso dal broker", "closed_by_broker");
                continue;
            }
            var survivor = aOnVenue ? position.A.Symbol : position.B.Symbol;
            var gone = aOnVenue ? position.B.Symbol : position.A.Symbol;
            Log.Warn($"[{slot.Name}] la gamba {gone} non è più sul conto (stop nativo o chiusura manuale): chiudo subito {survivor} (leg_risk)");
            // Without quotes on both instruments the survivor is not exited now, and the same
            // warning repeats next cycle until quotes arrive.
            if (slot.A.HasQuote && slot.B.HasQuote)
            {
                var context = await BuildContextAsync(slot, DateTime.UtcNow, false, ct).ConfigureAwait(false);
                await ExecuteExitAsync(slot, context, null, $"gamba {gone} chiusa dal broker", "leg_closed_by_broker", ct)
                    .ConfigureAwait(false);
                if (slot.Position is null) closedNow.UnionWith(position.A.AllPositionIds.Concat(position.B.AllPositionIds));
            }
        }

        foreach (var slot in _slots)
        {
            if (slot.State == BasketState.PendingB)
            {
                var legA = slot.Pending?.LegA;
                // PositionId > 0 skips a leg A that has no broker id yet, so only a leg that was
                // really opened and then disappeared cancels the entry.
                if (legA is not null && legA.PositionId > 0 && !onVenue.Contains(legA.PositionId) && !slot.Busy)
                {
                    Log.Warn($"[{slot.Name}] la gamba A in attesa della B è sparita dal conto: annullo l'ingresso; se la B verrà eseguita, sarà un'orfana e verrà chiusa");
                    // Dropping the id and the basket id keeps a late fill of leg B from being
                    // attributed to this basket, so it is classified as an orphan.
                    _knownPositions.Remove(legA.PositionId);
                    slot.Pending = null;
                    slot.PositionBasketId = string.Empty;
                    Transition(slot, BasketState.Idle);
                    SaveState();
                }
            }
        }

        var basketLegs = new Dictionary<long, string>();
        foreach (var slot in _slots)
            foreach (var id in slot.LegPositionIds())
                basketLegs[id] = slot.Name;
        // A filled hedge whose late answer waits for quotes belongs to the basket waiting for it.
        foreach (var order in _tracker.All)
            if (order.PositionId > 0 && _slots.Any(s => s.State == BasketState.PendingB && s.Pending?.ClientRefB == order.ClientRef))
                basketLegs[order.PositionId] = order.Basket;
        foreach (var order in _tracker.Pending)
        {
            // Pending orders may only match positions that no slot already claims, so one position
            // is never given to two baskets.
            var match = OrderTracker.Match(order, positions, id => basketLegs.ContainsKey(id));
            if (match is not null)
                basketLegs[match.PositionId] = order.Basket;
        }
        var opened = new Dictionary<long, string>();
        foreach (var (positionId, basket) in _tracker.OpenedPositions())
            if (!basketLegs.ContainsKey(positionId))
                opened[positionId] = basket;

        _classified = PositionClassifier.Classify(positions.Where(p => !closedNow.Contains(p.PositionId)).ToList(), basketLegs, opened, Signatures(), SymbolOf, null, 0.01);
        var orphans = _classified.Where(c => c.Origin == PositionOrigin.OrphanBot).ToList();
        var foreign = _classified.Where(c => c.Origin == PositionOrigin.Foreign).ToList();
        _orphanCount = orphans.Count;
        _foreignCount = foreign.Count;
        // The counts are stored before any orphan is closed, so they reflect the broker list as
        // fetched.
        OnPositionsClassified("");

        foreach (var c in orphans)
        {
            var bp = c.Position;
            // Add succeeds only the first time, so log, notification and ledger note happen once
            // per position id, while closing is retried every cycle under OrphanPolicy.Close.
            if (_orphanReported.Add(bp.PositionId))
            {
                Log.Warn(string.Create(CultureInfo.InvariantCulture,
                    $"GAMBA ORFANA del bot: posizione {bp.PositionId} su {SymbolOf(bp.InstrumentId)} ({(bp.IsBuy ? "long" : "short")} {bp.Units:0.##} @ {bp.OpenRate}, P&L {bp.UnrealizedPnl:+0.00;-0.00}) — {c.Reason}; {(OrphanPolicy == OrphanPolicy.Close ? "la adotto e la chiudo" : "in attesa della bonifica")}"));
                _notifier.Notify(NotificationKind.Warning, "Gamba orfana del bot",
                    TelegramEscape(string.Create(CultureInfo.InvariantCulture,
                        $"posizione {bp.PositionId} {SymbolOf(bp.InstrumentId)} {(bp.IsBuy ? "long" : "short")} {bp.Units:0.##}, P&L {bp.UnrealizedPnl:+0.00;-0.00}: {c.Reason}; {(OrphanPolicy == OrphanPolicy.Close ? "la chiudo" : "in attesa della bonifica")}")));
                _ledger.Note(_runId, "orfana_adottata", string.Empty, c.Reason, w =>
                {
                    w.WriteNumber("position_id", bp.PositionId);
                    w.WriteString("symbol", SymbolOf(bp.InstrumentId));
                    w.WriteBoolean("is_buy", bp.IsBuy);
                    w.WriteNumber("units", bp.Units);
                    w.WriteNumber("open_rate", bp.OpenRate);
                    w.WriteNumber("unrealized_pnl", bp.UnrealizedPnl);
                });
            }
            if (OrphanPolicy != OrphanPolicy.Close)
                continue;
            await CloseOrphanAsync(c, "orphan_closed", "adottata alla riconciliazione e chiusa", ct).ConfigureAwait(false);
        }

        foreach (var c in foreign)
        {
            var bp = c.Position;
            // Foreign positions are only logged, once per id, and never closed.
            if (_foreignPositions.Add(bp.PositionId))
                Log.Warn(string.Create(CultureInfo.InvariantCulture,
                    $"posizione {bp.PositionId} su {SymbolOf(bp.InstrumentId)} ({(bp.IsBuy ? "long" : "short")} {bp.Units:0.##} @ {bp.OpenRate}) è esterna: {c.Reason}; la lascio com'è"));
        }

        var positionsPnl = positions.Sum(p => p.UnrealizedPnl);
        // The tolerance is the larger of 5 and 1% of the account's open P&L. For example, an
        // account at -800 gives 8, and positions summing to -790 differ by 10, which raises a
        // problem. An account at 200 gives 5.
        var tolerance = Math.Max(5d, Math.Abs(_account.UnrealizedPnl) * 0.01);
        string? problem = null;
        if (Math.Abs(_account.UnrealizedPnl - positionsPnl) > tolerance)
            problem = string.Create(CultureInfo.InvariantCulture,
                $"P&L aperto del conto {_account.UnrealizedPnl:+0.00;-0.00} contro {positionsPnl:+0.00;-0.00} dalle posizioni");
        else if (_slots.Any(s => s.Position is not null && s.LegPositionIds().Any(id => !onVenue.Contains(id))))
            problem = "un basket aperto ha una gamba che il conto non mostra";

        if (problem is null)
        {
            if (_unreconciledSince.HasValue)
                Log.Info("posizioni riconciliate");
            _unreconciledSince = null;
            _unreconciledReason = string.Empty;
        }
        else
        {
            // ??= keeps the time of the first disagreement, so the elapsed time measures how long
            // the mismatch has lasted without a break.
            _unreconciledSince ??= DateTime.UtcNow;
            _unreconciledReason = problem;
            // After the grace period, a warning is logged only within the first 20 seconds of each
            // 300-second interval: 610 s leaves 10 and warns, 650 s leaves 50 and stays silent.
            if (DateTime.UtcNow - _unreconciledSince.Value > UnreconciledGrace
                && (DateTime.UtcNow - _unreconciledSince.Value).TotalSeconds % 300d < 20d)
                Log.Warn($"posizioni non riconciliate da {(DateTime.UtcNow - _unreconciledSince.Value).TotalSeconds:0} s: {problem}");
        }
        // An unresolved problem still returns true; only a failed position fetch returns false.
        return true;
    }
}
