/*
 * Runs three engine steps: the connection check at start, rebuilding the 15-minute series, and a
 * single recovery pass after downtime. Recovery waits until every slot holding a position or a
 * pending state has fresh quotes. It then resolves orders, reconciles, warms up the series, ages
 * the held positions, and lets the decider exit or keep each basket. The outcome goes to the
 * ledger, a report, a notification and the saved state. _entriesBlocked and
 * _entriesBlockedUntilUtc are the shared gate on new entries, and the connection check can also
 * set it.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using Selvedex.Core.Baskets;
using Selvedex.Core.Baskets.Data;
using Selvedex.Core.Broker;
using Selvedex.Engine.Logging;
using Selvedex.Core.Notifications;
using Selvedex.Etoro;

namespace Selvedex.Engine.Baskets;

public sealed partial class BasketEngine : IEngine, IAsyncDisposable
{
    /// <summary>Valutazione di recupero dopo un periodo di inattività: attende quotazioni fresche,
    /// riallinea ordini e posizioni, riscalda le serie e decide per ogni basket aperto se
    /// chiuderlo o tenerlo; poi blocca le entrate per il riscaldamento.</summary>
    private async Task RunRecoveryIfDueAsync(DateTime now, CancellationToken ct)
    {
        if (!_recoveryPending)
            return;

        // Only slots with a position or a pending state can defer recovery, and one stale quote
        // among them defers the whole pass. With no such slot the pass goes ahead at once.
        if (_slots.Any(s => s.Position is not null || BasketLifecycle.IsPending(s.State))
            && !_slots.Where(s => s.Position is not null || BasketLifecycle.IsPending(s.State))
                      .All(s => QuotesFresh(s, now)))
        {
            // Throttles the warning to one every 10 minutes. For example, deferred calls at 10:00,
            // 10:05 and 10:11 log at 10:00 and 10:11.
            if (now - _recoveryDeferredWarnUtc > TimeSpan.FromMinutes(10))
            {
                _recoveryDeferredWarnUtc = now;
                Log.Warn("recupero in attesa di quotazioni fresche (mercato chiuso o feed fermo): niente di irreversibile finché non riaprono");
            }
            return;
        }

        // The flag is cleared before any work, so a failure further down never repeats recovery.
        // The catch blocks entries instead.
        _recoveryPending = false;
        var rows = new List<RecoveryRow>();
        var barsElapsed = RecoveryPlanner.BarsElapsed(_recoveryInactivity, BarInterval);

        try
        {
            // The order matters: orders are resolved and positions reconciled before warm-up and
            // evaluation, so the slots match the broker first.
            await ResolvePendingOrdersAsync(ct, true).ConfigureAwait(false);
            await ReconcileAsync(ct).ConfigureAwait(false);
            await WarmupAsync(ct).ConfigureAwait(false);

            // Adds the bars missed during downtime to each held position before any evaluation.
            // For example, 3 bars held plus 8 elapsed gives 11.
            foreach (var slot in _slots)
            {
                var held = slot.Position;
                if (held is not null && barsElapsed > 0)
                    held.BarsHeld += barsElapsed;
            }

            foreach (var slot in _slots)
            {
                var position = slot.Position;
                // Slots that are busy, have no position or lack a quote on either leg get no row,
                // and their state is left unchanged.
                if (position is null || slot.Busy || !slot.A.HasQuote || !slot.B.HasQuote)
                    continue;

                var context = await BuildContextAsync(slot, now, true, ct).ConfigureAwait(false);
                var decision = _decider.Evaluate(context);
                slot.LastDecision = decision;
                slot.LastDecisionUtc = now;
                slot.LastEvaluation = decision.Evaluation;
                rows.Add(RecoveryPlanner.ForBasket(slot.Name, slot.PositionBasketId, decision, position.BarsHeld));

                var kind = decision.Kind == DecisionKind.Exit ? "segnale_uscita" : "posizione";
                _ledger.Decision(_runId, ModeLabel, PresetLabel, _configHash, context, decision, kind,
                    slot.PositionBasketId, "valutazione di recupero dopo inattività");
                slot.AddRecent(new RecentDecision(now, kind, decision.Evaluation.Z,
                    "recupero dopo inattività: " + decision.Motivazione));

                if (decision.Kind == DecisionKind.Exit)
                {
                    Log.Warn($"[{slot.Name}] recupero: CHIUDO — {decision.Motivazione}");
                    // Uses the first reason code as the exit reason, or "exit" when the decision
                    // has none.
                    await ExecuteExitAsync(slot, context, decision, decision.Motivazione,
                        decision.ReasonCodes.FirstOrDefault() ?? "exit", ct).ConfigureAwait(false);
                }
                else
                {
                    slot.Intent = "TENUTO dopo il recupero — " + decision.Motivazione;
                    Log.Info($"[{slot.Name}] recupero: TENGO — {decision.Motivazione}");
                }
            }

            // Orphan and foreign positions from reconciliation are only reported here, never
            // closed. Positions of any other origin get no row.
            foreach (var classified in _classified)
            {
                if (classified.Origin == PositionOrigin.OrphanBot)
                    rows.Add(RecoveryPlanner.ForOrphan(classified));
                else if (classified.Origin == PositionOrigin.Foreign)
                    rows.Add(RecoveryPlanner.ForForeign(classified));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Error("recupero dopo inattività fallito: entrate bloccate finché un reset non lo chiude", ex);
            _entriesBlocked = "recupero fallito: " + ex.Message;
            return;
        }

        var summary = RecoveryPlanner.Summary(_recoveryInactivity, rows);
        WriteRecoveryReport(rows);
        _ledger.Note(_runId, "recupero_concluso", string.Empty, $"{_recoveryCause}: {summary}", w =>
        {
            w.WriteNumber("barre_trascorse", barsElapsed);
            w.WriteNumber("righe", rows.Count);
        });

        // The warm-up window starts at the evaluation time. For example, now 14:05 with
        // WarmupMinutes 30 blocks entries until 14:35.
        _entriesBlockedUntilUtc = now + TimeSpan.FromMinutes(_strategy.Recovery.WarmupMinutes);
        _entriesBlocked = string.Create(CultureInfo.InvariantCulture,
            $"riscaldamento dopo il recupero fino alle {_entriesBlockedUntilUtc:HH:mm} UTC");
        Log.Warn($"RECUPERO concluso: {summary}; entrate bloccate per {_strategy.Recovery.WarmupMinutes} minuti");
        _notifier.Notify(NotificationKind.Warning, "Recupero dopo inattività",
            string.Concat(_recoveryCause, "\n", summary, "\n",
                string.Join('\n', rows.Select(r =>
                    $"{r.Decisione} {(r.Basket.Length > 0 ? r.Basket : r.Position)} ({r.Motivo})"))));
        SaveState();
    }

    /// <summary>Verifica le chiavi eToro, misura latenza e scarto d'orologio e controlla il file STOP.</summary>
    private async Task StartupChecksAsync(CancellationToken ct)
    {
        // Without trading support it blocks entries and then throws, so the start fails instead of
        // running blind.
        if (!_feed.SupportsTrading)
        {
            _entriesBlocked = "nessuna chiave eToro: sessione in sola lettura";
            Log.Warn("nessuna chiave eToro per il conto " + (_etoro.IsDemo ? "demo" : "reale")
                     + ": il motore non può nemmeno leggere le quotazioni. Inseriscile da Impostazioni ▸ Conto.");
            throw new InvalidOperationException("Servono le chiavi eToro del conto " + (_etoro.IsDemo ? "demo" : "reale")
                + " (x-api-key e x-user-key) per leggere le quotazioni. Inseriscile da Impostazioni ▸ Conto.");
        }

        _username = await _feed.VerifyAsync(ct).ConfigureAwait(false);
        // The latency is the one recorded by the verification call just made.
        _apiLatencyMs = _feed.HttpStats().LastLatencyMs;
        _apiState = "connesso";
        var skew = _feed.ClockSkew.TotalSeconds;
        Log.Info(string.Create(CultureInfo.InvariantCulture,
            $"eToro: utente {_username}, conto {(_etoro.IsDemo ? "DEMO" : "REALE")}, latenza {_apiLatencyMs:F0} ms, scarto orologio {skew:+0.0;-0.0} s"));

        // The limit applies in both directions. For example, a skew of -4.2 s with a 3 s limit
        // blocks entries, but the engine keeps running.
        if (Math.Abs(skew) > _strategy.ClockSkewMaxSeconds)
        {
            _entriesBlocked = string.Create(CultureInfo.InvariantCulture,
                $"orologio locale sfasato di {skew:+0.0;-0.0} s rispetto al server (limite {_strategy.ClockSkewMaxSeconds} s)");
            Log.Warn(_entriesBlocked);
            _notifier.Notify(NotificationKind.Warning, "Scarto orologio", TelegramEscape(_entriesBlocked));
        }

        // The STOP file is checked only here, at start.
        if (File.Exists(_stopFile))
        {
            _killSwitched = true;
            _haltReason = "file STOP presente all'avvio";
            Log.Warn("file STOP presente: nessuna nuova entrata finché non viene rimosso");
        }
    }

    /// <summary>Riempie le serie M15 dalle barre locali e dalle candele chiuse dell'API,
    /// aggiungendo al file locale quelle più recenti.</summary>
    private async Task WarmupAsync(CancellationToken ct)
    {
        var warmup = WarmupBars;
        foreach (var series in _series.Values)
        {
            // Conversion-only symbols get no series warm-up.
            if (_conversionOnly.Contains(series.Symbol))
                continue;

            var path = Path.Combine(_marketDir, BidAskBarCsv.FileName(series.Symbol, "M15"));
            var local = BidAskBarCsv.Read(path, null, null);
            // Keeps only the newest twice-WarmupBars local bars. For example, with a warm-up of
            // 200, a file of 750 bars keeps its last 400.
            if (local.Count > warmup * 2)
                local = local[^(warmup * 2)..];
            foreach (var bar in local)
                series.Append(bar);

            var fromApi = 0;
            try
            {
                var candles = await _broker.GetCandlesAsync(series.Instrument.Id, BarInterval, 1000, ct)
                    .ConfigureAwait(false);
                // Integer division gives the index of the 15-minute bucket. At 10:07 the current
                // bucket starts at 10:00, so the still-forming 10:00 candle is dropped and the
                // 09:45 one is kept.
                var nowBucket = DateTime.UtcNow.Ticks / BarInterval.Ticks;
                var closed = candles.Where(c => c.TimeUtc.Ticks / BarInterval.Ticks < nowBucket).ToList();
                foreach (var bar in closed)
                {
                    // fromApi counts only the candles that Append accepts.
                    if (series.Append(bar))
                        fromApi++;
                }
                // Closed candles go to the local file so that later starts can read them from
                // disk.
                BidAskBarCsv.AppendNewer(path, closed);
            }
            catch (BrokerException ex)
            {
                Log.Warn($"[{series.Symbol}] candele dall'API non disponibili: {ex.Message}");
            }

            Log.Info(string.Create(CultureInfo.InvariantCulture,
                $"[{series.Symbol}] riscaldamento: {local.Count} barre locali + {fromApi} dall'API, ultima {(series.Count <= 0 ? "nessuna" : series.LastTimeUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))} UTC"));
        }
    }
}
