/*
 * Keeps a set of currency-basket slots moving from closed bars to broker actions, and sends timed
 * status messages alongside. OnBarClosed stores each finished bar and logs data-quality issues.
 * EvaluateAsync then skips slots that are busy, paused or lacking quotes. On bar close it feeds
 * the spread volatility, scores the learner while flat and asks the decider what to do. Entry
 * decisions run at once, or go into a list that ExecuteEntriesInOrderAsync sorts and re-checks.
 * The daily loss latch, the pending-drop fields and the 15-minute cost cache are shared state that
 * these methods read and update between calls.
 */
using System.Globalization;
using System.Text;
using Selvedex.Core.Baskets;
using Selvedex.Core.Baskets.Data;
using Selvedex.Core.Baskets.Learning;
using Selvedex.Core.Broker;
using Selvedex.Core.Notifications;
using Selvedex.Engine.Logging;

namespace Selvedex.Engine.Baskets;

public sealed partial class BasketEngine : IEngine, IAsyncDisposable
{
    // ------------------------------------------------------------------ Notifier

    /// <summary>
    /// Hourly status and daily summary notifications, independent of the evaluation.
    /// </summary>
    private void NotifyScheduled(DateTime now)
    {
        // Returns before any marker is touched, so while the notifier is inactive the hourly and
        // daily markers do not advance.
        if (!_notifier.IsActive) return;

        // Counts whole hours since DateTime's zero point, so 10:59 and 11:00 fall in neighbouring
        // buckets; a change sends one hourly message however often this runs.
        var bucket = now.Ticks / TimeSpan.TicksPerHour;
        if (_lastHourlyBucket < 0)
        {
            // Start: nothing to report on the first hour, even a restart.
            _lastHourlyBucket = bucket;
        }
        else if (bucket != _lastHourlyBucket)
        {
            // The bucket is stored before Notify, so a throwing notifier does not resend the same
            // hour on the next call.
            _lastHourlyBucket = bucket;
            _notifier.Notify(NotificationKind.Hourly, string.Create(CultureInfo.InvariantCulture, $"Stato delle {now:HH:mm} UTC"),
                TelegramReports.Hourly(Snapshot(BotState.Running, null, _startedUtc, Array.Empty<EventRow>()), _notifier.Status));
        }

        // A negative hour disables the daily summary, because the condition below requires hour >=
        // 0.
        var hour = _config.Notifications.Telegram.DailySummaryUtcHour;
        var today = DateOnly.FromDateTime(now);
        // With hour 20, a call at 20:05 marks and sends. A first call at 21:30 only marks the day,
        // so the next summary comes the following day during the 20:xx hour.
        if (hour >= 0 && now.Hour >= hour && _lastDailySummary != today)
        {
            // The day is marked before the send, so there is at most one attempt per date.
            _lastDailySummary = today;
            // Sent only within the configured hour: a later start marks the day without sending.
            if (now.Hour == hour || _lastDailySummary == default)
            {
                // Reads the whole corrected ledger on every summary and keeps only baskets whose
                // close date equals today.
                var day = _ledger.ReadBasketsCorrected().Where(r => DateOnly.FromDateTime(r.ClosedUtc) == today).ToList();
                _notifier.Notify(NotificationKind.DailySummary, string.Create(CultureInfo.InvariantCulture, $"Riepilogo del {today:dd/MM}"),
                    TelegramReports.Period("oggi", day, _equity.Drawdown(_account.Equity)));
            }
        }
    }

    // ---------------------------------------------------------------- Evaluation

    private async Task ExecuteEntriesInOrderAsync(List<(BasketSlot Slot, BasketDecision Decision)> entries, CancellationToken ct)
    {
        // The most significant shift first.
        entries.Sort((x, y) => Math.Abs(y.Decision.Evaluation.Z).CompareTo(Math.Abs(x.Decision.Evaluation.Z)));
        // Only entries after the first refresh the account, so each later entry is judged against
        // the account left by the earlier ones.
        bool first = true;
        // The sort orders by absolute z, descending: z −2.5 runs before +1.8.
        foreach (var (slot, scored) in entries)
        {
            // Re-checked just before: between computing the batch and executing
            // each entry the account is refreshed together with the basket of the previous entries.
            if (slot.State != BasketState.Idle || slot.Position is not null
                || !BasketSlotPolicy.MayExecute(slot.Enabled, DecisionKind.Enter)) continue;
            if (!first) await RefreshAccountAsync(double.NaN, ct, rebase: false).ConfigureAwait(false);
            first = false;
            // The context is rebuilt at the current time, but the model probability is the one
            // scored at bar close rather than a new score; only MlActive is recomputed.
            var ctx = await BuildContextAsync(slot, DateTime.UtcNow, isBarClose: true, ct).ConfigureAwait(false);
            ctx = ctx with { PMl = slot.PMl, MlActive = MlGate.IsActive(_strategy.Learning.Enabled, Learner.Active, slot.PMl) };
            // A second evaluation can change the outcome. A non-Enter result is recorded in the
            // ledger as "rifiuto", and the slot stays flat.
            var decision = _decider.Evaluate(ctx);
            if (decision.Kind != DecisionKind.Enter)
            {
                slot.Intent = $"NON APERTO — {decision.Motivazione}";
                Log.Warn($"[{slot.Name}] segnale (z {scored.Evaluation.Z:+0.00;-0.00}) non eseguito dopo la rilettura del conto: {decision.Motivazione}");
                _ledger.Decision(_runId, ModeLabel, PresetLabel, _configHash, ctx, decision, "rifiuto", null, "rilettura del conto prima dell'invio");
                continue;
            }
            await ExecuteEntryAsync(slot, ctx, decision, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A completed M15 bar: appended to the series and, unless the symbol serves only
    /// for conversion, saved to the market folder.
    /// </summary>
    private void OnBarClosed(SymbolSeries s, in BidAskBar bar)
    {
        // A bar that Append rejects stops everything here: no file write, no quality check and no
        // log line.
        if (!s.Append(bar)) return;
        // Conversion-only symbols are still appended to the in-memory series above; they are only
        // left out of the market files.
        if (_conversionOnly.Contains(s.Symbol)) return; // conversion only: not recorded

        // A write failure is logged and processing continues, so the quality check below still
        // runs.
        try { BidAskBarCsv.AppendNewer(Path.Combine(_marketDir, BidAskBarCsv.FileName(s.Symbol)), [bar]); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Log.Warn($"[{s.Symbol}] barra non salvata: {ex.Message}"); }

        // Reads the issue the series holds after this append.
        if (s.QualityIssue is { } issue)
        {
            Log.Warn($"[{s.Symbol}] qualità dati: {issue}");
            AppendDataQuality(s.Symbol, bar.TimeUtc, issue);
        }
        Log.Info($"[{s.Symbol}] barra {bar.TimeUtc:HH:mm} chiusa: bid {bar.BidClose} ask {bar.AskClose} ({bar.Ticks} quote)");
    }

    private void AppendDataQuality(string symbol, DateTime when, string issue)
    {
        try
        {
            // The header is written only when the file did not exist before opening. The writer
            // uses UTF-8 without a byte-order mark.
            var path = Path.Combine(_config.Run.ReportsPath, "data_quality.csv");
            Directory.CreateDirectory(_config.Run.ReportsPath);
            bool fresh = !File.Exists(path);
            using var w = new StreamWriter(path, append: true, encoding: new UTF8Encoding(false));
            if (fresh) w.WriteLine("timestamp;simbolo;barra;motivazione");
            // Semicolons in the issue become commas, so each row keeps exactly four fields.
            w.WriteLine($"{DateTime.UtcNow:O};{symbol};{when:O};{issue.Replace(';', ',')}: decisioni sospese su questa barra");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Log.Warn($"data_quality.csv non scritto: {ex.Message}"); }
    }

    private async Task EvaluateAsync(BasketSlot slot, DateTime now, bool isBarClose, CancellationToken ct,
        List<(BasketSlot Slot, BasketDecision Decision)>? entries = null)
    {
        // Busy slots and slots in a transition state are not evaluated at all, so no decision is
        // recorded for that bar.
        if (slot.Busy || slot.State is BasketState.Entering or BasketState.Adding or BasketState.Exiting ||
            BasketLifecycle.IsPending(slot.State))
        {
            if (BasketLifecycle.IsPending(slot.State))
            {
                // Names leg A for PendingA and leg B for any other pending state.
                slot.Intent = $"IN ATTESA dell'esito della gamba {(slot.State == BasketState.PendingA ? "A" : "B")} (ordine nel registro dal {slot.Pending?.DecidedUtc:HH:mm:ss} UTC)";
            }
            return;
        }

        if (slot.DisabledUntilUtc > now)
        {
            slot.Intent = $"in pausa fino alle {slot.DisabledUntilUtc:HH:mm} UTC: {slot.DisabledReason}";
            return;
        }

        // With either quote missing it returns silently and leaves the previous Intent as it was.
        if (!slot.A.HasQuote || !slot.B.HasQuote) return;

        // Only on bar close and when both series have bars: the change of the
        // log-spread between the last mid closes feeds the volatility.
        if (isBarClose && slot.A.Count > 0 && slot.B.Count > 0)
        {
            // With SignB −1, mid A 1.10 and mid B 0.90 give ln 1.10 − ln 0.90 ≈ 0.0953 + 0.1054 =
            // 0.2007.
            var logX = Math.Log(slot.A.Last.MidClose) + slot.Cross.SignB * Math.Log(slot.B.Last.MidClose);
            // While LastLogX is not finite, the first value only seeds it and no change is
            // observed.
            if (double.IsFinite(slot.LastLogX)) slot.Vol.Observe(logX - slot.LastLogX, now);
            slot.LastLogX = logX;
        }

        BasketContext ctx = await BuildContextAsync(slot, now, isBarClose, ct).ConfigureAwait(false);
        BasketDecision decision;
        try
        {
            // Scoring happens only when flat at bar close, so during a position PMl keeps the last
            // flat-bar score.
            if (isBarClose && slot.Position is null)
            {
                // The model scores the features of the closed bar before the decision.
                var eval = _decider.Compute(ctx);
                var features = LearningFeatures.From(ctx, eval, eval.Z < 0);
                var r = Learner.Score(features);
                slot.LastFeatures = features;
                slot.PMl = r.P;
                slot.Explained = r;
                slot.PMlUtc = now;
                // The score is copied into the context so that the decider below sees it.
                ctx = ctx with { PMl = slot.PMl, MlActive = MlGate.IsActive(_strategy.Learning.Enabled, Learner.Active, slot.PMl) };
            }
            decision = _decider.Evaluate(ctx);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Error($"[{slot.Name}] errore nella valutazione", ex);
            return;
        }

        // Stored on every call, intrabar included, while ledger rows and recent entries below are
        // written only at bar close.
        slot.LastDecision = decision;
        slot.LastDecisionUtc = now;
        slot.LastEvaluation = decision.Evaluation;
        if (isBarClose)
        {
            var action = decision.Kind switch
            {
                DecisionKind.Enter => "segnale_ingresso",
                DecisionKind.Exit => "segnale_uscita",
                DecisionKind.Add => "segnale_aggiunta",
                DecisionKind.Hold => "posizione",
                _ => "skip"
            };

            _ledger.Decision(_runId, ModeLabel, PresetLabel, _configHash, ctx, decision,
                action, slot.PositionBasketId.Length > 0 ? slot.PositionBasketId : null);
            slot.AddRecent(new RecentDecision(now, action, decision.Evaluation.Z, decision.Motivazione));
        }

        switch (decision.Kind)
        {
            case DecisionKind.Skip:
                slot.Intent = decision.Motivazione;
                break;

            case DecisionKind.Hold:
                slot.Intent = decision.Motivazione;
                break;

            // Intrabar Enter decisions only update Intent; execution waits for a bar close.
            case DecisionKind.Enter:
                slot.Intent = $"SEGNALE — {decision.Motivazione}";
                if (isBarClose)
                {
                    Log.Info($"[{slot.Name}] {slot.Intent}");
                    // With a list the entry is deferred for batch execution, otherwise it is sent
                    // immediately.
                    if (entries is not null) entries.Add((slot, decision));
                    else await ExecuteEntryAsync(slot, ctx, decision, ct).ConfigureAwait(false);
                }
                break;

            case DecisionKind.Add:
                // Only adds are gated by the slot policy here; the Exit case below runs
                // regardless.
                if (!BasketSlotPolicy.MayExecute(slot.Enabled, decision.Kind))
                {
                    // Disabled basket: no adds, exits stay active.
                    slot.Intent = $"IN POSIZIONE, basket disattivato: niente aggiunte, uscite attive — {decision.Motivazione}";
                }
                else
                {
                    slot.Intent = $"AGGIUNTA — {decision.Motivazione}";
                    if (isBarClose) { Log.Info($"[{slot.Name}] {slot.Intent}"); await ExecuteAddAsync(slot, ctx, decision, ct).ConfigureAwait(false); }
                }
                break;

            case DecisionKind.Exit:
                slot.Intent = $"USCITA — {decision.Motivazione}";
                // Intrabar exits get their own ledger row here, since the bar-close recording
                // above was skipped.
                if (!isBarClose) _ledger.Decision(_runId, ModeLabel, PresetLabel, _configHash, ctx, decision,
                    "segnale_uscita", slot.PositionBasketId);
                Log.Info($"[{slot.Name}] {slot.Intent}");
                // Exits run even intrabar; the reason code is the first one listed, or "exit" when
                // there is none.
                await ExecuteExitAsync(slot, ctx, decision,
                    decision.Motivazione, decision.ReasonCodes.FirstOrDefault() ?? "exit", ct).ConfigureAwait(false);
                break;
        }
    }

    /// <summary>
    /// Matches the name ignoring case; First throws when no slot matches. The context is always
    /// built as a bar close.
    /// </summary>
    internal Task<BasketContext> ContextAsync(string basket, CancellationToken ct)
        => BuildContextAsync(_slots.First(s => s.Name.Equals(basket, StringComparison.OrdinalIgnoreCase)),
            DateTime.UtcNow, isBarClose: true, ct);

    /// <summary>
    /// Whether the lowest equity seen since an unexplained balance drop, net of the
    /// cash flows known before it, is beyond the daily loss.
    /// </summary>
    private bool WaitingDailyLossHit =>
        double.IsFinite(_lowestEquityUnexplained)
        && DailyLoss.IsHit(_dayStartEquity, _lowestEquityUnexplained - _cashFlowBeforeUnexplained, _strategy.DailyLossPct);

    /// <summary>
    /// Returns true when the latch trips, when net equity is past the limit now, or when a pending
    /// unexplained drop would be past it; only the latch persists to midnight.
    /// </summary>
    private bool UpdateDailyLoss(bool verdict = false)
    {
        bool wasLatched = _dailyLoss.IsLatched(_sessionDate);
        double limitPct = _strategy.DailyLossPct;
        double netEquity = NetEquityNow;
        // NaN when the day-start equity is not positive or net equity is not finite; it then only
        // feeds the message text.
        double change = _dayStartEquity > 0 && double.IsFinite(netEquity) ? netEquity - _dayStartEquity : double.NaN;
        double reported = change;

        if (verdict && double.IsFinite(_lowestEquityUnexplained))
        {
            // Flow is the cash movement recorded since the drop began. Only a negative flow, a
            // withdrawal, is credited back: start 10000, lowest 9300 and flow −800 give 10100.
            double flow = _equity.CumulativeCashFlow - _cashFlowBeforeUnexplained;
            double lowest = _lowestEquityUnexplained - (_cashFlowBeforeUnexplained + Math.Min(0, flow));
            bool wasHit = DailyLoss.IsHit(_dayStartEquity, _lowestEquityUnexplained - _cashFlowBeforeUnexplained, limitPct);
            // Cleared whether or not the verdict latches, so the waiting state ends here.
            _lowestEquityUnexplained = double.NaN;
            if (_dailyLoss.Evaluate(_sessionDate, _dayStartEquity, lowest, limitPct))
            {
                reported = lowest - _dayStartEquity;
            }
            else if (wasHit)
            {
                Log.Info(string.Create(CultureInfo.InvariantCulture,
                    $"lo storico eToro spiega il calo del saldo: {(flow < 0 ? $"un prelievo di {-flow:F2} USD" : "nessuna perdita oltre la soglia")}; la giornata non si blocca e le nuove entrate sono di nuovo permesse"));
            }
        }

        // Balance drop not yet explained by the account history.
        double unexplained = _account.TimeUtc != DateTime.MinValue && double.IsFinite(_equity.LastBalance)
            ? Math.Max(0, _equity.LastBalance - _account.Balance) : 0;
        // The first unexplained drop stores the cash flow so far and the current equity; later
        // calls only lower the tracked minimum. A last balance of 10000 against a balance of 9500
        // gives 500.
        if (unexplained > 0)
        {
            if (!double.IsFinite(_lowestEquityUnexplained))
            {
                _cashFlowBeforeUnexplained = _equity.CumulativeCashFlow;
                _lowestEquityUnexplained = _account.Equity;
            }
            else _lowestEquityUnexplained = Math.Min(_lowestEquityUnexplained, _account.Equity);
        }

        bool hit = DailyLoss.IsHit(_dayStartEquity, netEquity, limitPct);
        bool waiting = WaitingDailyLossHit;
        // The unexplained amount is added back so that a drop alone cannot latch. The
        // non-short-circuit | makes Evaluate run every time.
        bool tripped = _dailyLoss.Evaluate(_sessionDate, _dayStartEquity, netEquity + unexplained, limitPct) | hit | waiting;

        // The warning and notification go out once per session date, and state is saved only on
        // the transition into the latch.
        if (_dailyLoss.IsLatched(_sessionDate))
        {
            if (_dailyLossNotified != _sessionDate)
            {
                _dailyLossNotified = _sessionDate;
                Log.Warn(string.Create(CultureInfo.InvariantCulture,
                    $"perdita giornaliera raggiunta: equity netta {reported:+0.00;-0.00} USD da mezzanotte su {_dayStartEquity:F2} di partenza ({limitPct:0.#} %): niente nuove entrate né aggiunte fino alle 00:00 UTC, anche se l'equity recupera; le uscite restano attive"));
                _notifier.Notify(NotificationKind.DailyLoss, "Perdita giornaliera raggiunta",
                    string.Create(CultureInfo.InvariantCulture,
                        $"equity netta {reported:+0.00;-0.00} USD da mezzanotte su {_dayStartEquity:N2} ({limitPct:0.#} %): niente nuove entrate fino alle 00:00 UTC, anche se l'equity recupera"));
            }
            if (!wasLatched) SaveState();
        }
        else if ((hit | waiting) && _dailyLossUnexplainedNoted != _sessionDate)
        {
            _dailyLossUnexplainedNoted = _sessionDate;
            Log.Warn(string.Create(CultureInfo.InvariantCulture,
                $"equity netta {change:+0.00;-0.00} USD da mezzanotte, oltre la perdita giornaliera ({limitPct:0.#} %) almeno per un momento, con un calo del saldo di {unexplained:F2} USD che lo storico eToro non spiega ancora (forse un prelievo): nuove entrate sospese finché non si chiarisce, anche se l'equity recupera; se è una perdita, blocco fino alle 00:00 UTC"));
        }
        return tripped;
    }

    /// <summary>Reason why the quotes of the pair are too old, or null when they are fresh.</summary>
    private string? StaleQuoteReason(BasketSlot slot, DateTime now)
    {
        int maxAge = MaxQuoteAgeSeconds;
        // A non-positive limit disables the check.
        if (maxAge <= 0) return null;

        double ageA = (now - slot.A.QuoteSeenUtc).TotalSeconds;
        double ageB = (now - slot.B.QuoteSeenUtc).TotalSeconds;
        // Both quotes must be within the limit. With a limit of 60 and ages of 12 and 95 seconds,
        // the reason is "quotazioni vecchie (95 s)".
        if (ageA <= maxAge && ageB <= maxAge) return null;

        return string.Create(CultureInfo.InvariantCulture, $"quotazioni vecchie ({Math.Max(ageA, ageB):F0} s)");
    }

    /// <summary>
    /// Broker markup of the symbol, from a cost estimate on a probe order kept for 15 minutes.
    /// NaN when the estimate is not available.
    /// </summary>
    private async Task<(double, double)> MarkupPipsAsync(SymbolSeries s, CancellationToken ct)
    {
        // A fixed probe size; the cached tuple keeps it so that the markup is scaled from the same
        // notional.
        const double probeNotional = 10000;

        // The cache is keyed by instrument id, and each entry holds the fetch time, the cost and
        // the notional.
        if (_costs.TryGetValue(s.Instrument.Id, out var cached) && DateTime.UtcNow - cached.Item1 < TimeSpan.FromMinutes(15))
            return ToMarkupPips(s, cached.Item2, cached.Item3);

        try
        {
            var cost = await _broker.GetCostAsync(new OrderRequest(Guid.NewGuid().ToString("D"), s.Instrument.Id, s.Symbol, true,
                probeNotional, _strategy.OrderLeverage, null, null, "stima costi"), ct).ConfigureAwait(false);
            // A null cost is not cached, so the next call asks the broker again.
            if (cost is null) return (double.NaN, double.NaN);

            _costs[s.Instrument.Id] = (DateTime.UtcNow, cost, probeNotional);
            return ToMarkupPips(s, cost, probeNotional);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warn($"[{s.Symbol}] stima dei costi non disponibile: {ex.Message}");
            return (double.NaN, double.NaN);
        }
    }

    /// <summary>Markup and overnight of a cost estimate, in pips of the series' symbol.</summary>
    private (double, double) ToMarkupPips(SymbolSeries s, CostEstimate c, double units)
        => CostInPips(c, units, s.Symbol);
}
