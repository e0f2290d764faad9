/*
 * Serves the dashboard's read model from the running engine when one exists and from files on disk
 * when it does not. Every call reads a fresh supervisor status, so one request may mix live and
 * disk sources. The strategy, used only for disk-based learning data, comes from the live
 * provider, then the strategy file, then an embedded factory document as a last resort. Learning
 * reports always take their dataset and knowledge sections from disk. The live or disk origin is
 * recorded in the report's source field.
 */
using Selvedex.Core.Baskets;
using Selvedex.Core.Notifications;
using Selvedex.Engine.Baskets;
using Selvedex.Engine.Configuration;
using Selvedex.Engine.Settings;

namespace Selvedex.Engine;

/// <summary>
/// Dati in tempo reale per il pannello e il bot. Il suo stato è quello del supervisore
/// e del provider di contesto; a motore fermo l'apprendimento si legge dal disco.
/// </summary>
public sealed class LiveReadModel(
    BotSupervisor supervisor,
    IContextProvider context,
    Func<TelegramStatus> telegram,
    Func<SecretsSummary> secrets) : IBotReadModel
{
    /// <summary>
    /// Always false for this implementation, whatever the engine state.
    /// </summary>
    public bool IsSample => false;

    /// <inheritdoc />
    public EngineStatus Engine() => supervisor.Status();

    /// <inheritdoc />
    public ContextView Context() => context?.View ?? ContextView.Empty;

    /// <inheritdoc />
    public TelegramStatus Telegram() => telegram?.Invoke() ?? TelegramStatus.Off;

    /// <inheritdoc />
    public SecretsSummary Secrets() => secrets?.Invoke() ?? new SecretsSummary(
        "empty", SecretInfo.None, SecretInfo.None, SecretInfo.None, "none", [], string.Empty, string.Empty);

    /// <summary>
    /// Rebuilt from supervisor.Config on every access and never cached, so a configuration swapped
    /// in on the supervisor is picked up by the next call.
    /// </summary>
    private LearningPaths Paths => LearningPaths.From(supervisor.Config);

    /// <summary>
    /// La strategia basket in uso: quella del motore live se gira, altrimenti quella sul disco.
    /// Se il file è illeggibile parte dallo scheletro di fabbrica, così il riquadro si apre comunque.
    /// </summary>
    private BasketStrategyConfig Strategy()
    {
        // The try covers both the live provider call and the file load. Only the four listed
        // exception types fall back to the factory text; any other exception reaches the caller.
        try
        {
            // The live provider is used when it is set and returns a non-null config. Otherwise
            // the file at Run.StrategyPath is loaded and its out value is discarded.
            return supervisor.StrategyProvider?.Invoke()
                ?? BasketStrategyConfig.Load(supervisor.Config.Run.StrategyPath, out _);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
            or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            // The embedded text is a full strategy document: Moderate preset, five enabled baskets
            // and learning switched off. Keys starting with an underscore are documentation only.
            // This call sits inside the catch block, so a parse failure here is not caught.
            return BasketStrategyConfig.ParseText(
                "{\n  \"_comment\": \"Selvedex — strategia Correlation Baskets su eToro. Cinque basket di due coppie forex correlate: si entra quando il cross sintetico diverge (z-score), si esce quando converge o al take-profit di basket in pip; lo stop di basket è obbligatorio. Ogni chiave con '_' davanti è documentazione.\",\n\n  \"_preset\": \"Conservative | Moderate | Aggressive. Fissa zIn, riskPerBasketPct, maxBaskets, tpPips, maxAdds, zStop. Si sceglie in Impostazioni ▸ Strategia e il bot lo applica subito ai basket nuovi: quelli già aperti tengono take-profit, perdita massima, zStop e aggiunte con cui sono entrati. Le chiavi omonime qui sotto, se presenti, sovrascrivono il preset.\",\n  \"preset\": \"Moderate\",\n\n  \"_signalMode\": \"ZScoreSynthetic (default, |z| >= zIn sul cross sintetico) oppure PipDivergence (fedele all'interfaccia Titany: divergenza in pip dall'ancora, dIn).\",\n  \"signalMode\": \"ZScoreSynthetic\",\n  \"_exitMode\": \"First = la prima fra TP in pip e rientro dello z; FixedPips = solo TP in pip lordi; ZReturn = solo |z| <= zOut.\",\n  \"exitMode\": \"First\",\n  \"_averagingMode\": \"Off | AddOnce | Grid. Off di fabbrica; AddOnce ammette una sola aggiunta per basket, Grid fino a maxAdds. Moltiplicatore di lotto sempre 1,0 (niente martingala).\",\n  \"averagingMode\": \"Off\",\n  \"tpMode\": \"Pips\",\n  \"_sameCrossPolicy\": \"I basket 4 e 5 sono entrambi EURCAD: Exclusive = uno solo aperto per volta; Half = entrambi a metà size.\",\n  \"sameCrossPolicy\": \"Exclusive\",\n  \"preferDirectCross\": false,\n\n  \"_indicatori\": \"Correlazione di Pearson rolling dei rendimenti M15 su window (ρ_W) e windowShort (ρ_20); z-score del cross sintetico su window; half-life OLS ricalcolata ogni halfLifeRecalcHours.\",\n  \"window\": 100,\n  \"windowShort\": 20,\n  \"rhoMin\": 0.60,\n  \"rhoShortMin\": 0.40,\n  \"halfLifeMinBars\": 4,\n  \"halfLifeMaxBars\": 96,\n  \"halfLifeRecalcHours\": 4,\n  \"atrPeriod\": 14,\n  \"ewmaSpan\": 100,\n  \"trendPeriod\": 14,\n\n  \"zOut\": 0.25,\n  \"dIn\": 15,\n  \"anchorBars\": 32,\n  \"gridStepZ\": 0.75,\n  \"lotMultiplier\": 1.0,\n\n  \"_uscite\": \"Stop di basket: |z| >= zStop, oppure perdita netta >= maxLossPerBasketPct dell'equity, oppure |ρ_20| < rhoBreak per rhoBreakBars barre, oppure maxHoldingBars barre (96 = 24 h).\",\n  \"maxLossPerBasketPct\": 1.5,\n  \"rhoBreak\": 0.20,\n  \"rhoBreakBars\": 8,\n  \"maxHoldingBars\": 96,\n  \"tpAtrMultiple\": 1.0,\n\n  \"_costGate\": \"Costo = spread_A + spread_B (in pip-equivalenti di A) + markup e commissioni dell'API + overnight stimato per maxHoldingBars. Entrata solo se TP >= costMultiple × costo e ogni spread <= spreadMedianMultiple × la sua mediana delle ultime 24 h; spread oltre spreadAnomalyMultiple × mediana = chiusura forzata.\",\n  \"costMultiple\": 3,\n  \"spreadMedianMultiple\": 2,\n  \"spreadAnomalyMultiple\": 3,\n  \"slippagePipsPerLeg\": 0.3,\n  \"overnightPipsPerDay\": 0.3,\n\n  \"_calendario\": \"Nessuna entrata nei blackoutBeforeMin minuti prima e blackoutAfterMin dopo un evento ad alto impatto sulle valute del basket; niente entrate dal venerdì fridayCutoffUtcHour UTC alla riapertura né nei primi openDelayMinutes dopo l'apertura settimanale; sessions = fasce orarie UTC ammesse (vuoto = sempre).\",\n  \"blackoutBeforeMin\": 45,\n  \"blackoutAfterMin\": 30,\n  \"fridayCutoffUtcHour\": 20,\n  \"openDelayMinutes\": 30,\n  \"sessions\": [],\n\n  \"_sizing\": \"Lotto B = lotto A × (ATR_A × pipValue_A) / (ATR_B × pipValue_B); lotto A tale che la perdita allo stop valga riskPerBasketPct dell'equity; leva effettiva <= maxEffectiveLeverage sul nozionale complessivo; orderLeverage è la leva dichiarata a eToro per ogni gamba (1, 2, 5, 10, 20, 30).\",\n  \"maxEffectiveLeverage\": 10,\n  \"orderLeverage\": 10,\n  \"_volScale\": \"zIn effettivo = zIn × clamp(σ_prevista / σ_media_30g, volScaleMin, volScaleMax).\",\n  \"volScaleMin\": 0.8,\n  \"volScaleMax\": 1.5,\n  \"volAverageDays\": 30,\n  \"mlMinProbability\": 0.55,\n\n  \"_sicurezza\": \"equityStopPct: perdita dal picco di equity (al netto dei movimenti di cassa) oltre la quale il bot chiude tutto e si blocca (reset manuale con motivazione). dailyLossPct: perdita giornaliera oltre la quale niente nuove entrate fino alle 00:00 UTC, anche se poi l'equity recupera.\",\n  \"equityStopPct\": 9,\n  \"dailyLossPct\": 3,\n  \"legTimeoutSec\": 5,\n  \"clockSkewMaxSeconds\": 5,\n\n  \"_risk\": \"Margine (5.0, §10). La size di un basket è il minimo fra la size a rischio e quella a margine. maxMarginUsePct: margine totale impegnato dopo l'apertura, in % dell'equity. maxMarginPerBasketPct: margine delle due gambe di un basket, in % dell'equity. marginBufferPct: il disponibile deve superare il margine richiesto di questa percentuale prima di inviare A e, ricontrollato, prima di inviare B (altrimenti A viene richiusa). closeForeignOnKill: il kill-switch chiude anche le posizioni non aperte dal bot (Telegram /kill, file STOP); nel dialogo del kill-switch è solo la scelta di partenza della casella. marginCallBlockRatio / marginCallCloseRatio: sotto equity/margine usato = 1,5 niente entrate; sotto 1,2 si chiude il basket con il P&L peggiore.\",\n  \"risk\": {\n    \"maxMarginUsePct\": 40,\n    \"maxMarginPerBasketPct\": 12,\n    \"marginBufferPct\": 25,\n    \"closeForeignOnKill\": false,\n    \"marginCallBlockRatio\": 1.5,\n    \"marginCallCloseRatio\": 1.2\n  },\n\n  \"_recovery\": \"Recupero dopo inattività (5.0, §6). Il bot scrive data/state/heartbeat.json ogni heartbeatSeconds; se all'avvio o fra due cicli passano più di thresholdMinutes (riavvio, sospensione del PC, aggiornamento, container fermo) blocca le entrate, risolve gli ordini senza esito, riconcilia, riscalda le serie con le barre perse e rivaluta ogni basket aperto come a una chiusura di barra ordinaria (chiudi o tieni; le orfane si chiudono, le esterne si riportano); scrive reports/recupero_<run_id>.csv e riapre le entrate dopo warmupMinutes di quotazioni. A mercato chiuso aspetta la riapertura.\",\n  \"recovery\": {\n    \"thresholdMinutes\": 10,\n    \"warmupMinutes\": 15,\n    \"heartbeatSeconds\": 30\n  },\n\n  \"_learning\": \"Apprendimento (ADR-0006). Di fabbrica tutto spento: restano il ledger, le tabelle di calibrazione, la previsione di volatilità e la logistica in ombra (p_ML nel ledger, mai un cancello). enabled = true riaccende il ciclo settimanale (weeklyCycle) e il challenger MLP (challenger) solo dopo il criterio di riattivazione di docs/ML_AND_LEARNING.md: almeno 300 basket chiusi in Demo e P&L netto forward >= 0 sulla pre-registrazione. Il bandit propone soltanto, non applica mai il preset.\",\n  \"learning\": {\n    \"enabled\": false,\n    \"weeklyCycle\": false,\n    \"challenger\": false\n  },\n\n  \"_baskets\": \"I cinque basket della specifica. Il cross sintetico e il verso delle gambe sono derivati dai codici delle valute, non configurati.\",\n  \"baskets\": [\n    { \"a\": \"EURUSD\", \"b\": \"USDCHF\", \"enabled\": true, \"note\": \"cross sintetico EURCHF\" },\n    { \"a\": \"AUDUSD\", \"b\": \"USDCAD\", \"enabled\": true, \"note\": \"cross sintetico AUDCAD\" },\n    { \"a\": \"NZDUSD\", \"b\": \"EURNZD\", \"enabled\": true, \"note\": \"cross sintetico EURUSD: replica EURUSD pagando due spread\" },\n    { \"a\": \"USDCAD\", \"b\": \"EURUSD\", \"enabled\": true, \"note\": \"cross sintetico EURCAD (stessa esposizione del basket 5)\" },\n    { \"a\": \"EURAUD\", \"b\": \"AUDCAD\", \"enabled\": true, \"note\": \"cross sintetico EURCAD (stessa esposizione del basket 4)\" }\n  ]\n}",
                out _);
        }
    }

    /// <inheritdoc />
    public Selvedex.Core.Baskets.Learning.LearningReport Learning(DateTime nowUtc)
    {
        // Status is read once, so the Active check and the State string below describe the same
        // moment.
        var status = supervisor.Status();
        var paths = Paths;
        // The live report is only requested while the engine is active. If LearningLive returns
        // null, the code falls through to disk just as if the engine were stopped.
        var live = status.Active ? supervisor.LearningLive() : null;
        // Because of the null-coalescing operator, Strategy() and the models file are only read
        // when no live report exists. A running engine therefore causes no strategy file access
        // here.
        var report = live
            ?? LearningDiskReader.ReadModels(paths, Strategy(),
                supervisor.OfflineCycle, nowUtc);
        // The dataset and the blocked-split flag come from disk in both live and stopped modes.
        var (dataset, blockedSplit) = LearningDiskReader.ReadDataset(paths, nowUtc);
        var knowledge = LearningDiskReader.ReadKnowledge(paths, nowUtc);
        // The source is derived from the same null check that chose the report, so it never claims
        // Live for a report built from disk.
        var source = live is null
            ? Selvedex.Core.Baskets.Learning.LearningSource.Disk
            : Selvedex.Core.Baskets.Learning.LearningSource.Live;
        // The engine state is passed as a lower-case invariant string, for example Running becomes
        // "running".
        return LearningReportBuilder.Build(report, source,
            status.State.ToString().ToLowerInvariant(), knowledge, dataset, blockedSplit, nowUtc);
    }

    /// <inheritdoc />
    public string LearningStamp(DateTime nowUtc) => LearningDiskReader.Stamp(Paths, nowUtc);

    /// <inheritdoc />
    public LearningHeadline LearningHeadline(DateTime nowUtc)
    {
        // This method checks status.Live rather than status.Active, unlike Learning above.
        var status = supervisor.Status();
        var live = status.Live;
        // When a live view exists, its headline is returned unchanged and disk is not touched.
        if (live is not null) return live.Learning;

        // The headline is built from disk. Whether the offline cycle is running is passed in so
        // the headline can reflect a cycle in progress while the engine is stopped.
        var headline = LearningDiskReader.Headline(
            Paths, Strategy(), supervisor.OfflineCycle.Running, nowUtc);
        // A motore fermo il modello di volatilità resta quello dell'ultimo stato vissuto.
        return status.LastView is null
            ? headline
            : headline with { VolModel = status.LastView.Learning.VolModel };
    }
}
