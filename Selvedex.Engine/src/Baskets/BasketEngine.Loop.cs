/*
 * Runs the engine's main loop and its margin guard. The loop wakes once a second and always runs
 * the same steps in order: inactivity check, heartbeat, queued commands, session roll, warmup
 * expiry, scheduled notifications and pending order resolution. It then runs the stop-file check,
 * quote polling, reconciliation and status logging, each gated by its own last-run timestamp.
 * Shared timestamps and the entry-block reason carry state between ticks. On cancellation the loop
 * saves state and reports how many baskets are still open. The margin guard compares equity to
 * used margin and can close the worst-losing basket and block or re-enable new entries.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Selvedex.Core.Baskets;
using Selvedex.Core.Notifications;
using Selvedex.Engine.Logging;

namespace Selvedex.Engine.Baskets;

public sealed partial class BasketEngine : IEngine
{
    private async Task LoopAsync(CancellationToken ct)
    {
        using PeriodicTimer timer = new(TimeSpan.FromSeconds(1));
        // The reconcile interval is fixed at 20 seconds, unlike the poll and status intervals,
        // which come from configuration.
        TimeSpan reconcileInterval = TimeSpan.FromSeconds(ReconcileSeconds);
        // Volatile write so other threads reading the flag see that the loop has started.
        Volatile.Write(ref _loopStarted, true);
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                DateTime now = DateTime.UtcNow;
                _loopTickUtc = now;
                // Poll and status intervals are re-read on every tick, so configuration changes
                // apply without a restart. Values under one second make the step run on every
                // tick.
                TimeSpan pollInterval = TimeSpan.FromSeconds(_config.Run.PollSeconds);
                TimeSpan statusInterval = TimeSpan.FromSeconds(_config.Run.StatusSeconds);

                CheckInactivityOnTick(now);
                WriteHeartbeat(now);

                // Commands are drained only when the queue has items, and the view and learning
                // are republished right away.
                if (!_commands.IsEmpty)
                {
                    await DrainCommandsAsync(ct).ConfigureAwait(false);
                    PublishLearning(now);
                    PublishView();
                }

                RollSessionIfNeeded(now);
                ExpireWarmupBlock(now);
                NotifyScheduled(now);
                await ResolvePendingOrdersAsync(ct).ConfigureAwait(false);
                // Each timestamp is updated before its awaited step. If the step throws or runs
                // long, it still waits a full interval before the next try.
                if (now - _lastStopCheckUtc >= TimeSpan.FromSeconds(5))
                {
                    _lastStopCheckUtc = now;
                    await CheckStopFileAsync(ct).ConfigureAwait(false);
                }
                if (now - _lastPollUtc >= pollInterval)
                {
                    _lastPollUtc = now;
                    await PollQuotesAsync(now, ct).ConfigureAwait(false);
                    PublishView();
                }
                await RunRecoveryIfDueAsync(now, ct).ConfigureAwait(false);
                if (now - _lastReconcileUtc >= reconcileInterval)
                {
                    _lastReconcileUtc = now;
                    await ReconcileStepAsync(now, ct).ConfigureAwait(false);
                }
                await RefreshRealizedAsync(now, ct).ConfigureAwait(false);
                LearningTick(now);
                _contextRefresher.Tick(now, ct);
                if (now - _lastStatusUtc >= statusInterval)
                {
                    _lastStatusUtc = now;
                    LogStatus();
                }

                PublishView();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Log.Info("arresto richiesto");
        }
        finally
        {
            // The finally block runs on every exit path. It saves state, writes a stopping
            // heartbeat and reports the slots that still hold a position.
            SaveState();
            WriteHeartbeat(DateTime.UtcNow, "arresto", force: true);
            _notifier.Notify(NotificationKind.Info,
                "Bot fermato",
                $"{_slots.Count(s => s.Position is not null)} basket restano aperti sul conto (closeOnShutdown = {(_config.Run.CloseOnShutdown ? "sì" : "no")})");
        }
    }

    /// <summary>
    /// Margine vicino alla margin call: al di sotto di MarginCallCloseRatio chiude subito il basket più
    /// in perdita; sotto MarginCallBlockRatio blocca le nuove entrate finché il margine rientra.
    /// </summary>
    private async Task MarginGuardAsync(CancellationToken ct)
    {
        // With no used margin, the ratio is infinity and neither threshold triggers. Example:
        // equity 1500 and used margin 1000 give 1.5, which triggers a block if the block ratio is
        // 2.0 but no close if the close ratio is 1.2.
        double ratio = _account.UsedMargin > 0 ? _account.Equity / _account.UsedMargin : double.PositiveInfinity;
        if (ratio < _strategy.Risk.MarginCallCloseRatio)
        {
            // At most one basket is closed per call. It is the in-position, non-busy basket with
            // quotes on both legs and the lowest open P&L, with a non-finite P&L ranked as 0.
            BasketSlot? worst = _slots.Where(s => s.Position is not null && s.State == BasketState.Open && !s.Busy
                    && s.A.HasQuote && s.B.HasQuote)
                .OrderBy(s => double.IsFinite(s.LastEvaluation.PnlOpenUsd) ? s.LastEvaluation.PnlOpenUsd : 0)
                .FirstOrDefault();
            if (worst is not null)
            {
                string reason = $"equity / margine usato {ratio.ToString("0.00", CultureInfo.InvariantCulture)} "
                    + $"sotto {_strategy.Risk.MarginCallCloseRatio.ToString("0.00", CultureInfo.InvariantCulture)}: "
                    + $"chiudo {worst.Name} (P&L {worst.LastEvaluation.PnlOpenUsd.ToString("+0.00;-0.00", CultureInfo.InvariantCulture)})";
                Log.Error($"MARGIN GUARD: {reason}");
                _notifier.Notify(NotificationKind.Error, "Margin guard", TelegramEscape(reason));
                _ledger.Note(_runId, "margin_guard", worst.PositionBasketId, reason, w =>
                {
                    w.WriteNumber("close_ratio", _strategy.Risk.MarginCallCloseRatio);
                });
                BasketContext ctx = await BuildContextAsync(worst,
                    DateTime.UtcNow, isBarClose: false, ct).ConfigureAwait(false);
                await ExecuteExitAsync(worst, ctx, d: null, reason, "margin_guard", ct)
                    .ConfigureAwait(false);
            }
        }
        // The block check is independent of the close check, so one call can both close a basket
        // and block entries.
        if (ratio < _strategy.Risk.MarginCallBlockRatio)
        {
            string reason = $"margine: equity / margine usato {ratio.ToString("0.00", CultureInfo.InvariantCulture)} "
                + $"sotto {_strategy.Risk.MarginCallBlockRatio.ToString("0.00", CultureInfo.InvariantCulture)}";
            // An existing block reason is never overwritten, so a block from another source stays
            // in place.
            if (_entriesBlocked is null)
            {
                _entriesBlocked = reason;
                Log.Warn($"{reason}: nuove entrate bloccate");
            }
        }
        else if (_entriesBlocked is not null && _entriesBlocked.StartsWith("margine: ", StringComparison.Ordinal))
        {
            _entriesBlocked = null;
            Log.Info("margine rientrato: entrate riabilitate");
        }
    }
}
