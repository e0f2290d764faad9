/*
 * A synthetic implementation of the read-only contract IBotReadModel (IBotReadModel.cs) that
 * answers it from generated sample data. SampleReadModel fixes
 * an epoch when it is constructed. It then hands that epoch, the current time and the active
 * strategy to the SampleData generators. The view is cached per whole second and the history tails
 * for thirty seconds, both under one lock; building a view reads the history first.
 */
using System.Globalization;
using Selvedex.Core.Baskets;
using Selvedex.Core.Baskets.History;
using Selvedex.Core.Baskets.Learning;
using Selvedex.Core.Notifications;
using Selvedex.Engine.Settings;

namespace Selvedex.Engine;

/// <summary>Synthetic stand-in for smoke/design only.</summary>
public sealed class SampleReadModel : IBotReadModel
{
    /// <summary>
    /// Strategy settings as JSON text, parsed once into the factory strategy. By the text's own
    /// note, keys that begin with an underscore hold explanatory Italian prose, and the rest are
    /// settings. These cover a preset, the signal, exit and averaging modes, indicator windows,
    /// exit, cost, calendar, sizing and safety limits, nested risk, recovery and learning groups,
    /// and five basket pairs of two instruments each. Changing a key here changes every sample view
    /// built from the default strategy.
    /// </summary>
    const string Json =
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
    /// Lazy in its default thread-safety mode runs ParseText at most once, on the first read of
    /// FactoryStrategy, and every caller then shares that object. If parsing throws, the exception
    /// is cached and rethrown on every later read. The out value is discarded.
    /// </summary>
    static readonly Lazy<BasketStrategyConfig> Factory = new(() => BasketStrategyConfig.ParseText(Json, out _));
    public static BasketStrategyConfig FactoryStrategy => Factory.Value;

    /// <summary>
    /// Invoked afresh on every View and Learning build rather than read once, so a supplied
    /// delegate may return a different configuration between calls. A changed result shows only
    /// once the per-second view cache moves on.
    /// </summary>
    readonly Func<BasketStrategyConfig> _strategy;

    /// <summary>
    /// Both arguments are optional: without a strategy the parsed factory config is used, and
    /// without an epoch the current UTC time is.
    /// </summary>
    public SampleReadModel(Func<BasketStrategyConfig>? strategy = null, DateTime? epochUtc = null)
    {
        _strategy = strategy ?? DefaultStrategy;
        // The epoch passes through SampleData.Anchor once and never changes afterwards, so every
        // generator below shares one base time for the life of this instance.
        EpochUtc = SampleData.Anchor(epochUtc ?? DateTime.UtcNow);
    }

    /// <summary>Private singleton behavior for the factory adapter.</summary>
    static BasketStrategyConfig DefaultStrategy() => FactoryStrategy;

    public DateTime EpochUtc { get; }
    public bool IsSample => true;

    public EngineStatus Engine()
    {
        // Status is built from the current view, so it shares the per-second cache. The state is
        // always Running, and the same view object is passed for both view arguments.
        var view = View(DateTime.UtcNow);
        return new EngineStatus(BotState.Running, null, view.StartedUtc, view, view);
    }

    /// <summary>
    /// One lock guards both caches below. It is held only to read or write the cached tuples, never
    /// while sample data is generated.
    /// </summary>
    readonly System.Threading.Lock _gate = new();
    (long Second, EngineView View)? _cache;
    (DateTime At, IReadOnlyList<PositionRecord> Positions, IReadOnlyList<OrderRecord> Orders)? _history;

    /// <summary>
    /// Returns the view cached for nowUtc's whole second. Otherwise it builds one from the epoch,
    /// the current strategy and the positions tail from History, then stores it.
    /// </summary>
    public EngineView View(DateTime nowUtc)
    {
        // Whole seconds since DateTime's zero, at 10,000,000 ticks per second: 10:00:00.2 and
        // 10:00:00.9 share a key, while 10:00:01.0 starts a new one. DateTime.Kind is not part of
        // the key.
        var second = nowUtc.Ticks / TimeSpan.TicksPerSecond;
        // A hit needs an exact second match, so a nowUtc from an earlier second also misses and
        // rebuilds.
        lock (_gate)
            if (_cache is { } c && c.Second == second) return c.View;
        // Built outside the lock. History runs first and may refresh its own cache, so the
        // positions a view reads were generated at most thirty seconds before nowUtc.
        var v = SampleData.View(EpochUtc, nowUtc, _strategy(), History(nowUtc).Positions);
        // Callers that miss in the same second may each build a view. The last store wins, and
        // each caller returns the view it built.
        lock (_gate) _cache = (second, v);
        return v;
    }

    /// <summary>
    /// Reads the wall clock rather than taking a time, so it isn't tied to the view's cached
    /// second.
    /// </summary>
    public ContextView Context() => SampleData.Context(EpochUtc, DateTime.UtcNow);
    /// <summary>
    /// Uses the same strategy delegate and the cached view for nowUtc, so the report and the view
    /// agree within that second.
    /// </summary>
    public LearningReport Learning(DateTime nowUtc) => SampleData.Learning(EpochUtc, nowUtc, _strategy(), View(nowUtc));
    /// <summary>
    /// A minute-granular stamp: ticks divided by 600,000,000, so it changes once per minute
    /// whatever the content. Invariant formatting keeps the text the same under any thread culture.
    /// </summary>
    public string LearningStamp(DateTime nowUtc) => "sample-" + (nowUtc.Ticks / TimeSpan.TicksPerMinute)
        .ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Taken from the cached view, so nothing is loaded beyond what the view build already did.
    /// </summary>
    public LearningHeadline LearningHeadline(DateTime nowUtc) => View(nowUtc).Learning;
    /// <summary>
    /// Reads the wall clock, as Context does.
    /// </summary>
    public TelegramStatus Telegram() => SampleData.Telegram(EpochUtc, DateTime.UtcNow);
    /// <summary>
    /// Depends only on the epoch, so repeated calls on one instance pass the generator the same
    /// input.
    /// </summary>
    public SecretsSummary Secrets() => SampleData.Secrets(EpochUtc);

    /// <summary>
    /// Returns the position and order tails cached at an earlier time if that time is less than
    /// thirty seconds before nowUtc. Otherwise it regenerates both and stamps the cache with
    /// nowUtc.
    /// </summary>
    public (IReadOnlyList<PositionRecord> Positions, IReadOnlyList<OrderRecord> Orders) History(DateTime nowUtc)
    {
        // For example, a cache made at 10:00:00 is reused at 10:00:29 and rebuilt at 10:00:30. A
        // nowUtc earlier than the cached time gives a negative gap, so the cache is reused then
        // too.
        lock (_gate)
            if (_history is { } c && nowUtc - c.At < TimeSpan.FromSeconds(30))
                return (c.Positions, c.Orders);
        // Positions and orders come from one generator call, so both slices always belong to the
        // same nowUtc.
        var (positions, orders) = SampleData.History(EpochUtc, nowUtc);
        lock (_gate) _history = (nowUtc, positions, orders);
        return (positions, orders);
    }
}
