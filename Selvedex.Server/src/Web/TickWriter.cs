/*
 * Builds each dashboard frame as UTF-8 JSON bytes from one read of engine status, context,
 * Telegram and secrets. Top-level fields are written directly, and the alarms, money, fx, baskets,
 * quotes, health, learning and next-event sections go through helper writers. When there is no
 * live engine view, most fields fall back to configuration values or nulls, so the frame keeps the
 * same keys. The instance keeps state between calls: the last event sequence sent and a signature
 * of the operational state. Build must therefore be called in frame order from one loop, and each
 * call advances the event cursor and may bump the system section version.
 */
using System.Globalization;
using System.Text.Json;
using Selvedex.Core.Baskets;
using Selvedex.Core.News;
using Selvedex.Core.Notifications;
using Selvedex.Engine;
using Selvedex.Engine.Settings;

namespace Selvedex.Server.Web;

/// <summary>
/// Compone lo “snapshot” della situazione corrente e lo serializza in byte JSON
/// per l’SSE della dashboard.
/// </summary>
internal sealed class TickWriter
{
    /// <summary>
    /// Caps both the backlog sent on the first frame and the number of events taken per frame; with
    /// LastSeq 350 the first frame asks for events after 250.
    /// </summary>
    public const int MaxEvents = 100;

    private readonly WebContext _ctx;
    /// <summary>
    /// Invoked on every frame to get the current count of connected SSE clients for the health
    /// section.
    /// </summary>
    private readonly Func<int> _sseClients;
    /// <summary>
    /// L’ultimo seq di evento già inviato. Il primo frame porta la finestra intera
    /// (gli ultimi <see cref="MaxEvents"/> eventi), i successivi solo quelli nuovi.
    /// </summary>
    private long _lastEventSeq;
    /// <summary>
    /// Impronta dello stato operativo (stato del bot, API, flussi, Telegram, segreti,
    /// allarmi). Quando cambia, la sezione <c>system</c> passa a una versione nuova.
    /// </summary>
    private string _systemSignature;
    
    public TickWriter(WebContext ctx, Func<int> sseClients)
    {
        _ctx = ctx;
        _sseClients = sseClients;
        // -1 marks that no frame has been built yet, so the first Build sends the backlog window
        // instead of only new events.
        _lastEventSeq = -1;
        // An empty signature marks the first computation, which BumpSystemIfChanged stores without
        // bumping the version.
        _systemSignature = string.Empty;
    }
    
    /// <summary>Compone e serializza il frame corrente. <paramref name="frame"/> è il
    /// numero progressivo del frame.</summary>
    public byte[] Build(long frame, DateTime now)
    {
        // Status, context, Telegram and secrets are read once here, so every section of the frame
        // describes the same moment.
        var read = _ctx.Read;
        var status = read.Engine();
        // Live is null when the engine has no current view; each section checks it and falls back
        // to configuration values, zeros or NaN/null.
        var v = status.Live;
        var context = read.Context();
        var telegram = read.Telegram();
        var secrets = read.Secrets();
        var strategy = _ctx.Strategy();
        // Running thresholds win; otherwise they are derived from the configured strategy, so
        // limits still show while the bot is stopped.
        var thresholds = v?.Thresholds ?? ThresholdsView.From(strategy);

        // On the first frame this starts from LastSeq minus MaxEvents, clamped at 0 (LastSeq 40
        // gives 0, so all 40 events). Later frames resume from the last seq already sent.
        var since = _lastEventSeq < 0 ? Math.Max(0, _ctx.Log.LastSeq - MaxEvents) : _lastEventSeq;
        var (lastSeq, events) = _ctx.Log.After(since, MaxEvents);
        // Stored before serialization, so the next frame reads only events after this lastSeq.
        _lastEventSeq = lastSeq;
        var apiHealth = HealthRules.Api(v, now, _ctx.Config.Run.PollSeconds);
        var feedsHealth = HealthRules.Feeds(context, now);
        // The health strings are computed once and used both in the signature and in the health
        // section, so the version bump and the emitted values agree.
        BumpSystemIfChanged(status, v, apiHealth, feedsHealth, telegram, secrets);

        return Json.Bytes(w =>
        {
            w.WriteString("nowUtc", now.ToString("O", CultureInfo.InvariantCulture));
            w.WriteNumber("v", 2);
            w.WriteNumber("frame", frame);
            w.WriteString("state", status.State.ToString().ToLowerInvariant());
            w.WriteString("error", status.Error ?? string.Empty);
            w.WriteString("account", v?.Account ?? _ctx.Config.Run.Mode.Account());
            w.WriteString("preset", (v?.Preset ?? strategy.Preset).ToString());
            Json.TimeOrNull(w, "startedAtUtc", status.StartedUtc);
            // Whole seconds since start, clamped at 0 if now precedes the start. It is 0 when
            // inactive or without a start time. Start 10:00:00 and now 10:01:30.4 gives 90.
            w.WriteNumber("uptimeSeconds", status.StartedUtc is { } st && status.Active
                ? Math.Round(Math.Max(0, (now - st).TotalSeconds))
                : 0);
            // A TickUtc of DateTime.MinValue means no tick yet and is passed as null, so the age
            // is written as null rather than an age of centuries.
            Json.AgeOrNull(w, "engineTickAgeSeconds", v is { TickUtc: var et } && et != DateTime.MinValue ? et : null, now);
            w.WriteNumber("heartbeatSeconds", v?.HeartbeatSeconds ?? 0);

            // ---- allarmi e avvisi
            WriteAlarms(w, status, v, secrets);

            // ---- impostazioni “in chiaro” che la schermata mostra
            w.WriteBoolean("closeForeignOnKill", strategy.Risk.CloseForeignOnKill);

            // ---- denaro, limiti, conteggi
            WriteMoney(w, v, thresholds);

            w.WriteString("displayCurrency", _ctx.Config.Ui.DisplayCurrency);
            w.WriteString("theme", _ctx.Config.Ui.Theme);
            w.WriteBoolean("navExpanded", _ctx.Config.Ui.NavExpanded);
            // Out-of-range configured values are pulled into 20..2000, for example 5 becomes 20
            // and 5000 becomes 2000.
            w.WriteNumber("statusLines", Math.Clamp(_ctx.Config.Logging.StatusLines, 20, 2000));
            // Falls back to LastView so the last known rates stay visible after the engine stops.
            WriteFx(w, v ?? status.LastView, now);

            // ---- paniere dei cross
            WriteBaskets(w, v, strategy, thresholds, now);

            // ---- quote per il pannello Mercati
            WriteQuotes(w, v, now);

            WriteHealth(w, v, now, apiHealth, feedsHealth, telegram, secrets);
            WriteLearning(w, read.LearningHeadline(now), strategy);
            WriteNextEvent(w, context, v, strategy, now);

            // ---- eventi nuovi dal buffer globale
            w.WriteStartArray("events");
            // Only events returned by After for this frame, which means those newer than the
            // previous cursor, are written here.
            foreach (var e in events)
            {
                w.WriteStartObject();
                w.WriteNumber("seq", e.Seq);
                w.WriteString("timeUtc", e.TimeUtc.ToString("O", CultureInfo.InvariantCulture));
                w.WriteString("level", e.Level);
                w.WriteString("source", e.Source);
                w.WriteString("message", e.Message);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            // Written even when the array is empty, so the client always learns the cursor
            // position reached.
            w.WriteNumber("eventsSeq", lastSeq);

            // ---- versioni delle sezioni
            var versions = _ctx.Supervisor.Versions;
            // Settings takes its version from SettingsRuntime instead of the supervisor table;
            // system is the version BumpSystemIfChanged moves.
            w.WriteStartObject("versions");
            w.WriteNumber("positions", versions[Section.Positions]);
            w.WriteNumber("market", versions[Section.Market]);
            w.WriteNumber("learning", versions[Section.Learning]);
            w.WriteNumber("settings", _ctx.Settings.Version);
            w.WriteNumber("system", versions[Section.System]);
            w.WriteNumber("history", versions[Section.History]);
            w.WriteEndObject();
        });
    }
    
    /// <summary>
    /// Controlla se lo “stato di salute” operativo visibile è cambiato: stato del bot,
    /// API, flussi, Telegram, segreti. Solo allora la sezione <c>system</c> riceve una
    /// versione nuova; la prima impronta non la incrementa.
    /// </summary>
    private void BumpSystemIfChanged(EngineStatus status, EngineView v, string api, string feeds,
        TelegramStatus telegram, SecretsSummary secrets)
    {
        // Joins every field that changes the visible operational state with "|" under invariant
        // culture. Null view parts render as empty text, so a missing view is part of the
        // signature.
        var sig = string.Create(CultureInfo.InvariantCulture,
            $"{status.State}|{status.Error}|{api}|{feeds}|{telegram.Health}|{telegram.Failed}|"
                  + $"{secrets.State}|{secrets.IgnoredEnv.Count}|"
                  + $"{v?.RunId}|{v?.RecoveryPending}|{v?.Alarms.EntriesBlockedReason}|{v?.Api.Http.Failures}");
        if (sig == _systemSignature)
            return;
        // Skipped when the stored signature is empty, so only the first frame records without
        // bumping. After that, each change bumps once.
        if (_systemSignature.Length > 0)
            _ctx.Supervisor.Versions.Bump(Section.System);
        _systemSignature = sig;
    }
    
    #region Sezioni dello snapshot

    private void WriteAlarms(Utf8JsonWriter w, EngineStatus status, EngineView v, SecretsSummary secrets) {
        // AlarmsView.None is used when there is no view, so the alarms object always carries every
        // key.
        var a = v?.Alarms ?? AlarmsView.None;
        w.WriteStartObject("alarms");
        w.WriteBoolean("halted", a.Halted);
        // The kill switch takes precedence when both flags are set; the value is empty when
        // neither is set.
        w.WriteString("haltKind", a.KillSwitched ? "kill" : a.EquityStopped ? "equity" : string.Empty);
        w.WriteString("haltReason", a.HaltReason);
        // Residue is flagged only while halted, but residueCount is written either way.
        w.WriteBoolean("haltedWithResidue", a.Halted && a.HaltResidue.Count > 0);
        w.WriteNumber("residueCount", a.HaltResidue.Count);
        w.WriteString("entriesBlockedReason", a.EntriesBlockedReason);
        Json.TimeOrNull(w, "entriesBlockedUntilUtc", a.EntriesBlockedUntilUtc);
        w.WriteBoolean("paused", a.Paused);
        w.WriteBoolean("unreconciled", a.Unreconciled);
        w.WriteString("unreconciledReason", a.UnreconciledReason);
        w.WriteBoolean("dailyLossHit", v?.Funds.DailyLossHit ?? false);
        w.WriteBoolean("recoveryPending", v?.RecoveryPending ?? false);
        w.WriteBoolean("secretsLocked", secrets.State == "locked");
        // True only when the engine is not active, the configured mode is live and the read model
        // is not sample data.
        w.WriteBoolean("liveNeedsConfirmation",
            !status.Active && _ctx.Config.Run.Mode.IsLive() && !_ctx.Read.IsSample);
        Json.Strings(w, "ignoredEnv", secrets.IgnoredEnv);
        w.WriteEndObject();
    }

    private static void WriteMoney(Utf8JsonWriter w, EngineView v, ThresholdsView t) {
        var f = v?.Funds ?? FundsView.Unknown;
        // Known gates the account figures below. Without it they become NaN, which Json.Num writes
        // as null.
        var known = f.Known;
        // NaN per i campi "in attesa di un tick" — si proietta su null in JSON. Così la SPA mostra "—"
        // invece di uno Zero ingannevole.
        Json.Num(w, "equity", known ? f.Equity : double.NaN, 2);
        Json.Num(w, "balance", known ? f.Balance : double.NaN, 2);
        Json.Num(w, "availableBalance", known ? f.Available : double.NaN, 2);
        Json.Num(w, "usedMargin", known ? f.UsedMargin : double.NaN, 2);
        // Equity divided by used margin, only when margin is in use. Equity 10000 and used margin
        // 2500 gives 4.000; zero margin gives null instead of a division by zero.
        Json.Num(w, "marginRatio", known && f.UsedMargin > 0 ? f.Equity / f.UsedMargin : double.NaN, 3);
        // Unlike the fields above, these are written without the Known gate.
        Json.Num(w, "peakEquity", f.PeakEquity, 2);
        Json.Num(w, "drawdownPct", f.DrawdownPct, 6);
        Json.Num(w, "equityStopPct", t.EquityStopPct, 6);
        Json.Num(w, "dailyLossPct", t.DailyLossPct, 6);
        Json.Num(w, "dailyLossUsedPct", f.DailyLossUsedPct, 6);
        w.WriteBoolean("dailyLossLatched", f.DailyLossLatched);
        w.WriteNumber("cumulativeCashFlow", Math.Round(f.CumulativeCashFlow, 2));
        // PnL di giornata e sua percentuale sull'equity di inizio giorno.
        Json.Num(w, "todayPnl", f.TodayPnl, 2);
        // A fraction, not a percent: PnL 150 on a day-start equity of 10000 gives 0.015. It is NaN
        // when the day-start equity is not positive or the PnL is not finite.
        Json.Num(w, "todayPnlPct", f.DayStartEquity > 0 && double.IsFinite(f.TodayPnl)
            ? f.TodayPnl / f.DayStartEquity
            : double.NaN, 6);
        w.WriteBoolean("todayPnlProvisional", f.TodayPnlProvisional);
        Json.Num(w, "todayEquityChange", f.TodayEquityChange, 2);
        Json.Num(w, "dayStartEquity", f.DayStartEquity, 2);
        w.WriteStartObject("todayClosed");
        w.WriteNumber("baskets", f.TodayClosed.Baskets);
        w.WriteNumber("won", f.TodayClosed.Won);
        w.WriteNumber("lost", f.TodayClosed.Lost);
        w.WriteNumber("loneLegs", f.TodayClosed.LoneLegs);
        w.WriteEndObject();
        // openPnl is null only when there is no view, while accountOpenPnl also requires Known.
        Json.Num(w, "openPnl", v is null ? double.NaN : f.OpenPnl, 2);
        Json.Num(w, "accountOpenPnl", known ? f.UnrealizedPnl : double.NaN, 2);
        w.WriteNumber("openBaskets", v?.OpenBaskets ?? 0);
        w.WriteNumber("maxBaskets", t.MaxBaskets);
        w.WriteNumber("pendingBaskets", v?.PendingBaskets ?? 0);
        w.WriteNumber("pendingOrders", v?.PendingOrders ?? 0);
        w.WriteNumber("orphanLegs", v?.OrphanLegs ?? 0);
        w.WriteNumber("foreignPositions", v?.ForeignPositions ?? 0);
    }

    private static void WriteFx(Utf8JsonWriter w, EngineView v, DateTime now) {
        // USD è sempre 1 in output: la UI non deve mai mostrare '—' per USD anche se lo
        // stream non ne ha mandato nessuno.
        w.WriteStartObject("fxRates");
        w.WriteStartObject("USD");
        w.WriteNumber("usdPerUnit", 1);
        w.WriteNull("ageSeconds");
        w.WriteEndObject();
        // Rates are written in view order. A USD entry from the stream is skipped so the object
        // holds the USD key only once.
        foreach (var fx in v?.Fx ?? [])
        {
            if (fx.Currency == "USD")
                continue; // il blocco qui sopra emette già l'invariante
            w.WriteStartObject(fx.Currency);
            // Rounded to 8 decimals.
            w.WriteNumber("usdPerUnit", Math.Round(fx.UsdPerUnit, 8));
            Json.AgeOrNull(w, "ageSeconds", fx.TimeUtc, now);
            w.WriteEndObject();
        }
        w.WriteEndObject();
    }
    private static void WriteBaskets(Utf8JsonWriter w, EngineView v, BasketStrategyConfig strategy,
        ThresholdsView t, DateTime now)
    {
        w.WriteStartArray("baskets");
        // Without a view, the baskets come from the configured strategy and keep the same keys as
        // live baskets, with null metrics.
        if (v is null)
        {
            // Senza runtime: il paniere della strategia in configurazione, da fermo.
            foreach (var def in strategy.Baskets)
                WriteIdleBasket(w, def, t);
        }
        else
        {
            foreach (var b in v.Baskets)
                WriteBasket(w, b, t, now);
        }
        w.WriteEndArray();
    }

    /// <summary>Stato da mostrare nel paniere: un cross spento nella strategia, fermo
    /// (<see cref="BasketState.Idle"/>) e senza posizioni aperte né ordini in arrivo
    /// appare come <c>Disabled</c>.</summary>
    public static string StateOf(BasketView b)
        => !b.Enabled && b.Position is null && b.Pending is null && b.State == BasketState.Idle
            ? "Disabled"
            : b.State.ToString();

    private static void WriteBasket(Utf8JsonWriter w, BasketView b, ThresholdsView t, DateTime now)
    {
        var e = b.Evaluation;
        w.WriteStartObject();
        w.WriteString("name", b.Name);
        w.WriteString("pairA", b.PairA);
        w.WriteString("pairB", b.PairB);
        w.WriteString("cross", b.Cross);
        Json.Strings(w, "currencies", b.Currencies);
        w.WriteString("state", StateOf(b));
        w.WriteBoolean("enabled", b.Enabled);
        w.WriteBoolean("isOpen", b.IsOpen);
        // The side comes from the open position first, then from the pending order, and is
        // otherwise empty.
        w.WriteString("side", b.Position is { } p
            ? (p.BuyCross ? "buy" : "sell")
            : (b.Pending is { } pend ? (pend.BuyCross ? "buy" : "sell") : string.Empty));
        w.WriteNumber("openLegs", b.OpenLegs);
        Json.Num(w, "z", e.Z, 4);
        // The effective entry threshold from the evaluation is used when finite; otherwise the
        // strategy threshold is used.
        Json.Num(w, "zIn", double.IsFinite(e.ZInEffective) ? e.ZInEffective : t.ZIn, 4);
        Json.Num(w, "zOut", t.ZOut, 4);
        // An open position's own stop z overrides the strategy threshold.
        Json.Num(w, "zStop", b.Position?.ZStop ?? t.ZStop, 4);
        Json.Num(w, "rho", e.RhoW, 4);
        Json.Num(w, "rhoShort", e.RhoShort, 4);
        Json.Num(w, "halfLife", e.HalfLife, 2);
        // Pips and PnL are written only while the basket is open and are null otherwise.
        Json.Num(w, "pips", b.IsOpen ? e.PipsOpen : double.NaN, 2);
        Json.Num(w, "tpPips", b.TpPips, 2);
        Json.Num(w, "pnlUsd", b.IsOpen ? e.PnlOpenUsd : double.NaN, 2);
        Json.Num(w, "costPips", e.CostPips, 2);
        Json.Num(w, "spreadRatioMax", SpreadRatioMax(b), 3);
        Json.Num(w, "pMl", b.PMl, 4);
        w.WriteBoolean("mlActive", b.MlActive);
        w.WriteNumber("barsHeld", b.Position?.BarsHeld ?? 0);
        w.WriteNumber("adds", b.Position?.Adds ?? 0);
        // Taken from the position, else from the pending order, else null.
        Json.Num(w, "entryZ", b.Position is { } p1 ? p1.EntryZ : b.Pending?.EntryZ, 4);
        var mins = b.Features.MinutesToNextHigh;
        // Negative minutes or int.MaxValue mean no upcoming event and become null; 42 stays 42.
        Json.Num(w, "minutesToEvent", mins is < 0 or >= int.MaxValue ? double.NaN : b.Features.MinutesToNextHigh, 0);
        w.WriteString("nextEvent", b.Features.NextEventLabel);
        // A timed pause replaces the intent text only while its end lies in the future and the
        // basket has neither a position nor a pending order. The end is shown as HH:mm.
        w.WriteString("intent", b.DisabledUntilUtc is { } off && off > now && b.Position is null && b.Pending is null
            ? $"in pausa fino alle {off:HH:mm} UTC: {b.DisabledReason}"
            : b.Intent);
        Json.Strings(w, "reasonCodes", b.LastDecision?.ReasonCodes ?? []);
        w.WriteEndObject();
    }

    /// <summary>
    /// Rapporto <b>massimo</b> fra spread corrente e mediana delle due gambe;
    /// se solo uno dei due è calcolabile restituisce quello, se nessuno
    /// <see cref="double.NaN"/>.
    /// </summary>
    public static double SpreadRatioMax(BasketView b)
    {
        // NaN when either input is not finite or the median is not positive.
        static double Ratio(double spread, double median)
            => double.IsFinite(spread) && double.IsFinite(median) && median > 0 ? spread / median : double.NaN;

        var ratioA = Ratio(b.Evaluation.SpreadPipsA, b.SpreadMedianA);
        var ratioB = Ratio(b.Evaluation.SpreadPipsB, b.SpreadMedianB);
        // With only A finite, for example 1.2 against a NaN B, the result is 1.2. With 1.2 and 1.5
        // it is 1.5, and with both NaN it is NaN.
        if (!double.IsFinite(ratioA) || !double.IsFinite(ratioB))
            return double.IsFinite(ratioA) ? ratioA : ratioB;
        return Math.Max(ratioA, ratioB);
    }

    private static void WriteIdleBasket(
        Utf8JsonWriter w, BasketDefinition def, ThresholdsView t)
    {
        // When TryDerive fails, the cross is shown as "?".
        var cross = SyntheticCross.TryDerive(def.A, def.B, out var derived) ? derived.Symbol : "?";
        w.WriteStartObject();
        w.WriteString("name", def.Name);
        w.WriteString("pairA", def.A);
        w.WriteString("pairB", def.B);
        w.WriteString("cross", cross);
        Json.Strings(w, "currencies", SyntheticCross.Currencies(def.A, def.B));
        // Based only on the configured Enabled flag, matching the "Disabled" label StateOf gives
        // for live baskets.
        w.WriteString("state", def.Enabled ? "Idle" : "Disabled");
        w.WriteBoolean("enabled", def.Enabled);
        w.WriteBoolean("isOpen", false);
        w.WriteString("side", string.Empty);
        w.WriteNumber("openLegs", 0);
        // Runtime-only metrics are written as explicit nulls so the keys match WriteBasket's.
        w.WriteNull("z");
        Json.Num(w, "zIn", t.ZIn, 4);
        Json.Num(w, "zOut", t.ZOut, 4);
        Json.Num(w, "zStop", t.ZStop, 4);
        w.WriteNull("rho");
        w.WriteNull("rhoShort");
        w.WriteNull("halfLife");
        w.WriteNull("pips");
        Json.Num(w, "tpPips", t.TpPips, 2);
        w.WriteNull("pnlUsd");
        w.WriteNull("costPips");
        w.WriteNull("spreadRatioMax");
        w.WriteNull("pMl");
        w.WriteBoolean("mlActive", false);
        w.WriteNumber("barsHeld", 0);
        w.WriteNumber("adds", 0);
        w.WriteNull("entryZ");
        w.WriteNull("minutesToEvent");
        w.WriteString("nextEvent", "—");
        w.WriteString("intent", def.Enabled ? "il bot è fermo" : "disattivato nella strategia (Impostazioni ▸ Strategia)");
        w.WriteStartArray("reasonCodes");
        w.WriteEndArray();
        w.WriteEndObject();
    }

    /// <summary>
    /// Quote dell'account <b>senza</b> quelle tenute solo per la conversione
    /// (marcate <c>conversionOnly</c>).
    /// </summary>
    private static void WriteQuotes(Utf8JsonWriter w, EngineView v, DateTime now)
    {
        w.WriteStartArray("quotes");
        foreach (var q in v?.Quotes ?? [])
        {
            // Conversion-only quotes never reach the output.
            if (q.ConversionOnly)
                continue;
            w.WriteStartObject();
            w.WriteString("symbol", q.Symbol);
            // Bid and ask stay null until the symbol has a quote; spreads are written as given.
            Json.Num(w, "bid", q.HasQuote ? q.Bid : double.NaN, 6);
            Json.Num(w, "ask", q.HasQuote ? q.Ask : double.NaN, 6);
            Json.Num(w, "spreadPips", q.SpreadPips, 2);
            Json.Num(w, "spreadMedianPips", q.SpreadMedian24hPips, 2);
            Json.AgeOrNull(w, "ageSeconds", q.SeenUtc, now);
            w.WriteEndObject();
        }
        w.WriteEndArray();
    }

    private void WriteHealth(Utf8JsonWriter w, EngineView v, DateTime now, string api, string feeds,
        TelegramStatus telegram, SecretsSummary secrets)
    {
        w.WriteStartObject("health");
        w.WriteString("api", api);
        // These are null when there is no view.
        Json.Num(w, "apiLatencyMs", v?.Api.Http.LastLatencyMs, 1);
        Json.Num(w, "clockSkewSeconds", v?.Api.ClockSkewSeconds, 2);
        Json.Num(w, "quotaPeakPct", HealthRules.QuotaPeak(v), 3);
        w.WriteString("feeds", feeds);
        w.WriteString("telegram", telegram.Health);
        Json.AgeOrNull(w, "heartbeatAgeSeconds", v?.HeartbeatUtc, now);
        w.WriteString("secrets", secrets.State);
        w.WriteNumber("sseClients", _sseClients());
        w.WriteEndObject();
    }

    private static void WriteLearning(Utf8JsonWriter w, LearningHeadline h, BasketStrategyConfig strategy)
    {
        // With learning disabled in the strategy, the mode is "ombra-disabilitato" whatever the
        // headline says. Otherwise it is "attivo" only when the headline says so, and any other
        // headline mode becomes "ombra".
        var mode = !strategy.Learning.Enabled
            ? "ombra-disabilitato"
            : h.Mode == "attivo" ? "attivo" : "ombra";
        w.WriteStartObject("learning");
        w.WriteString("mode", mode);
        w.WriteNumber("labelledRows", h.LabelledRows);
        w.WriteNumber("target", h.Target);
        Json.Num(w, "rollingAuc", h.RollingAuc, 4);
        w.WriteString("banditPreset", h.BanditPreset);
        w.WriteString("volModel", h.VolModel);
        w.WriteBoolean("cycleRunning", h.CycleRunning);
        w.WriteNumber("warnings", h.Warnings);
        w.WriteEndObject();
    }

    private static void WriteNextEvent(Utf8JsonWriter w, ContextView context, EngineView v,
        BasketStrategyConfig strategy, DateTime now)
    {
        // Currencies come from the live baskets, or else from the configured definitions. Ordinal
        // comparison makes the matching case-sensitive.
        var currencies = new HashSet<string>(StringComparer.Ordinal);
        if (v is not null)
            foreach (var b in v.Baskets)
                currencies.UnionWith(b.Currencies);
        else
            foreach (var def in strategy.Baskets)
                currencies.UnionWith(SyntheticCross.Currencies(def.A, def.B));
        // Picks the first match in the order of context.Events: high impact, at or after now, and
        // a currency in the set or "ALL". It is not sorted here.
        var e = context.Events
            .FirstOrDefault(x => x.Impact == EventImpact.High && x.TimeUtc >= now
                                 && (currencies.Contains(x.Currency) || x.Currency == "ALL"));
        // With no match, nextEvent is written as null instead of an object.
        if (e is null)
        {
            w.WriteNull("nextEvent");
            return;
        }
        w.WriteStartObject("nextEvent");
        w.WriteString("timeUtc", e.TimeUtc.ToString("O", CultureInfo.InvariantCulture));
        w.WriteString("currency", e.Currency);
        w.WriteString("title", e.Title);
        w.WriteString("impact", e.Impact.ToString());
        w.WriteEndObject();
    }

    #endregion
}
