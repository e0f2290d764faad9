/*
 * Frees a basket slot whose legs were closed outside the engine. It queues a settlement priced
 * from the slot's last evaluation, unless every leg is already recorded. It writes a throttled
 * heartbeat file and compares elapsed time against a threshold, both at startup and between ticks.
 * An excess schedules a single recovery that blocks new entries, notes the event in the ledger and
 * later gets a CSV report. UI snapshots come from the live view, or, when no view exists, from the
 * strategy file (cached by path, write time and length, with the built-in default text when the
 * file is absent). Slot fields, known positions and the recovery flags are shared engine state
 * changed here.
 */
using System.Globalization;
using System.Text;
using Selvedex.Core;
using Selvedex.Core.Baskets;
using Selvedex.Core.Baskets.History;
using Selvedex.Engine.Configuration;
using Selvedex.Engine.Logging;

namespace Selvedex.Engine.Baskets;

/// <summary>Motore di strategia Correlation Baskets del bot eToro.</summary>
public sealed partial class BasketEngine : IEngine, IAsyncDisposable
{
    /// <summary>
    /// Computed on every access from _dataDir, so the startup read and the periodic writes hit the
    /// same file only while _dataDir stays unchanged.
    /// </summary>
    private string HeartbeatPath => Path.Combine(_dataDir, "state", "heartbeat.json");

    /// <summary>Strategia di fabbrica, usata quando il file della strategia non esiste.</summary>
    private const string DefaultStrategyText =
        "{\n" +
        "  \"_comment\": \"Selvedex — strategia Correlation Baskets su eToro. Cinque basket di due coppie forex correlate: si entra quando il cross sintetico diverge (z-score), si esce quando converge o al take-profit di basket in pip; lo stop di basket è obbligatorio. Ogni chiave con '_' davanti è documentazione.\",\n" +
        "\n" +
        "  \"_preset\": \"Conservative | Moderate | Aggressive. Fissa zIn, riskPerBasketPct, maxBaskets, tpPips, maxAdds, zStop. Si sceglie in Impostazioni ▸ Strategia e il bot lo applica subito ai basket nuovi: quelli già aperti tengono take-profit, perdita massima, zStop e aggiunte con cui sono entrati. Le chiavi omonime qui sotto, se presenti, sovrascrivono il preset.\",\n" +
        "  \"preset\": \"Moderate\",\n" +
        "\n" +
        "  \"_signalMode\": \"ZScoreSynthetic (default, |z| >= zIn sul cross sintetico) oppure PipDivergence (fedele all'interfaccia Titany: divergenza in pip dall'ancora, dIn).\",\n" +
        "  \"signalMode\": \"ZScoreSynthetic\",\n" +
        "  \"_exitMode\": \"First = la prima fra TP in pip e rientro dello z; FixedPips = solo TP in pip lordi; ZReturn = solo |z| <= zOut.\",\n" +
        "  \"exitMode\": \"First\",\n" +
        "  \"_averagingMode\": \"Off | AddOnce | Grid. Off di fabbrica; AddOnce ammette una sola aggiunta per basket, Grid fino a maxAdds. Moltiplicatore di lotto sempre 1,0 (niente martingala).\",\n" +
        "  \"averagingMode\": \"Off\",\n" +
        "  \"tpMode\": \"Pips\",\n" +
        "  \"_sameCrossPolicy\": \"I basket 4 e 5 sono entrambi EURCAD: Exclusive = uno solo aperto per volta; Half = entrambi a metà size.\",\n" +
        "  \"sameCrossPolicy\": \"Exclusive\",\n" +
        "  \"preferDirectCross\": false,\n" +
        "\n" +
        "  \"_indicatori\": \"Correlazione di Pearson rolling dei rendimenti M15 su window (ρ_W) e windowShort (ρ_20); z-score del cross sintetico su window; half-life OLS ricalcolata ogni halfLifeRecalcHours.\",\n" +
        "  \"window\": 100,\n" +
        "  \"windowShort\": 20,\n" +
        "  \"rhoMin\": 0.60,\n" +
        "  \"rhoShortMin\": 0.40,\n" +
        "  \"halfLifeMinBars\": 4,\n" +
        "  \"halfLifeMaxBars\": 96,\n" +
        "  \"halfLifeRecalcHours\": 4,\n" +
        "  \"atrPeriod\": 14,\n" +
        "  \"ewmaSpan\": 100,\n" +
        "  \"trendPeriod\": 14,\n" +
        "\n" +
        "  \"zOut\": 0.25,\n" +
        "  \"dIn\": 15,\n" +
        "  \"anchorBars\": 32,\n" +
        "  \"gridStepZ\": 0.75,\n" +
        "  \"lotMultiplier\": 1.0,\n" +
        "\n" +
        "  \"_uscite\": \"Stop di basket: |z| >= zStop, oppure perdita netta >= maxLossPerBasketPct dell'equity, oppure |ρ_20| < rhoBreak per rhoBreakBars barre, oppure maxHoldingBars barre (96 = 24 h).\",\n" +
        "  \"maxLossPerBasketPct\": 1.5,\n" +
        "  \"rhoBreak\": 0.20,\n" +
        "  \"rhoBreakBars\": 8,\n" +
        "  \"maxHoldingBars\": 96,\n" +
        "  \"tpAtrMultiple\": 1.0,\n" +
        "\n" +
        "  \"_costGate\": \"Costo = spread_A + spread_B (in pip-equivalenti di A) + markup e commissioni dell'API + overnight stimato per maxHoldingBars. Entrata solo se TP >= costMultiple × costo e ogni spread <= spreadMedianMultiple × la sua mediana delle ultime 24 h; spread oltre spreadAnomalyMultiple × mediana = chiusura forzata.\",\n" +
        "  \"costMultiple\": 3,\n" +
        "  \"spreadMedianMultiple\": 2,\n" +
        "  \"spreadAnomalyMultiple\": 3,\n" +
        "  \"slippagePipsPerLeg\": 0.3,\n" +
        "  \"overnightPipsPerDay\": 0.3,\n" +
        "\n" +
        "  \"_calendario\": \"Nessuna entrata nei blackoutBeforeMin minuti prima e blackoutAfterMin dopo un evento ad alto impatto sulle valute del basket; niente entrate dal venerdì fridayCutoffUtcHour UTC alla riapertura né nei primi openDelayMinutes dopo l'apertura settimanale; sessions = fasce orarie UTC ammesse (vuoto = sempre).\",\n" +
        "  \"blackoutBeforeMin\": 45,\n" +
        "  \"blackoutAfterMin\": 30,\n" +
        "  \"fridayCutoffUtcHour\": 20,\n" +
        "  \"openDelayMinutes\": 30,\n" +
        "  \"sessions\": [],\n" +
        "\n" +
        "  \"_sizing\": \"Lotto B = lotto A × (ATR_A × pipValue_A) / (ATR_B × pipValue_B); lotto A tale che la perdita allo stop valga riskPerBasketPct dell'equity; leva effettiva <= maxEffectiveLeverage sul nozionale complessivo; orderLeverage è la leva dichiarata a eToro per ogni gamba (1, 2, 5, 10, 20, 30).\",\n" +
        "  \"maxEffectiveLeverage\": 10,\n" +
        "  \"orderLeverage\": 10,\n" +
        "  \"_volScale\": \"zIn effettivo = zIn × clamp(σ_prevista / σ_media_30g, volScaleMin, volScaleMax).\",\n" +
        "  \"volScaleMin\": 0.8,\n" +
        "  \"volScaleMax\": 1.5,\n" +
        "  \"volAverageDays\": 30,\n" +
        "  \"mlMinProbability\": 0.55,\n" +
        "\n" +
        "  \"_sicurezza\": \"equityStopPct: perdita dal picco di equity (al netto dei movimenti di cassa) oltre la quale il bot chiude tutto e si blocca (reset manuale con motivazione). dailyLossPct: perdita giornaliera oltre la quale niente nuove entrate fino alle 00:00 UTC, anche se poi l'equity recupera.\",\n" +
        "  \"equityStopPct\": 9,\n" +
        "  \"dailyLossPct\": 3,\n" +
        "  \"legTimeoutSec\": 5,\n" +
        "  \"clockSkewMaxSeconds\": 5,\n" +
        "\n" +
        "  \"_risk\": \"Margine (5.0, §10). La size di un basket è il minimo fra la size a rischio e quella a margine. maxMarginUsePct: margine totale impegnato dopo l'apertura, in % dell'equity. maxMarginPerBasketPct: margine delle due gambe di un basket, in % dell'equity. marginBufferPct: il disponibile deve superare il margine richiesto di questa percentuale prima di inviare A e, ricontrollato, prima di inviare B (altrimenti A viene richiusa). closeForeignOnKill: il kill-switch chiude anche le posizioni non aperte dal bot (Telegram /kill, file STOP); nel dialogo del kill-switch è solo la scelta di partenza della casella. marginCallBlockRatio / marginCallCloseRatio: sotto equity/margine usato = 1,5 niente entrate; sotto 1,2 si chiude il basket con il P&L peggiore.\",\n" +
        "  \"risk\": {\n" +
        "    \"maxMarginUsePct\": 40,\n" +
        "    \"maxMarginPerBasketPct\": 12,\n" +
        "    \"marginBufferPct\": 25,\n" +
        "    \"closeForeignOnKill\": false,\n" +
        "    \"marginCallBlockRatio\": 1.5,\n" +
        "    \"marginCallCloseRatio\": 1.2\n" +
        "  },\n" +
        "\n" +
        "  \"_recovery\": \"Recupero dopo inattività (5.0, §6). Il bot scrive data/state/heartbeat.json ogni heartbeatSeconds; se all'avvio o fra due cicli passano più di thresholdMinutes (riavvio, sospensione del PC, aggiornamento, container fermo) blocca le entrate, risolve gli ordini senza esito, riconcilia, riscalda le serie con le barre perse e rivaluta ogni basket aperto come a una chiusura di barra ordinaria (chiudi o tieni; le orfane si chiudono, le esterne si riportano); scrive reports/recupero_<run_id>.csv e riapre le entrate dopo warmupMinutes di quotazioni. A mercato chiuso aspetta la riapertura.\",\n" +
        "  \"recovery\": {\n" +
        "    \"thresholdMinutes\": 10,\n" +
        "    \"warmupMinutes\": 15,\n" +
        "    \"heartbeatSeconds\": 30\n" +
        "  },\n" +
        "\n" +
        "  \"_learning\": \"Apprendimento (ADR-0006). Di fabbrica tutto spento: restano il ledger, le tabelle di calibrazione, la previsione di volatilità e la logistica in ombra (p_ML nel ledger, mai un cancello). enabled = true riaccende il ciclo settimanale (weeklyCycle) e il challenger MLP (challenger) solo dopo il criterio di riattivazione di docs/ML_AND_LEARNING.md: almeno 300 basket chiusi in Demo e P&L netto forward >= 0 sulla pre-registrazione. Il bandit propone soltanto, non applica mai il preset.\",\n" +
        "  \"learning\": {\n" +
        "    \"enabled\": false,\n" +
        "    \"weeklyCycle\": false,\n" +
        "    \"challenger\": false\n" +
        "  },\n" +
        "\n" +
        "  \"_baskets\": \"I cinque basket della specifica. Il cross sintetico e il verso delle gambe sono derivati dai codici delle valute, non configurati.\",\n" +
        "  \"baskets\": [\n" +
        "    { \"a\": \"EURUSD\", \"b\": \"USDCHF\", \"enabled\": true, \"note\": \"cross sintetico EURCHF\" },\n" +
        "    { \"a\": \"AUDUSD\", \"b\": \"USDCAD\", \"enabled\": true, \"note\": \"cross sintetico AUDCAD\" },\n" +
        "    { \"a\": \"NZDUSD\", \"b\": \"EURNZD\", \"enabled\": true, \"note\": \"cross sintetico EURUSD: replica EURUSD pagando due spread\" },\n" +
        "    { \"a\": \"USDCAD\", \"b\": \"EURUSD\", \"enabled\": true, \"note\": \"cross sintetico EURCAD (stessa esposizione del basket 5)\" },\n" +
        "    { \"a\": \"EURAUD\", \"b\": \"AUDCAD\", \"enabled\": true, \"note\": \"cross sintetico EURCAD (stessa esposizione del basket 4)\" }\n" +
        "  ]\n" +
        "}";

    /// <summary>
    /// Strategia letta da disco quando non girano basket: stessa fonte del motore, senza costruirne uno.
    /// La cache si rinnova quando cambiano percorso, LastWriteTimeUtc o lunghezza del file.
    /// </summary>
    private static BasketStrategyConfig CachedStrategy(string path)
    {
        // Write time and length together form the cache key. A missing file maps to MinValue and
        // -1, so the parsed default text is cached too and is replaced as soon as a real file
        // appears, because any real length is at least 0. A rewrite inside the same timestamp tick
        // is still caught if the size changes.
        var file = new FileInfo(path);
        var stamp = file.Exists ? file.LastWriteTimeUtc : DateTime.MinValue;
        var length = file.Exists ? file.Length : -1;
        // The lock covers only reading the cached tuple; loading happens outside it, so concurrent
        // callers may each parse the file and the last store remains.
        using (IdleGate.EnterScope())
            if (_idleStrategy is { } hit && hit.Path == path && hit.Stamp == stamp && hit.Length == length)
                return hit.Cfg;
        // The out value is discarded. Exceptions from Load or ParseText are not caught here and
        // reach the caller; IdleSnapshot filters IO, access, invalid-operation and JSON errors.
        var cfg = file.Exists
            ? BasketStrategyConfig.Load(path, out var none)
            : BasketStrategyConfig.ParseText(DefaultStrategyText, out none);
        // The stamp and length were taken before the load. If the file changes while it is being
        // read, the next call sees a different stamp and reloads.
        using (IdleGate.EnterScope()) _idleStrategy = (path, stamp, length, cfg);
        return cfg;
    }

    /// <summary>Foto per la UI del bot eToro: stato, attività recente e una riga per basket.</summary>
    public BotSnapshot Snapshot(BotState state, string? error, DateTime? startedUtc, EventRow[] events)
    {
        // events is required on both paths because it goes into the idle snapshot and into
        // FromView alike.
        ArgumentNullException.ThrowIfNull(events);
        // View is read once, so the null check and FromView use the same instance even if the
        // property changes in between.
        var v = View;
        // Istante unico per l'uptime e per la vista.
        var now = DateTime.UtcNow;
        // No view yet: the idle snapshot is built with a null strategy, so it is read from
        // StrategyPath through the cache. Start time, uptime and ApiState are then overridden with
        // a record with-expression. Example: started 10:00, now 10:05 gives 5 minutes of uptime;
        // with no start time the uptime is zero.
        if (v == null) return IdleSnapshot(_config, null, state, error, events) with
        {
            StartedAtUtc = startedUtc,
            Uptime = startedUtc.HasValue ? now - startedUtc.Value : TimeSpan.Zero,
            // Vista non ancora pronta: l'utente vede l'avvio, non un feed fermo.
            ApiState = "avvio",
        };
        // The same now is passed on, so uptime and the view's time fields are measured from one
        // instant.
        return SnapshotAdapter.FromView(v, _context.View, state, error, startedUtc,
            events, _notifier.Status, _config.Ui.DisplayCurrency, now);
    }

    /// <summary>Foto quando non c'è un motore attivo: legge strategia e sorgenti dal file di configurazione.</summary>
    public static BotSnapshot IdleSnapshot(BotConfig config, BasketStrategyConfig? strategy,
        BotState state, string? error, EventRow[] events)
    {
        ArgumentNullException.ThrowIfNull(config);
        var mode = config.Run.Mode;
        // These defaults are what the UI shows when the strategy cannot be read: no rows, a dash
        // as preset and zero max baskets.
        var rows = new List<BasketRow>();
        var preset = "—";
        var maxBaskets = 0;
        try
        {
            // The file is only loaded when the caller passes no strategy; a caller-supplied config
            // is used as is.
            strategy ??= CachedStrategy(config.Run.StrategyPath);
            // Label, MaxBaskets and TpPips come from Effective() rather than from the raw keys, so
            // the rows show the resolved values.
            var p = strategy.Effective();
            preset = p.Label;
            maxBaskets = p.MaxBaskets;
            foreach (var def in strategy.Baskets)
            {
                // A pair whose cross cannot be derived still gets a row, with "?" as the cross
                // symbol.
                var cross = SyntheticCross.TryDerive(def.A, def.B, out var synthetic) ? synthetic.Symbol : "?";
                // Placeholder row: stopped state and zero counters. NaN fills every metric that
                // needs live quotes. The TP is taken from the effective preset, and only disabled
                // baskets get a reason, from DisabledReasonOf(false, true).
                rows.Add(new BasketRow(def.Name, def.A, def.B, cross,
                    "fermo", 0,
                    0, 0, 0,
                    p.TpPips, double.NaN, double.NaN,
                    double.NaN, double.NaN, double.NaN,
                    false, "—",
                    def.Enabled, def.Enabled ? string.Empty : DisabledReasonOf(false, true),
                    "il bot è fermo",
                    0, 0, 0, false, double.NaN));
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException
            or System.Text.Json.JsonException)
        {
            // Only the listed exception types are swallowed. A failure inside the loop keeps the
            // preset, max baskets and rows already set before it; any other exception type
            // propagates.
            Log.Warn("strategy.json non leggibile: " + ex.Message);
        }
        // ApiState is "fermo" whatever state is passed in, and the context row holds empty lists
        // and dashes because no market data exists without an engine.
        return new BotSnapshot
        {
            State = state,
            Error = error,
            Mode = mode.Badge(),
            EnvironmentKind = mode.Kind(),
            ExecutionMode = mode.ToString(),
            Account = mode.Account(),
            Endpoint = config.Etoro.BaseUrl,
            Preset = preset,
            MaxBaskets = maxBaskets,
            ApiState = "fermo",
            DisplayCurrency = config.Ui.DisplayCurrency,
            Context = new ContextRow([], [], "—", "—", "—", "—", "—"),
            Events = events,
            Baskets = rows,
        };
    }

    // ------------------------------ riconciliazione ------------------------------

    /// <summary>
    /// Chiusura da fuori: Kill-Switch di Selvedex o comandi del terminale. Il basket torna libero
    /// e l'esito entra in attesa di regolamento con il P&L stimato dall'ultima valutazione.
    /// </summary>
    private void RecordExternalClose(BasketEngine.BasketSlot slot, BasketPosition p, string reason, string exitReason = "closed_by_broker")
    {
        // Non-positive ids are dropped and duplicates removed, so a leg that appears twice in the
        // position is handled once.
        var legs = LegsOf(p).Where(id => id > 0).Distinct().ToArray();
        // Legs not yet recorded anywhere; these are the ones that will wait for broker history in
        // the settlement.
        var missing = Unrecorded(legs);
        // Realizzato stimato dall'ultima valutazione del basket; NaN se non è mai stato fotografato.
        var estimated = slot.LastEvaluation.PnlOpenUsd;
        // Infinities are folded into NaN too, so the estimate is either a finite number or NaN,
        // never infinite.
        estimated = double.IsFinite(estimated) ? estimated : double.NaN;
        var exitUtc = DateTime.UtcNow;
        // Only the default reason counts as a broker close; any other exitReason produces the
        // "chiuso (...)" wording.
        var closedByBroker = exitReason == "closed_by_broker";
        // The no-new-row path needs at least one leg. A position with no positive leg ids falls to
        // the else branch and queues a settlement with an empty missing list. Example: legs {12,
        // 15} with 12 recorded gives missing {15} and a new row.
        if (legs.Length > 0 && missing.Length == 0)
        {
            // Tutte le gambe sono già registrate: si libera il basket senza una riga nuova.
            Log.Warn($"[{slot.Name}] {slot.PositionBasketId}: le posizioni {string.Join(", ", legs)} sono già registrate in baskets.csv o in attesa dello storico eToro: libero il basket senza una riga nuova");
            // _learning may be null, in which case nothing is forgotten.
            _learning?.Forget(slot.PositionBasketId);
        }
        else
        {
            // Both PnlGrossUsd and PnlNetUsd carry the estimate; pips, cost and slippage are NaN
            // because no fills are known. Motivazione appends the marks of the unrecorded legs after the reason.
            var row = new BasketOutcomeRow(
                BasketId: slot.PositionBasketId, RunId: _runId, Basket: slot.Name, Mode: ModeLabel,
                Preset: EntryPresetOf(p),
                OpenedUtc: p.OpenedUtc, ClosedUtc: exitUtc,
                BuyCross: p.BuyCross, EntryZ: p.EntryZ, ExitZ: slot.LastEvaluation.Z,
                PnlGrossUsd: estimated, PnlNetUsd: estimated, PipsGross: double.NaN,
                CostPips: p.EntryCostPips, CostUsd: double.NaN, SlippagePips: double.NaN,
                Adds: p.Adds, BarsHeld: p.BarsHeld,
                ExitReason: exitReason, EquityAtEntry: p.EquityAtEntry,
                PMlAtEntry: slot.PMl,
                Motivazione: reason + " | " + PositionMap.Mark(missing));
            // The settlement key is derived from the row itself. The notification title depends on
            // whether the broker closed the basket.
            EnqueueSettlement(new PendingSettlement(PnlCorrectionRecord.KeyOf(row), row, missing, estimated,
                exitUtc, true, VolContextAtClose(slot),
                closedByBroker ? "Basket chiuso dal broker: " + slot.Name : "Basket chiuso: " + slot.Name, reason));
        }

        // Legs leave _knownPositions on both branches, so later reconciliation no longer expects
        // them.
        foreach (var id in legs) _knownPositions.Remove(id);
        // The slot is reset only after the row was built, because the row reads Position,
        // PositionBasketId and LastEvaluation from it.
        slot.Position = null;
        slot.PositionBasketId = string.Empty;
        slot.State = BasketState.Idle;
        slot.Intent = (closedByBroker ? "chiuso dal broker" : "chiuso (" + exitReason + ")") + ": stima " + Signed(estimated) + " USD, in attesa dello storico eToro";
        // Saved after every slot field has changed, so the persisted state already shows the
        // basket as free.
        SaveState();
    }

    // ------------------------------ recupero dopo inattività ------------------------------

    /// <summary>Prende il lock d'istanza sulla cartella dati del run.</summary>
    private void AcquireInstanceLock()
    {
        // The handle is kept in _instanceLock so ReleaseInstanceLock can dispose it; the lock file
        // sits next to the heartbeat under state.
        _instanceLock = InstanceLock.Acquire(Path.Combine(_dataDir, "state", "instance.lock"), _runId);
    }

    /// <summary>Rilascia il lock d'istanza, se preso.</summary>
    private void ReleaseInstanceLock()
    {
        // Clearing the field makes a second release a no-op through the null-conditional call.
        _instanceLock?.Dispose();
        _instanceLock = null;
    }

    /// <summary>
    /// Scrive l'heartbeat al più ogni heartbeatSeconds, salvo <paramref name="force"/>.
    /// </summary>
    private void WriteHeartbeat(DateTime now, string note = "", bool force = false)
    {
        // Throttle: with HeartbeatSeconds 30 and the last write at 12:00:00, a call at 12:00:20
        // returns early and one at 12:00:30 writes. While _lastHeartbeatUtc holds its default, the
        // first call always writes; force bypasses the check.
        if (!force && now - _lastHeartbeatUtc < TimeSpan.FromSeconds(_strategy.Recovery.HeartbeatSeconds)) return;
        // The time is recorded before the write, so a failed write is not retried until the next
        // interval.
        _lastHeartbeatUtc = now;
        try
        {
            // Open counts slots holding a position, pending counts slots whose state IsPending.
            // These are the figures later logged at startup.
            HeartbeatFile.Write(HeartbeatPath, new Heartbeat(now, _runId, ModeLabel,
                _slots.Count(s => s.Position != null),
                _slots.Count(s => s.State.IsPending()),
                Environment.ProcessId, note));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Write failures only log, so a full or read-only disk never stops the tick.
            Log.Warn("heartbeat non scritto: " + ex.Message);
        }
    }

    /// <summary>All'avvio confronta l'ultimo heartbeat con l'ora attuale e, oltre la soglia, programma il recupero.</summary>
    private void CheckInactivityAtStartup()
    {
        // With no readable heartbeat nothing is compared, so no recovery is scheduled on first
        // start.
        var last = HeartbeatFile.Read(HeartbeatPath);
        if (last == null)
        {
            Log.Info("nessun heartbeat precedente: primo avvio su questa cartella dati");
            return;
        }
        var inactivity = last.Inactivity(DateTime.UtcNow);
        Log.Info(string.Create(CultureInfo.InvariantCulture,
            $"ultimo heartbeat {last.Utc:yyyy-MM-dd HH:mm:ss} UTC (run {last.RunId}, {last.OpenBaskets} basket aperti, {last.PendingBaskets} in attesa): {inactivity.TotalMinutes:0} minuti fa"));
        // The comparison is strict: with a 10-minute threshold, exactly 10 minutes does nothing
        // and 10.5 minutes schedules recovery.
        if (inactivity > TimeSpan.FromMinutes(_strategy.Recovery.ThresholdMinutes))
            ScheduleRecovery(inactivity, $"riavvio dopo {inactivity.TotalMinutes:0} minuti senza heartbeat");
    }

    /// <summary>A ogni ciclo misura la pausa dal ciclo precedente e, oltre la soglia, programma il recupero.</summary>
    private void CheckInactivityOnTick(DateTime now)
    {
        // The first tick only records the time, since there is no previous tick; downtime before
        // startup is measured by CheckInactivityAtStartup instead.
        if (_lastTickUtc != default)
        {
            var gap = now - _lastTickUtc;
            if (gap > TimeSpan.FromMinutes(_strategy.Recovery.ThresholdMinutes))
                ScheduleRecovery(gap, $"il ciclo si è fermato per {gap.TotalMinutes:0} minuti (sospensione o blocco del processo)");
        }
        // Updated on every tick, including one that schedules recovery, so the same gap is not
        // reported again on the next tick.
        _lastTickUtc = now;
    }

    /// <summary>Programma il recupero e blocca le entrate; se è già programmato tiene l'inattività maggiore.</summary>
    private void ScheduleRecovery(TimeSpan inactivity, string cause)
    {
        // Repeated scheduling keeps the larger inactivity but leaves the cause, entry block and
        // ledger untouched. Example: 12 minutes then 40 minutes gives 40.
        if (_recoveryPending)
        {
            _recoveryInactivity = inactivity > _recoveryInactivity ? inactivity : _recoveryInactivity;
            return;
        }
        _recoveryPending = true;
        _recoveryInactivity = inactivity;
        _recoveryCause = cause;
        // ??= keeps any block reason already set, so recovery does not overwrite an earlier
        // reason.
        _entriesBlocked ??= "recupero dopo inattività in corso";
        Log.Warn("RECUPERO programmato: " + cause + "; nessuna nuova entrata finché non è concluso");
        // The ledger note records the minutes rounded to one decimal and the number of bars the
        // gap spans at BarInterval.
        _ledger.Note(_runId, "recupero_avviato", string.Empty, cause, w =>
        {
            w.WriteNumber("inattivita_min", Math.Round(inactivity.TotalMinutes, 1));
            w.WriteNumber("barre", RecoveryPlanner.BarsElapsed(inactivity, BarInterval));
        });
    }

    /// <summary>Scrive reports/recupero_&lt;run_id&gt;.csv con l'esito del recupero.</summary>
    private void WriteRecoveryReport(IReadOnlyList<RecoveryRow> rows)
    {
        try
        {
            // The reports directory is created on demand. A second report from the same run
            // overwrites the same file, written as UTF-8 without a byte-order mark.
            Directory.CreateDirectory(_config.Run.ReportsPath);
            File.WriteAllText(Path.Combine(_config.Run.ReportsPath, "recupero_" + _runId + ".csv"),
                RecoveryPlanner.Csv(rows), new UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are caught; the recovery outcome is then visible only in
            // the log.
            Log.Warn("rapporto di recupero non scritto: " + ex.Message);
        }
    }
}
