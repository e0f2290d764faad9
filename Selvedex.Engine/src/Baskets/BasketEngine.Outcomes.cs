/*
 * Turns executor outcomes into basket-slot state and records. Entry results take one of three
 * paths: opened, pending or failed. Adds and exits each run under a Busy flag. CloseBasket builds
 * the outcome row and settlement, then records it now, queues it for broker history, or skips it
 * as already recorded. Every path keeps _knownPositions, the ledger and notifications in step and
 * calls SaveState after changing state. Day rollover, the status log, ordered shutdown and the
 * stop-file kill-switch share the same engine fields.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Selvedex.Core.Baskets;
using Selvedex.Core.Baskets.History;
using Selvedex.Core.Baskets.Learning;
using Selvedex.Core.Broker;
using Selvedex.Engine.Logging;

namespace Selvedex.Engine.Baskets;

/// <summary>
/// Engine dei basket.
/// </summary>
public sealed partial class BasketEngine : IEngine, IAsyncDisposable
{
    /// <summary>
    /// Handles the three possible entry results in order: both legs filled, a leg or order still
    /// pending, or not opened. Each branch ends with SaveState. A null decision marks a re-entry,
    /// which is written as a ledger note instead of a decision.
    /// </summary>
    private void ApplyEntryOutcome(BasketSlot slot, BasketContext ctx, BasketDecision? d,
        EntryOutcome outcome, string basketId)
    {
        // Only an Ok outcome that carries a position counts as opened. Ok without a position falls
        // through to the pending or failure checks below.
        if (outcome.Ok && outcome.Position is { } newPos)
        {
            slot.Position = newPos;
            slot.Pending = null;
            // Binding the basket id here is what lets later adds, exits and the learner refer to
            // this position.
            slot.PositionBasketId = basketId;
            // The learner remembers the entry only when a feature vector exists. It receives the
            // vector, slot.PMl and the explanation.
            if (slot.LastFeatures is { } vector)
                Learner.RememberEntry(basketId, vector, slot.PMl, DateTime.UtcNow, slot.Explained);
            Transition(slot, BasketState.Open);
            // All position ids of both legs are added to the known set. CloseBasket and the unwind
            // path remove them again.
            _knownPositions.UnionWith(newPos.A.AllPositionIds);
            _knownPositions.UnionWith(newPos.B.AllPositionIds);
            slot.Intent = "IN POSIZIONE — " + newPos.Describe();
            // With the two-section format "+0.0;-0.0", zero uses the positive section. So 0.4
            // prints as "+0.4", -1.2 as "-1.2" and 0 as "+0.0".
            var fills = "eseguito: A @ " + newPos.A.EntryPrice.ToString(CultureInfo.InvariantCulture)
                      + " (slippage " + outcome.SlippagePipsA.ToString("+0.0;-0.0", CultureInfo.InvariantCulture)
                      + " pip), B @ " + newPos.B.EntryPrice.ToString(CultureInfo.InvariantCulture)
                      + " (slippage " + outcome.SlippagePipsB.ToString("+0.0;-0.0", CultureInfo.InvariantCulture)
                      + " pip), latenza " + outcome.LatencyMs.ToString("F0", CultureInfo.InvariantCulture) + " ms";
            Log.Info($"[{slot.Name}] APERTO {basketId}: {newPos.Describe()}; {fills}");
            _notifier.Notify(Selvedex.Core.Notifications.NotificationKind.Alert,
                "Basket aperto: " + slot.Name, TelegramEscape(newPos.Describe() + "\n" + fills));
            // The context is copied with the new position in it, so the decision entry shows the
            // opened basket rather than the pre-entry state.
            if (d is not null)
                _ledger.Decision(_runId, ModeLabel, PresetLabel, _configHash,
                    ctx with { Position = newPos }, d, "ingresso", basketId, fills);
            else
            {
                // Il rientro non passa da una decisione: va comunque documentato nel giornale.
                var features = slot.LastFeatures;
                // Features and probability are taken into locals, so the callback writes the
                // values from the moment of entry. p_ML is written only when features exist and
                // the value is finite, rounded to 6 decimals.
                var pAtEntry = slot.PMl;
                _ledger.Note(_runId, "ingresso", basketId, newPos.Describe() + " — " + fills,
                    w =>
                    {
                        w.WriteString("basket", slot.Name);
                        if (features is not null)
                        {
                            LearningFeatures.WriteVector(w, features);
                            if (double.IsFinite(pAtEntry)) w.WriteNumber("p_ML", Math.Round(pAtEntry, 6));
                        }
                    });
            }
            SaveState();
            return;
        }

        if (outcome.IsPending && outcome.Pending is { } pending)
        {
            slot.Pending = pending;
            slot.PositionBasketId = basketId;
            // A pending second leg gets its own state, PendingB. Any other pending leg maps
            // to PendingA.
            Transition(slot, outcome.PendingLeg == PendingLeg.B ? BasketState.PendingB : BasketState.PendingA);
            // Only a leg A that already has a positive position id is registered as known.
            if (pending.LegA is { PositionId: > 0 } eventualA) _knownPositions.Add(eventualA.PositionId);
            slot.Intent = "IN ATTESA — " + outcome.Error;
            Log.Warn($"[{slot.Name}] " + slot.Intent);
            _notifier.Notify(Selvedex.Core.Notifications.NotificationKind.Alert,
                "Gamba in attesa: " + slot.Name, TelegramEscape(outcome.Error));
            _ledger.Note(_runId, "pending", basketId, outcome.Error,
                w =>
                {
                    w.WriteString("basket", slot.Name);
                    w.WriteString("leg", outcome.PendingLeg.ToString());
                    // With no pending order, the note carries an empty client_ref and order_id 0.
                    w.WriteString("client_ref", outcome.PendingOrder?.ClientRef ?? string.Empty);
                    w.WriteNumber("order_id", outcome.PendingOrder?.OrderId ?? 0);
                });
            SaveState();
            return;
        }

        // Failure path: the slot returns to Idle. The motive is "leg_risk_unwind" when a leg was
        // unwound, otherwise "rifiuto".
        slot.Pending = null;
        Transition(slot, BasketState.Idle);
        var motivo = outcome.Unwound ? "leg_risk_unwind" : "rifiuto";
        slot.Intent = "NON APERTO — " + outcome.Error;
        Log.Warn($"[{slot.Name}] " + slot.Intent);
        // La gamba richiusa dall'unwind va comunque nello storico.
        if (outcome.Unwound && outcome.UnwindClose is { Closed: true } unwindClose
            && outcome.UnwoundLeg is { } unwoundLeg)
        {
            // The unwound leg is no longer open, so it leaves the known set. It is recorded as a
            // lone-leg close, with NaN for the two values it does not know.
            _knownPositions.Remove(unwoundLeg.PositionId);
            RecordLoneLegClose(slot.Name, basketId, unwoundLeg, unwindClose, "leg_risk_unwind", outcome.Error,
                double.NaN, double.NaN, null);
        }
        // An error text containing "NON richiusa" (ordinal, case-sensitive) is treated like an
        // unwind. It raises an Error notification here and disables the basket below.
        if (outcome.Unwound || outcome.Error.Contains("NON richiusa", StringComparison.Ordinal))
            _notifier.Notify(Selvedex.Core.Notifications.NotificationKind.Error,
                "Unwind: " + slot.Name, TelegramEscape(outcome.Error));
        if (d is not null)
            _ledger.Decision(_runId, ModeLabel, PresetLabel, _configHash, ctx, d, motivo, basketId, outcome.Error);
        else
            _ledger.Note(_runId, motivo, basketId, outcome.Error, w => w.WriteString("basket", slot.Name));

        if (outcome.Unwound || outcome.Error.Contains("NON richiusa", StringComparison.Ordinal))
        {
            // Leg-risk: fermiamo prudentemente solo questo basket, non l'intera applicazione.
            slot.DisabledUntilUtc = DateTime.UtcNow.AddHours(1);
            slot.DisabledReason = "leg-risk: seconda gamba non eseguita";
            if (outcome.Error.Contains("NON richiusa", StringComparison.Ordinal))
            {
                // La posizione orfana è aperta: il basket resta protetto finché la riconciliazione
                // non la ricollega o la riesce a chiudere.
                Transition(slot, BasketState.Error);
                _entriesBlocked = "gamba orfana su " + slot.Name + ": serve una riconciliazione";
            }
        }
        SaveState();
    }

    // ── azioni ──────────────────────────────────────────────────────────────────────

    private async Task ExecuteAddAsync(BasketSlot slot, BasketContext ctx, BasketDecision d, CancellationToken ct)
    {
        // An add is silently skipped while stopping or during a switch block. It is also skipped
        // unless the slot holds a position in state Open.
        if (_stopping || _switchBlock is not null || slot.Position is null || slot.State != BasketState.Open) return;
        Transition(slot, BasketState.Adding);
        // Busy is set after the transition and cleared in finally on every path, including
        // cancellation.
        slot.Busy = true;
        try
        {
            var outcome = await _executor.AddAsync(ctx, d, ct).ConfigureAwait(false);
            // The state goes back to Open before the result is checked, whether the add
            // succeeded or not.
            Transition(slot, BasketState.Open);
            if (outcome.Ok)
            {
                // The legs' id lists are read again after the add, so any ids they now hold are
                // registered as known.
                _knownPositions.UnionWith(slot.Position.A.AllPositionIds);
                _knownPositions.UnionWith(slot.Position.B.AllPositionIds);
                Log.Info($"[{slot.Name}] AGGIUNTA eseguita: {slot.Position.Describe()}");
                _ledger.Decision(_runId, ModeLabel, PresetLabel, _configHash, ctx, d, "aggiunta",
                    slot.PositionBasketId, "eseguita");
                SaveState();
            }
            else
            {
                Log.Warn($"[{slot.Name}] aggiunta non eseguita: {outcome.Error}");
                // A failed add is still logged as a decision, with the same motive codes as a
                // failed entry.
                _ledger.Decision(_runId, ModeLabel, PresetLabel, _configHash, ctx, d,
                    outcome.Unwound ? "leg_risk_unwind" : "rifiuto", slot.PositionBasketId, outcome.Error);
                // Un'aggiunta che richiude la gamba che ha aperto è una chiusura: va registrata
                // nello storico, altrimenti il suo P&L andrebbe perso.
                if (outcome.Unwound && outcome.UnwindClose is { Closed: true } unwindAdd
                    && outcome.UnwoundLeg is { } unwoundAdd)
                    RecordLoneLegClose(slot.Name, slot.PositionBasketId, unwoundAdd, unwindAdd,
                        "leg_risk_unwind", "aggiunta richiusa: " + outcome.Error, double.NaN, double.NaN,
                        EntryPresetOf(slot.Position));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught here and propagates after finally clears Busy. Any other
            // exception is logged and the slot returns to Open.
            Log.Error($"[{slot.Name}] aggiunta fallita", ex);
            Transition(slot, BasketState.Open);
        }
        finally { slot.Busy = false; }
    }

    private async Task ExecuteExitAsync(BasketSlot slot, BasketContext ctx, BasketDecision? d, string reason,
        string reasonCode, CancellationToken ct)
    {
        var p = slot.Position;
        // Exit is allowed from Open or Error, so a basket left in Error by an incomplete
        // close can be closed again. The position is read before the await.
        if (p is null || slot.State is not (BasketState.Open or BasketState.Error)) return;
        Transition(slot, BasketState.Exiting);
        slot.Busy = true;
        try
        {
            var outcome = await _executor.CloseAsync(ctx, p, reason, ct).ConfigureAwait(false);
            if (outcome.Ok)
            {
                CloseBasket(slot, p, outcome, reasonCode, reason, ctx, d);
            }
            else
            {
                // An incomplete close keeps slot.Position, sets Error and blocks new entries
                // engine-wide until the issue is resolved.
                Transition(slot, BasketState.Error);
                _entriesBlocked = "chiusura incompleta su " + slot.Name + ": " + outcome.Error;
                slot.Intent = "ERRORE — " + outcome.Error;
                Log.Error($"[{slot.Name}] chiusura incompleta: {outcome.Error}. Nuove entrate bloccate "
                    + "finché non è risolta (riconciliazione periodica)");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Error($"[{slot.Name}] chiusura fallita", ex);
            // An exception sets Error but, unlike an incomplete close, does not set
            // _entriesBlocked.
            Transition(slot, BasketState.Error);
        }
        finally { slot.Busy = false; }
    }

    /// <summary>
    /// Derives cost and gross P&amp;L, builds the outcome row and settlement, and picks one of
    /// three paths: skip as already recorded, record now, or queue for history. It then frees the
    /// slot.
    /// </summary>
    private void CloseBasket(BasketSlot slot, BasketPosition p, ExitOutcome x, string reasonCode, string reason,
        BasketContext ctx, BasketDecision? d)
    {
        // Costo d'ingresso stimato in USD più i finanziamenti accumulati.
        var entryCost = p.EntryCostPips * ctx.PipValueUsdA * p.A.TotalUnits + p.AccruedFeesUsd;
        // Lordo: netto realizzato più commissioni d'ingresso e finanziamenti.
        var grossPnl = x.RealizedPnlUsd + p.A.EntryFeesUsd + p.B.EntryFeesUsd + p.AccruedFeesUsd;
        // Identificativi delle posizioni del basket, senza duplicati.
        var positionIds = p.A.AllPositionIds.Concat(p.B.AllPositionIds)
            .Where(id => id > 0).Distinct().ToArray();
        // The ids still unrecorded go into the row note through PositionMap.Mark and into the
        // settlement.
        var unrecorded = Unrecorded(positionIds);
        // The exit z comes from the decision when there is one, otherwise from the slot's last
        // evaluation.
        var row = new BasketOutcomeRow(slot.PositionBasketId, _runId, slot.Name, ModeLabel, EntryPresetOf(p),
            p.OpenedUtc, x.ClosedUtc, p.BuyCross, p.EntryZ, d?.Evaluation.Z ?? slot.LastEvaluation.Z,
            grossPnl, x.RealizedPnlUsd, x.PipsTotal, p.EntryCostPips, entryCost,
            x.SlippagePipsA + x.SlippagePipsB, p.Adds, p.BarsHeld, reasonCode, p.EquityAtEntry,
            slot.PMl,
            $"{reason} | ingresso: {p.EntryMotivazione} | " + PositionMap.Mark(unrecorded));
        var settled = x.PipsTotal.ToString("+0.0;-0.0", CultureInfo.InvariantCulture) + " pip, "
            + p.BarsHeld + " barre, motivo " + reasonCode + "\n" + reason;
        // VolContextAtClose runs here on every close. It adds the forecast to the volatility
        // history even when the close is later skipped as already recorded.
        var settlement = new PendingSettlement(PnlCorrectionRecord.KeyOf(row), row, unrecorded,
            x.RealizedPnlUsd, x.ClosedUtc, Learn: true, VolContextAtClose(slot),
            "Basket chiuso: " + slot.Name, settled);

        // Skipping needs at least one positive id. A close with no ids never counts as already
        // recorded and goes to the switch instead.
        if (positionIds.Length > 0 && unrecorded.Length == 0)
        {
            // Tutte le posizioni della chiusura sono già registrate: nessuna riga nuova.
            Log.Warn($"[{slot.Name}] {slot.PositionBasketId}: le posizioni {string.Join(", ", positionIds)} "
                + "sono già registrate in baskets.csv o in attesa dello storico eToro: nessuna riga nuova");
            // For a duplicate close, the learner's remembered entry is dropped so it never
            // receives an outcome.
            _learning?.Forget(slot.PositionBasketId);
        }
        else switch (x.PnlFinal)
        {
            // L'esito della chiusura è dichiarato definitivo: si registra subito.
            case true:
                // A final P&L is recorded at once with source OrderExit; anything else waits in
                // the queue for broker history.
                _settlements.RecordNow(settlement, grossPnl, x.RealizedPnlUsd, SettlementSource.OrderExit);
                break;
            default:
                EnqueueSettlement(settlement);
                break;
        }
        // Ids leave the known set on all three paths.
        foreach (var id in positionIds) _knownPositions.Remove(id);
        var pnlTxt = x.PnlFinal ? "netto " + Signed(x.RealizedPnlUsd) + " USD" : "stima " + Signed(x.RealizedPnlUsd) + " USD, in attesa dello storico eToro";
        Log.Info($"[{slot.Name}] CHIUSO {slot.PositionBasketId}: {pnlTxt}, {x.PipsTotal.ToString("+0.0;-0.0", CultureInfo.InvariantCulture)} pip, {p.BarsHeld} barre, motivo {reasonCode}");
        if (d is not null)
        {
            _ledger.Decision(_runId, ModeLabel, PresetLabel, _configHash, ctx, d, "uscita",
                slot.PositionBasketId, $"chiuso: {pnlTxt}, {x.PipsTotal.ToString("+0.0;-0.0", CultureInfo.InvariantCulture)} pip, "
                + $"slippage {(x.SlippagePipsA + x.SlippagePipsB).ToString("+0.0;-0.0", CultureInfo.InvariantCulture)} pip");
        }
        else
        {
            _ledger.Note(_runId, "uscita", slot.PositionBasketId,
                $"{reason}: {pnlTxt}, {x.PipsTotal.ToString("+0.0;-0.0", CultureInfo.InvariantCulture)} pip",
                w => w.WriteString("basket", slot.Name));
        }
        slot.Position = null;
        slot.PositionBasketId = string.Empty;
        // Passing through Closed before Idle keeps the lifecycle sequence; each Transition
        // publishes the view.
        Transition(slot, BasketState.Closed);
        Transition(slot, BasketState.Idle);
        slot.Intent = "chiuso (" + reasonCode + "): " + pnlTxt;
        SaveState();
    }

    /// <summary>
    /// Contesto di volatilità alla chiusura, dalla previsione di volatilità del basket; la
    /// previsione entra nella storia delle ultime 500 chiusure.
    /// </summary>
    private int VolContextAtClose(BasketSlot slot)
    {
        // With no volatility data the forecast is NaN. NaN is kept out of the history but still
        // passed to VolatilityContext.
        var forecast = slot.Vol.Count > 0 ? slot.Vol.Forecast() : double.NaN;
        if (double.IsFinite(forecast))
        {
            _volHistory.Add(forecast);
            // The history is capped at 500: the 501st forecast evicts the oldest one.
            if (_volHistory.Count > 500) _volHistory.RemoveAt(0);
        }
        return ThompsonBandit.VolatilityContext(forecast, _volHistory);
    }

    /// <summary>
    /// Aggiorna il bandit con l'esito regolato e registra la sua proposta, senza applicarla.
    /// </summary>
    private void Teach(SettledOutcome settled)
    {
        var now = DateTime.UtcNow;
        // The preset recorded on the row is used when it parses. Otherwise the decider's current
        // preset is used.
        var entryPreset = BasketPresets.TryParse(settled.Row.Preset, out var parsed) ? parsed : _decider.Preset.Name;
        Learner.Observe(settled.Row.BasketId, settled.Row.Label, settled.Pending.VolContext,
            entryPreset, now);
        // The proposal is only logged and published. The decider's preset is never changed here.
        var (proposed, rationale) = Learner.Propose(settled.Pending.VolContext, now);
        Log.Info($"bandit (solo proposta, non applicata): {rationale}"
            + (proposed != _decider.Preset.Name ? $" — il preset resta {PresetLabel}" : string.Empty));
        PublishLearning(now);
    }

    /// <summary>Mette in coda una chiusura in attesa dello storico, con una stima provvisoria per oggi.</summary>
    private void EnqueueSettlement(PendingSettlement settlement)
    {
        // When the queue does not accept the settlement, no provisional estimate, collection or
        // save follows.
        if (!_settlements.Enqueue(settlement)) return;
        _today.AddProvisional(settlement.Key, settlement.Ids, settlement.Estimate, settlement.ClosedUtc,
            settlement.IsLoneLeg);
        _collect?.Add(settlement);
        // Setting MinValue makes the next history poll due immediately, so the queued close gets
        // checked soon.
        _nextHistoryUtc = DateTime.MinValue;
        SaveState();
    }

    /// <summary>
    /// Non-finite values print as a dash. With three sections, 3.456 prints "+3.46", -2 prints
    /// "-2.00" and 0 prints "0.00".
    /// </summary>
    private static string Signed(double v)
        => double.IsFinite(v) ? v.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture) : "—";

    /// <summary>
    /// NaN until the account has been read at least once, which TimeUtc still at MinValue signals.
    /// </summary>
    private double NetEquityNow => _account.TimeUtc == DateTime.MinValue
        ? double.NaN : _equity.NetEquity(_account.Equity);

    /// <summary>
    /// NaN until the day's starting equity has been set to a positive value and net equity is
    /// finite.
    /// </summary>
    private double TodayEquityChange => _dayStartEquity > 0 && double.IsFinite(NetEquityNow)
        ? NetEquityNow - _dayStartEquity : double.NaN;

    private void Transition(BasketSlot slot, BasketState to)
    {
        // An unexpected transition is logged but still applied; the view is republished on every
        // call.
        if (!BasketLifecycle.CanTransition(slot.State, to))
            Log.Warn($"[{slot.Name}] transizione di stato non prevista {slot.State} → {to}");
        slot.State = to;
        PublishView();
    }

    /// <summary>
    /// Al cambio di data UTC si azzerano l'equity di partenza della giornata e il P&amp;L di oggi.
    /// </summary>
    internal void RollSessionIfNeeded(DateTime now)
    {
        // DateOnly.FromDateTime ignores the DateTime kind, so the day boundary is UTC only when
        // the caller passes a UTC time.
        var today = DateOnly.FromDateTime(now);
        if (today == _sessionDate) return;
        _sessionDate = today;
        // Il P&L di oggi riparte da zero sulle chiusure reali; l'equity di partenza sarà il
        // primo valore netto letto dal conto in questa giornata.
        _dayStartEquity = double.NaN;
        // Both values are reset to NaN; the day-start equity is filled from the next net account
        // reading.
        _lowestEquityUnexplained = double.NaN;
        _today.Roll(now);
        _nextHistoryUtc = DateTime.MinValue;
        // Resetting both timestamps makes history polling and reconciliation due again at the
        // start of the day.
        _lastReconcileUtc = DateTime.MinValue;
        Log.Info($"── nuova giornata {today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} (UTC): equity di partenza alla prossima lettura del "
            + "conto, P&L di oggi dallo storico eToro ──");
        SaveState();
    }

    /// <summary>
    /// Riga di stato del conto e dei basket, seguita da una riga per ogni basket.
    /// </summary>
    private void LogStatus()
    {
        // The P2 format shows the drawdown fraction as a percentage, so 0.0523 prints as "5.23 %"
        // under the invariant culture.
        var dd = _equity.Drawdown(_account.Equity);
        // "stima" marks today's P&L while it still includes provisional estimates.
        var today = Signed(_today.Value) + (_today.IsProvisional ? " stima" : string.Empty);
        var line =
            $"[stato] {_mode} · equity {_account.Equity.ToString("F2", CultureInfo.InvariantCulture)} "
            + $"(saldo {_account.Balance.ToString("F2", CultureInfo.InvariantCulture)}, aperto "
            + $"{_account.UnrealizedPnl.ToString("+0.00;-0.00", CultureInfo.InvariantCulture)}, oggi {today}, "
            + $"equity netta da mezzanotte {Signed(TodayEquityChange)}) · DD {dd.ToString("P2", CultureInfo.InvariantCulture)} "
            + $"dal picco {_equity.PeakEquity.ToString("F2", CultureInfo.InvariantCulture)} · "
            + $"basket aperti {_slots.Count(s => s.Position is not null)}/{_decider.Preset.MaxBaskets}, "
            + $"in attesa {_slots.Count(s => BasketLifecycle.IsPending(s.State))}, "
            + $"ordini pendenti {_tracker.PendingCount}, da regolare {_settlements.Queue.Count}, "
            + $"orfane {_orphanCount}, esterne {_foreignCount} · margine "
            + $"{_account.UsedMargin.ToString("F0", CultureInfo.InvariantCulture)}/"
            + $"{_account.Available.ToString("F0", CultureInfo.InvariantCulture)} · API {_apiState} "
            + $"{_apiLatencyMs.ToString("F0", CultureInfo.InvariantCulture)} ms";
        // Halt, entry-block and reconciliation reasons are appended only when set, so a healthy
        // engine logs a shorter line.
        if (_haltReason is not null) line += " · BLOCCO: " + _haltReason;
        if (_entriesBlocked is not null) line += " · entrate bloccate: " + _entriesBlocked;
        if (_unreconciledSince is not null) line += " · NON RICONCILIATO: " + _unreconciledReason;
        Log.Info(line);
        // Una riga per basket con z, correlazione e half-life.
        foreach (var slot in _slots)
        {
            var e = slot.LastEvaluation;
            // The name and state are padded into fixed columns. Non-finite z, ρ or half-life print
            // as a dash; unlike the account line, these numbers use the current culture.
            Log.Info($"   {slot.Name,-14} {slot.State,-8} z {(double.IsFinite(e.Z) ? e.Z.ToString("+0.00;-0.00") : "—"),6}"
                + $"  ρ {(double.IsFinite(e.RhoW) ? e.RhoW.ToString("+0.00;-0.00") : "—"),6}"
                + $"  HL {(double.IsFinite(e.HalfLife) ? e.HalfLife.ToString("0") : "—"),4}  {slot.Intent}");
        }
    }

    /// <summary>
    /// Shutdown order: commands closed, cycles cancelled and awaited for up to 5 seconds, the
    /// learning cycle aborted, then state saved. The instance lock, ledger, feed and owned context
    /// are released after that.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        CloseCommands();
        _cycles.Cancel();
        await _cycles.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
        _learning?.AbortCycle();
        SaveState();
        // Solo chi detiene il lock d'istanza spegne il collector.
        if (_instanceLock is not null)
        {
            // The learning component is disposed only while this instance holds the instance lock.
            _learning?.Dispose();
        }
        ReleaseInstanceLock();
        _ledger.Dispose();
        await _feed.DisposeAsync().ConfigureAwait(false);
        // Solo quando la sorgente di contesto è posseduta da questo motore.
        if (_ownsContext && _context is IDisposable own)
        {
            // Si concede un termine breve all'aggiornamento in corso prima di liberare le risorse.
            await Task.WhenAny(_contextRefresher.Completion, Task.Delay(TimeSpan.FromSeconds(5)))
                .ConfigureAwait(false);
            own.Dispose();
        }
    }

    // ── kill-switch ─────────────────────────────────────────────────────────────────

    private async Task CheckStopFileAsync(CancellationToken ct)
    {
        // Once the kill-switch has fired, a stop file still present does not trigger it again.
        // Closing foreign positions follows the risk setting.
        if (File.Exists(_stopFile) && !_killSwitched)
        {
            Log.Warn("file STOP trovato: KILL-SWITCH");
            await KillAsync("file STOP", _strategy.Risk.CloseForeignOnKill, ct, ForeignBySetting).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The warmup length in minutes comes straight from the recovery settings.
    /// </summary>
    private TimeSpan ResetWarmup => TimeSpan.FromMinutes(_strategy.Recovery.WarmupMinutes);

    /// <summary>
    /// Kill-switch attivo con un residuo ancora da verificare.
    /// </summary>
    private bool HaltedWithResidue => _killSwitched && _haltResidue.Count > 0;
}
