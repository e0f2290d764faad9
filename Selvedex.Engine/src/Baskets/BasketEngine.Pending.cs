/*
 * Handles opening orders whose result came in after the engine stopped waiting, and books single
 * legs closed outside a normal basket exit. A late answer is logged and noted first. It then goes
 * to the leg A or leg B handler only if the named slot is still pending on that exact client
 * reference; otherwise a filled opening leg is treated as an orphan and reconciliation is forced.
 * Lone-leg closes are estimated and queued as pending settlements, unless the position is already
 * recorded or queued. The remaining helpers feed reconciliation with cached broker history, ledger
 * signatures and position classification, sharing _knownPositions, slot fields and timestamps that
 * throttle or force rereads.
 */
using System.Globalization;
using Selvedex.Core.Baskets;
using Selvedex.Core.Baskets.History;
using Selvedex.Core.Broker;
using Selvedex.Core.Notifications;
using Selvedex.Engine.Logging;

namespace Selvedex.Engine.Baskets;

// Orders whose answer arrived late: a leg that was already settled at the server when its
// wait ran out is handled here, together with the bookkeeping of lone-leg closes.
public sealed partial class BasketEngine
{
    // A tracked order was resolved late by the order registry.
    private async Task OnOrderResolvedAsync(TrackedOrder order, OrderOutcome outcome,
                                            CancellationToken ct)
    {
        // The log line, notification and ledger note are written for every resolution before any
        // routing, so even an answer that no basket waits for leaves a trace.
        Log.Info($"registro ordini: {order.Describe()} — risolto ({outcome.Source})");
        _notifier.Notify(NotificationKind.Warning, "Ordine pendente risolto",
            TelegramEscape(order.Describe() + " (" + outcome.Source + ")"));
        _ledger.Note(_runId, "pending_risolto", order.BasketId, order.Describe(), w =>
        {
            w.WriteString("basket", order.Basket);
            w.WriteString("leg", order.Leg.ToString());
            w.WriteString("client_ref", order.ClientRef);
            w.WriteNumber("order_id", order.OrderId);
            w.WriteNumber("position_id", order.PositionId);
            w.WriteString("esito", order.Resolution.ToString());
            w.WriteString("fonte", order.Source);
        });

        // The slot is matched by name ignoring case; when none matches, both plan lookups below
        // yield null and control falls through to the orphan check.
        var slot = _slots.FirstOrDefault(s =>
            s.Name.Equals(order.Basket, StringComparison.OrdinalIgnoreCase));

        switch (order.Leg)
        {
            case OrderLeg.A:
            {
                // The plan it was sent under — the entry still waiting on this reference.
                var plan = slot?.State == BasketState.PendingA ? slot.Pending : null;
                // Matching the client reference keeps a late answer for an earlier attempt from
                // acting on a different entry now pending in the same slot.
                if (plan != null && plan.ClientRefA == order.ClientRef)
                {
                    // slot cannot be null here, because plan was read from it.
                    await HandleLegAResolvedAsync(slot!, plan, outcome, ct).ConfigureAwait(false);
                    return;
                }
                // An unmatched entry, like an unmatched hedge, continues to the orphan
                // check below.
                break;
            }
            case OrderLeg.B:
            {
                // The hedge still waiting on this reference.
                var plan = slot?.State == BasketState.PendingB ? slot.Pending : null;
                if (plan != null && plan.ClientRefB == order.ClientRef)
                {
                    await HandleLegBResolvedAsync(slot!, plan, outcome, ct).ConfigureAwait(false);
                    return;
                }
                break;
            }
        }

        // An opening order that filled with no basket waiting for it: the position is an
        // orphan leg, and the reconciliation is brought forward to close it.
        if (order.Leg is OrderLeg.A or OrderLeg.B
            && outcome.Filled && outcome.PositionId > 0 && !_knownPositions.Contains(outcome.PositionId))
        {
            // Only a fill with a positive position id that is missing from _knownPositions counts
            // as an orphan; a known id already belongs to a basket.
            Log.Warn($"registro ordini: {order.Describe()} è stato eseguito ma nessun basket "
                   + $"lo aspettava: la posizione {outcome.PositionId} è una gamba orfana del "
                   + $"bot e verrà chiusa alla riconciliazione");
            // MinValue makes the last reconciliation look as old as possible; ReconcileStepAsync
            // stamps the real time again when it runs.
            _lastReconcileUtc = DateTime.MinValue;
        }
    }

    // Leg A answered late. If filled, the hedge was never sent; decide now: B, or unwind A.
    private async Task HandleLegAResolvedAsync(BasketSlot slot, PendingEntry plan,
                                               OrderOutcome outcome, CancellationToken ct)
    {
        // Busy stays set for the whole handling and is cleared in the finally block, on early
        // returns and on exceptions alike.
        slot.Busy = true;
        try
        {
            if (!outcome.Filled)
            {
                // Rejected or cancelled a posteriori — nothing is open; try again.
                slot.Pending = null;
                // Clearing the plan and the basket id before going Idle frees the slot for a new
                // entry, and SaveState persists that.
                slot.PositionBasketId = string.Empty;
                Transition(slot, BasketState.Idle);
                slot.Intent = "NON APERTO — gamba A " + outcome.Status + ": " + outcome.Error;
                Log.Warn($"[{slot.Name}] {slot.Intent}");
                _ledger.Note(_runId, "rifiuto", plan.BasketId,
                    "gamba A risolta come " + outcome.Status + ": " + outcome.Error,
                    w => w.WriteString("basket", slot.Name));
                SaveState();
                return;
            }

            // The id is registered before the quote check, so even if this handler returns early
            // the reconciliation treats the position as the bot's own.
            if (outcome.PositionId > 0) _knownPositions.Add(outcome.PositionId);

            // Without a quote neither decider nor broker calls have anything to work with.
            if (!slot.A.HasQuote || !slot.B.HasQuote)
            {
                Log.Warn($"[{slot.Name}] gamba A eseguita ma senza quotazioni: riprovo al prossimo ciclo");
                // The filled leg is stored on the plan while the slot stays PendingA, so the
                // open position is not lost before the next attempt.
                plan.LegA = LegFromOutcome(slot, plan, outcome);
                SaveState();
                return;
            }
            var ctx = await BuildContextAsync(slot, DateTime.UtcNow, isBarClose: true, ct)
                .ConfigureAwait(false);
            // The signal is evaluated as it would be now, without this very basket counted
            // against the cap — the slot is PendingA, but as a candidate it is new.
            var fresh = _decider.Evaluate(ctx with
            {
                OpenBaskets = Math.Max(0, ctx.OpenBaskets - 1),
            });
            // Leg B is sent only if the decider still says Enter in the same direction as the plan
            // and no kill-switch, equity stop or entry block is active.
            var stillValid = fresh.Kind == DecisionKind.Enter
                          && fresh.BuyCross == plan.BuyCross
                          && !_killSwitched
                          && !_equityStopped
                          && _entriesBlocked == null;

            if (stillValid)
            {
                Log.Info($"[{slot.Name}] gamba A eseguita in ritardo e segnale ancora valido "
                       + $"(z {fresh.Evaluation.Z:+0.00;-0.00}): invio la gamba B");
                // The slot moves to Entering before the hedge is awaited; ApplyEntryOutcome
                // then sets the final state from the executor's result.
                Transition(slot, BasketState.Entering);
                var outB = await _executor.ResumeAfterAAsync(ctx, plan, outcome, ct)
                                          .ConfigureAwait(false);
                ApplyEntryOutcome(slot, ctx, fresh, outB, plan.BasketId);
                return;
            }

            // The reason is chosen in priority order: kill-switch, then equity stop, then the
            // entry-block text, and only when none applies the decider's own explanation.
            var why = _killSwitched ? "kill-switch attivo"
                    : _equityStopped ? "equity stop attivo"
                    : _entriesBlocked ?? "segnale decaduto (" + fresh.Motivazione + ")";
            Log.Warn($"[{slot.Name}] gamba A eseguita in ritardo ma {why}: la richiudo subito (leg_risk_unwind)");

            var legA = LegFromOutcome(slot, plan, outcome);
            var close = await _executor.UnwindLegAsync(legA, slot.Name, plan.BasketId,
                "leg_risk_unwind: " + why, ct).ConfigureAwait(false);
            // An estimate exists only for a successful close; otherwise it stays NaN and the
            // ledger note writes null for it.
            var estimate = close.Closed
                ? RecordLoneLegClose(slot.Name, plan.BasketId, legA, close, "leg_risk_unwind", why,
                                     preset: PlanPresetOf(plan))
                : double.NaN;
            _ledger.Note(_runId, "leg_risk_unwind", plan.BasketId,
                "gamba A eseguita in ritardo, " + why + "; "
                + (close.Closed ? $"richiusa (stima {Signed(estimate)} USD, il realizzato arriva dallo storico eToro)" : "NON richiusa: " + close.Error),
                w =>
                {
                    w.WriteString("basket", slot.Name);
                    w.WriteNumber("position_id", legA.PositionId);
                    // Rounded to cents, for example -3.456 becomes -3.46.
                    if (double.IsFinite(estimate)) w.WriteNumber("stima", Math.Round(estimate, 2));
                    else w.WriteNull("stima");
                });

            if (close.Closed)
            {
                // Out of the books: the reconciliation must not read a closed position as theft.
                _knownPositions.Remove(legA.PositionId);
                slot.Pending = null;
                slot.PositionBasketId = string.Empty;
                Transition(slot, BasketState.Idle);
                // The slot stays disabled for one hour after the unwind.
                slot.DisabledUntilUtc = DateTime.UtcNow.AddHours(1);
                slot.DisabledReason = "gamba A eseguita in ritardo e richiusa";
                slot.Intent = $"richiusa la gamba A ({why})";
            }
            else
            {
                // Could not be closed; the position is still open and unhedged. Record it so
                // the next reconciliation sees it.
                plan.LegA = legA;
                Transition(slot, BasketState.Error);
                // As the check above shows, any non-null _entriesBlocked makes later entries
                // invalid, and its text becomes the reason given for unwinding them.
                _entriesBlocked = $"gamba orfana su {slot.Name}: chiusura non riuscita ({close.Error})";
                slot.Intent = "ERRORE — gamba A non richiusa: " + close.Error;
            }
            SaveState();
        }
        finally
        {
            slot.Busy = false;
        }
    }

    // Leg B answered late: complete the basket (or unwind it) now.
    private async Task HandleLegBResolvedAsync(BasketSlot slot, PendingEntry plan,
                                               OrderOutcome outcome, CancellationToken ct)
    {
        slot.Busy = true;
        try
        {
            // Without both quotes there is no context to complete the basket against.
            if (!slot.A.HasQuote || !slot.B.HasQuote)
            {
                Log.Warn($"[{slot.Name}] gamba B risolta ma senza quotazioni: riprovo al prossimo ciclo");
                // The registry keeps the answer; ResolvePendingOrdersAsync hands it back with quotes.
                return;
            }
            // The Pending plan is not cleared here; ApplyEntryOutcome receives a null decision and
            // sets the slot's state from the executor's result alone.
            var ctx = await BuildContextAsync(slot, DateTime.UtcNow, isBarClose: false, ct)
                .ConfigureAwait(false);
            var outcomeEntry = await _executor.CompleteAfterBAsync(ctx, plan, outcome, ct)
                                              .ConfigureAwait(false);
            // A failed basket that closed leg A removed the position from the books.
            if (!outcomeEntry.Ok && plan.LegA is { } la && outcomeEntry.Unwound)
                _knownPositions.Remove(la.PositionId);
            ApplyEntryOutcome(slot, ctx, d: null, outcomeEntry, plan.BasketId);
        }
        finally
        {
            slot.Busy = false;
        }
    }

    /// <summary>
    /// Builds leg A from the fill, falling back to the planned units and quote when the outcome
    /// reports zero. For example, Units 0 with plan.UnitsA 1000 gives 1000. A default fill time
    /// becomes the current time.
    /// </summary>
    private static BasketLeg LegFromOutcome(BasketSlot slot, PendingEntry plan, OrderOutcome o)
    {
        var (buysA, _) = slot.Cross.Legs(plan.BuyCross);
        return new BasketLeg
        {
            Symbol = slot.A.Symbol,
            InstrumentId = slot.A.Instrument.Id,
            IsBuy = buysA,
            Units = o.Units > 0 ? o.Units : plan.UnitsA,
            EntryPrice = o.FillRate > 0 ? o.FillRate : plan.QuoteA,
            PositionId = o.PositionId,
            ClientRef = plan.ClientRefA,
            OpenedUtc = o.TimeUtc == default ? DateTime.UtcNow : o.TimeUtc,
            EntryFeesUsd = o.Fees,
        };
    }

    // A single leg closed outside a basket exit: its estimate is queued for settlement
    // against the broker's closed-trade history, unless the position is already recorded.
    private double RecordLoneLegClose(string basket, string basketId, BasketLeg leg, CloseOutcome close,
                                      string exitReason, string why, double feesUsd = double.NaN,
                                      double fallbackEstimate = double.NaN, string? preset = null)
    {
        // A close without a timestamp is dated now, so the row always has a closing time.
        var closedUtc = close.TimeUtc == default ? DateTime.UtcNow : close.TimeUtc;
        // A NaN feesUsd argument means the leg's own entry fees are used; if the estimate is still
        // not finite, the caller's fallback replaces it.
        var estimate = EstimateLegClose(leg.Symbol, leg.IsBuy, leg.TotalUnits, leg.EntryPrice,
            double.IsFinite(feesUsd) ? feesUsd : leg.EntryFeesUsd, close);
        if (!double.IsFinite(estimate)) estimate = fallbackEstimate;

        // The close's own position id wins; the leg's id is used only when the close reports none.
        var positionId = close.PositionId > 0 ? close.PositionId : leg.PositionId;
        // An id already in the recorded set or in the settlement queue adds no row. The estimate
        // is still returned, so callers always get a figure.
        if (positionId > 0 && IsRecorded(positionId))
        {
            Log.Info($"[{basket}] posizione {positionId} ({exitReason}) già registrata in baskets.csv "
                   + "o in attesa dello storico eToro: nessuna riga nuova");
            return estimate;
        }

        // A close with no positive id gets an empty id list and skips the duplicate check, so it
        // always queues a new row.
        var ids = positionId > 0 ? new[] { positionId } : Array.Empty<long>();
        // The preset argument wins over PresetLabel when non-empty; the description is formatted
        // with the invariant culture so decimals always use a dot.
        var row = new BasketOutcomeRow(basketId, _runId, basket, ModeLabel,
            string.IsNullOrEmpty(preset) ? PresetLabel : preset,
            leg.OpenedUtc, closedUtc, leg.IsBuy,
            double.NaN, double.NaN, estimate, estimate,
            double.NaN, double.NaN, double.NaN, double.NaN,
            0, 0, exitReason, _account.Equity, double.NaN,
            string.Create(CultureInfo.InvariantCulture,
                $"gamba singola {(leg.IsBuy ? "long" : "short")} {leg.TotalUnits:0.##} {leg.Symbol} @ {leg.EntryPrice} chiusa @ {close.CloseRate}: {why} | {PositionMap.Mark(ids)}"));
        // The settlement is keyed by PnlCorrectionRecord.KeyOf(row); the estimate travels with it
        // until the broker's history supplies the realized figure.
        EnqueueSettlement(new PendingSettlement(PnlCorrectionRecord.KeyOf(row), row, ids, estimate,
            closedUtc, false, 0, string.Empty, string.Empty));
        return estimate;
    }

    private bool IsRecorded(long positionId)
        => _recordedPositions.Contains(positionId) || _settlements.Queue.Contains(positionId);

    /// <summary>
    /// Drops non-positive ids, duplicates and already recorded ones; for example [5, 5, 0, 7] with
    /// 7 recorded gives [5].
    /// </summary>
    private long[] Unrecorded(IEnumerable<long> ids)
        => ids.Where(id => id > 0).Distinct().Where(id => !IsRecorded(id)).ToArray();

    private string PlanPresetOf(PendingEntry plan)
        => plan.Preset.Length > 0 ? plan.Preset : PresetLabel;

    // Closed trades since yesterday, or since the oldest unsettled close (up to 364 days
    // back); a reading is reused for a few seconds when it covers the same range.
    private async Task<IReadOnlyList<ClosedTrade>> ReadHistoryAsync(CancellationToken ct)
    {
        // By default the range starts at the previous UTC midnight. An unsettled close five days
        // old moves the start to that day, and anything older than 364 days is clamped to the
        // floor.
        var now = DateTime.UtcNow;
        var from = now.Date.AddDays(-1);
        if (_settlements.Queue.OldestClosedUtc is { } oldest && oldest.Date < from)
        {
            var floor = now.Date.AddDays(-364);
            from = oldest.Date > floor ? oldest.Date : floor;
        }

        // A cached reading is reused if it is under three seconds old and starts at or before the
        // requested start, since an earlier start covers the range.
        if (_historyCache is { } cache
            && now - cache.Item1 < TimeSpan.FromSeconds(3) && cache.Item2 <= from)
            return cache.Item3;

        var trades = await _broker.GetClosedTradesAsync(from, ct).ConfigureAwait(false);
        _historyCache = (now, from, trades);
        return trades;
    }

    /// <summary>
    /// Clearing the cache makes the next ReadHistoryAsync call go to the broker regardless of age.
    /// </summary>
    internal void ForgetHistoryReading() => _historyCache = null;

    private double EstimateLegClose(string symbol, bool isBuy, double units, double openRate,
                                    double feesUsd, CloseOutcome close)
    {
        // Without a broker close rate the current exit quote is used. The conversion rate comes
        // from the close when it is positive and finite, otherwise from the symbol's quote
        // currency for symbols of six or more characters, otherwise NaN.
        var closeRate = close.CloseRate > 0 ? close.CloseRate : ExitQuote(symbol, isBuy);
        var toUsd = double.IsFinite(close.ConversionRate) && close.ConversionRate > 0
            ? close.ConversionRate
            : symbol.Length >= 6
                ? PipMath.QuoteToUsd(PipMath.QuoteCurrency(symbol), MidOf) ?? double.NaN
                : double.NaN;
        return RealizedSettlement.Estimate(isBuy, close.Units > 0 ? close.Units : units, openRate,
            closeRate, toUsd, double.IsFinite(feesUsd) ? feesUsd : 0);
    }

    // The price a close would get: the bid for a long, the ask for a short.
    private double ExitQuote(string symbol, bool isBuy)
    {
        // A missing series or quote yields NaN, which then carries through the estimate.
        if (!_series.TryGetValue(symbol, out var series) || !series.HasQuote) return double.NaN;
        return isBuy ? series.Quote.Bid : series.Quote.Ask;
    }

    /// <summary>
    /// Finite estimates are summed and NaN ones counted; for example 5, NaN and -2 give (3, 1).
    /// </summary>
    private static (double Estimate, int Unknown) Sum(IEnumerable<PendingSettlement> settlements)
    {
        var total = 0.0;
        var unknown = 0;
        foreach (var s in settlements)
        {
            if (double.IsFinite(s.Estimate)) total += s.Estimate;
            else unknown++;
        }
        return (total, unknown);
    }

    private static string Describe(double estimate, int count, int unknown)
        => string.Create(CultureInfo.InvariantCulture,
            $"stima {Signed(estimate)} USD su {count} chiusure{(unknown > 0 ? $" ({unknown} senza stima)" : string.Empty)}, il realizzato arriva dallo storico eToro");

    // The realized net of the positions that left the account, read from the closed-trade
    // history; NaN while the history is unreadable or still missing some of them (for up
    // to an hour).
    private async Task<double> ClosedNetAsync(IReadOnlyCollection<long> vanished, CancellationToken ct)
    {
        // With nothing new and nothing pending, the stored net is returned without touching the
        // history.
        if (vanished.Count == 0 && _vanishedUnsettled.Count == 0) return _pendingClosedNet;
        // The one-hour clock starts only when the unsettled set goes from empty to non-empty, so
        // later additions do not restart it.
        if (_vanishedUnsettled.Count == 0) _vanishedSinceUtc = DateTime.UtcNow;
        _vanishedUnsettled.UnionWith(vanished);

        IReadOnlyList<ClosedTrade> history;
        try
        {
            history = await ReadHistoryAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warn("storico delle chiusure non letto: " + ex.Message
                   + "; nessun giudizio sui movimenti di cassa finché non risponde");
            return double.NaN;
        }

        var settled = RealizedSettlement.Of(_vanishedUnsettled, history);
        if (!settled.Complete)
        {
            // Within an hour of the first vanish an incomplete match returns NaN; after that, the
            // warning is logged and the partial net is used.
            if (DateTime.UtcNow - _vanishedSinceUtc < TimeSpan.FromHours(1)) return double.NaN;
            Log.Warn("lo storico eToro non mostra da oltre un'ora le posizioni "
                   + string.Join(", ", settled.Missing)
                   + " sparite dal conto: il saldo viene giudicato senza il loro risultato");
        }
        return settled.NetUsd + _pendingClosedNet;
    }

    /// <summary>
    /// The timestamp is set before the awaits, so a slow or failing reconciliation is not restarted
    /// immediately. The equity stop check, state save and view publish follow in that order, and
    /// the reconcile result is returned.
    /// </summary>
    private async Task<bool> ReconcileStepAsync(DateTime now, CancellationToken ct)
    {
        _lastReconcileUtc = now;
        var read = await ReconcileAsync(ct).ConfigureAwait(false);
        await CheckEquityStopAsync(ct).ConfigureAwait(false);
        SaveState();
        PublishView();
        return read;
    }

    /// <summary>
    /// True only once the unreconciled period has lasted longer than UnreconciledGrace.
    /// </summary>
    private bool IsUnreconciled
        => _unreconciledSince is { } since && DateTime.UtcNow - since > UnreconciledGrace;

    // The ledger's entry signatures of the last three days (reread every five minutes),
    // plus the opening orders the registry still tracks.
    private List<EntrySignature> Signatures()
    {
        var now = DateTime.UtcNow;
        // The timestamp is updated before the read, so a failed read is not retried until five
        // minutes later and the previous signatures stay in use.
        if (now - _signaturesUtc > TimeSpan.FromMinutes(5))
        {
            _signaturesUtc = now;
            try
            {
                _signatures = _ledger.ReadEntrySignatures(now.AddDays(-3));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Warn("firme del ledger non lette: " + ex.Message);
            }
        }

        // The cached list is copied so that adding the tracker's orders never alters it.
        var all = new List<EntrySignature>(_signatures);
        foreach (var order in _tracker.All)
        {
            if (order.Leg is OrderLeg.A or OrderLeg.B)
                all.Add(new EntrySignature(order.SentUtc, order.InstrumentId, order.Symbol, order.IsBuy,
                    order.RequestedUnits, order.Basket, "registro ordini"));
        }
        return all;
    }

    private void ForgetClassified(long positionId)
    {
        var before = _classified.Count;
        // Counts are recomputed and the event raised only when a classified entry for this
        // position was actually removed.
        _classified = _classified.Where(c => c.Position.PositionId != positionId).ToList();
        if (_classified.Count != before)
        {
            _orphanCount = _classified.Count(c => c.Origin == PositionOrigin.OrphanBot);
            _foreignCount = _classified.Count(c => c.Origin == PositionOrigin.Foreign);
            OnPositionsClassified("");
        }
    }
}
