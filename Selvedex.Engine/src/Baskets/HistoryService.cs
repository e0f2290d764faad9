/*
 * Builds the history view's data from two sources: closed trades and open positions read from the
 * broker, and the bot's own ledger files of orders, basket outcomes and cash movements. Broker
 * reads go through one lazily created broker and are cached for a short window, while ledger files
 * are reread on every rebuild. LoadAsync merges closed trades, open positions and ledger records
 * into per-position rows through HistoryBuilder. OpenPositionsAsync tags each open position by
 * matching it against ledger orders and baskets. Invalidate drops the broker and both caches so
 * the next read starts over with fresh keys, and instrument ids are mapped to symbols once per
 * service.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using Selvedex.Core.Baskets;
using Selvedex.Core.Baskets.History;
using Selvedex.Core.Broker;
using Selvedex.Engine.Configuration;
using Selvedex.Etoro;

namespace Selvedex.Engine.Baskets;

/// <summary>
/// Serves the History tab: closed trades read from eToro merged with the ledger, plus the
/// bot's open positions with their attribution.
/// Owns a broker on the account the baskets trade on, and caches the closed-trades reading for a
/// short window so the 30-second refresh does not hammer eToro. The ledger read is cheap and always fresh.
/// </summary>
public sealed class HistoryService : IAsyncDisposable
{
    /// <summary>
    /// Shared freshness window for both caches: a reading taken at second 0 is served until just
    /// before second 30, then rebuilt.
    /// </summary>
    private static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Used only to find which instruments to resolve: EnsureSymbolsAsync parses it and asks the
    /// broker for the ids of its symbols, so the strategy settings in the text play no other part
    /// here.
    /// </summary>
    private const string DefaultStrategyText = "{\n  \"_comment\": \"Selvedex — strategia Correlation Baskets su eToro. Cinque basket di due coppie forex correlate: si entra quando il cross sintetico diverge (z-score), si esce quando converge o al take-profit di basket in pip; lo stop di basket è obbligatorio. Ogni chiave con '_' davanti è documentazione.\",\n\n  \"_preset\": \"Conservative | Moderate | Aggressive. Fissa zIn, riskPerBasketPct, maxBaskets, tpPips, maxAdds, zStop. Si sceglie in Impostazioni ▸ Strategia e il bot lo applica subito ai basket nuovi: quelli già aperti tengono take-profit, perdita massima, zStop e aggiunte con cui sono entrati. Le chiavi omonime qui sotto, se presenti, sovrascrivono il preset.\",\n  \"preset\": \"Moderate\",\n\n  \"_signalMode\": \"ZScoreSynthetic (default, |z| >= zIn sul cross sintetico) oppure PipDivergence (fedele all'interfaccia Titany: divergenza in pip dall'ancora, dIn).\",\n  \"signalMode\": \"ZScoreSynthetic\",\n  \"_exitMode\": \"First = la prima fra TP in pip e rientro dello z; FixedPips = solo TP in pip lordi; ZReturn = solo |z| <= zOut.\",\n  \"exitMode\": \"First\",\n  \"_averagingMode\": \"Off | AddOnce | Grid. Off di fabbrica; AddOnce ammette una sola aggiunta per basket, Grid fino a maxAdds. Moltiplicatore di lotto sempre 1,0 (niente martingala).\",\n  \"averagingMode\": \"Off\",\n  \"tpMode\": \"Pips\",\n  \"_sameCrossPolicy\": \"I basket 4 e 5 sono entrambi EURCAD: Exclusive = uno solo aperto per volta; Half = entrambi a metà size.\",\n  \"sameCrossPolicy\": \"Exclusive\",\n  \"preferDirectCross\": false,\n\n  \"_indicatori\": \"Correlazione di Pearson rolling dei rendimenti M15 su window (ρ_W) e windowShort (ρ_20); z-score del cross sintetico su window; half-life OLS ricalcolata ogni halfLifeRecalcHours.\",\n  \"window\": 100,\n  \"windowShort\": 20,\n  \"rhoMin\": 0.60,\n  \"rhoShortMin\": 0.40,\n  \"halfLifeMinBars\": 4,\n  \"halfLifeMaxBars\": 96,\n  \"halfLifeRecalcHours\": 4,\n  \"atrPeriod\": 14,\n  \"ewmaSpan\": 100,\n  \"trendPeriod\": 14,\n\n  \"zOut\": 0.25,\n  \"dIn\": 15,\n  \"anchorBars\": 32,\n  \"gridStepZ\": 0.75,\n  \"lotMultiplier\": 1.0,\n\n  \"_uscite\": \"Stop di basket: |z| >= zStop, oppure perdita netta >= maxLossPerBasketPct dell'equity, oppure |ρ_20| < rhoBreak per rhoBreakBars barre, oppure maxHoldingBars barre (96 = 24 h).\",\n  \"maxLossPerBasketPct\": 1.5,\n  \"rhoBreak\": 0.20,\n  \"rhoBreakBars\": 8,\n  \"maxHoldingBars\": 96,\n  \"tpAtrMultiple\": 1.0,\n\n  \"_costGate\": \"Costo = spread_A + spread_B (in pip-equivalenti di A) + markup e commissioni dell'API + overnight stimato per maxHoldingBars. Entrata solo se TP >= costMultiple × costo e ogni spread <= spreadMedianMultiple × la sua mediana delle ultime 24 h; spread oltre spreadAnomalyMultiple × mediana = chiusura forzata.\",\n  \"costMultiple\": 3,\n  \"spreadMedianMultiple\": 2,\n  \"spreadAnomalyMultiple\": 3,\n  \"slippagePipsPerLeg\": 0.3,\n  \"overnightPipsPerDay\": 0.3,\n\n  \"_calendario\": \"Nessuna entrata nei blackoutBeforeMin minuti prima e blackoutAfterMin dopo un evento ad alto impatto sulle valute del basket; niente entrate dal venerdì fridayCutoffUtcHour UTC alla riapertura né nei primi openDelayMinutes dopo l'apertura settimanale; sessions = fasce orarie UTC ammesse (vuoto = sempre).\",\n  \"blackoutBeforeMin\": 45,\n  \"blackoutAfterMin\": 30,\n  \"fridayCutoffUtcHour\": 20,\n  \"openDelayMinutes\": 30,\n  \"sessions\": [],\n\n  \"_sizing\": \"Lotto B = lotto A × (ATR_A × pipValue_A) / (ATR_B × pipValue_B); lotto A tale che la perdita allo stop valga riskPerBasketPct dell'equity; leva effettiva <= maxEffectiveLeverage sul nozionale complessivo; orderLeverage è la leva dichiarata a eToro per ogni gamba (1, 2, 5, 10, 20, 30).\",\n  \"maxEffectiveLeverage\": 10,\n  \"orderLeverage\": 10,\n  \"_volScale\": \"zIn effettivo = zIn × clamp(σ_prevista / σ_media_30g, volScaleMin, volScaleMax).\",\n  \"volScaleMin\": 0.8,\n  \"volScaleMax\": 1.5,\n  \"volAverageDays\": 30,\n  \"mlMinProbability\": 0.55,\n\n  \"_sicurezza\": \"equityStopPct: perdita dal picco di equity (al netto dei movimenti di cassa) oltre la quale il bot chiude tutto e si blocca (reset manuale con motivazione). dailyLossPct: perdita giornaliera oltre la quale niente nuove entrate fino alle 00:00 UTC, anche se poi l'equity recupera.\",\n  \"equityStopPct\": 9,\n  \"dailyLossPct\": 3,\n  \"legTimeoutSec\": 5,\n  \"clockSkewMaxSeconds\": 5,\n\n  \"_risk\": \"Margine (5.0, §10). La size di un basket è il minimo fra la size a rischio e quella a margine. maxMarginUsePct: margine totale impegnato dopo l'apertura, in % dell'equity. maxMarginPerBasketPct: margine delle due gambe di un basket, in % dell'equity. marginBufferPct: il disponibile deve superare il margine richiesto di questa percentuale prima di inviare A e, ricontrollato, prima di inviare B (altrimenti A viene richiusa). closeForeignOnKill: il kill-switch chiude anche le posizioni non aperte dal bot (Telegram /kill, file STOP); nel dialogo del kill-switch è solo la scelta di partenza della casella. marginCallBlockRatio / marginCallCloseRatio: sotto equity/margine usato = 1,5 niente entrate; sotto 1,2 si chiude il basket con il P&L peggiore.\",\n  \"risk\": {\n    \"maxMarginUsePct\": 40,\n    \"maxMarginPerBasketPct\": 12,\n    \"marginBufferPct\": 25,\n    \"closeForeignOnKill\": false,\n    \"marginCallBlockRatio\": 1.5,\n    \"marginCallCloseRatio\": 1.2\n  },\n\n  \"_recovery\": \"Recupero dopo inattività (5.0, §6). Il bot scrive data/state/heartbeat.json ogni heartbeatSeconds; se all'avvio o fra due cicli passano più di thresholdMinutes (riavvio, sospensione del PC, aggiornamento, container fermo) blocca le entrate, risolve gli ordini senza esito, riconcilia, riscalda le serie con le barre perse e rivaluta ogni basket aperto come a una chiusura di barra ordinaria (chiudi o tieni; le orfane si chiudono, le esterne si riportano); scrive reports/recupero_<run_id>.csv e riapre le entrate dopo warmupMinutes di quotazioni. A mercato chiuso aspetta la riapertura.\",\n  \"recovery\": {\n    \"thresholdMinutes\": 10,\n    \"warmupMinutes\": 15,\n    \"heartbeatSeconds\": 30\n  },\n\n  \"_learning\": \"Apprendimento (ADR-0006). Di fabbrica tutto spento: restano il ledger, le tabelle di calibrazione, la previsione di volatilità e la logistica in ombra (p_ML nel ledger, mai un cancello). enabled = true riaccende il ciclo settimanale (weeklyCycle) e il challenger MLP (challenger) solo dopo il criterio di riattivazione di docs/ML_AND_LEARNING.md: almeno 300 basket chiusi in Demo e P&L netto forward >= 0 sulla pre-registrazione. Il bandit propone soltanto, non applica mai il preset.\",\n  \"learning\": {\n    \"enabled\": false,\n    \"weeklyCycle\": false,\n    \"challenger\": false\n  },\n\n  \"_baskets\": \"I cinque basket della specifica. Il cross sintetico e il verso delle gambe sono derivati dai codici delle valute, non configurati.\",\n  \"baskets\": [\n    { \"a\": \"EURUSD\", \"b\": \"USDCHF\", \"enabled\": true, \"note\": \"cross sintetico EURCHF\" },\n    { \"a\": \"AUDUSD\", \"b\": \"USDCAD\", \"enabled\": true, \"note\": \"cross sintetico AUDCAD\" },\n    { \"a\": \"NZDUSD\", \"b\": \"EURNZD\", \"enabled\": true, \"note\": \"cross sintetico EURUSD: replica EURUSD pagando due spread\" },\n    { \"a\": \"USDCAD\", \"b\": \"EURUSD\", \"enabled\": true, \"note\": \"cross sintetico EURCAD (stessa esposizione del basket 5)\" },\n    { \"a\": \"EURAUD\", \"b\": \"AUDCAD\", \"enabled\": true, \"note\": \"cross sintetico EURCAD (stessa esposizione del basket 4)\" }\n  ]\n}";

    private readonly BotConfig _config;
    /// <summary>
    /// Called with true for the demo account and false for the real one; may return null or
    /// incomplete keys, and then the broker is built with empty key strings.
    /// </summary>
    private readonly Func<bool, EtoroKeys?>? _keys;
    /// <summary>
    /// Guards _broker, both caches and the reset of _lastProblem in Invalidate; no await happens
    /// while it is held.
    /// </summary>
    private readonly Lock _gate = new();
    private IBroker? _broker;
    /// <summary>
    /// Empty until EnsureSymbolsAsync succeeds, then replaced as a whole map rather than filled in
    /// place; Invalidate leaves it as it is.
    /// </summary>
    private Dictionary<long, string> _symbols = new();
    /// <summary>
    /// At is when the rows were built and Since is the window start they were built for, so a later
    /// request can tell whether this data covers it.
    /// </summary>
    private (DateTime At, DateTime Since, List<PositionRecord> Closed, List<OrderRecord> Orders)? _cache;
    /// <summary>
    /// Freshness is judged from the reading's own AsOfUtc, which is the time captured at the start
    /// of the read that produced it.
    /// </summary>
    private OpenPositionsReading? _openCache;
    private string _lastProblem = string.Empty;

    public HistoryService(BotConfig config, Func<bool, EtoroKeys?>? keys = null)
    {
        _config = config;
        _keys = keys;
    }

    /// <summary>The broker factory the engine's own venue uses (DI wiring); null → built from the keys.</summary>
    internal Func<IBroker>? Venue { get; init; }

    /// <summary>
    /// The positions open on eToro right now, attributed against the ledger. Cached for
    /// the same window as the closed trades so the two reads travel together.
    /// </summary>
    public async Task<OpenPositionsReading> OpenPositionsAsync(CancellationToken ct)
    {
        // One timestamp serves both the freshness check and the new reading's AsOfUtc, so the
        // cached age is measured from when the read began.
        var now = DateTime.UtcNow;
        lock (_gate)
        {
            if (_openCache is { } cache && now - cache.AsOfUtc < CacheFor)
                return cache;
        }
        // Taken outside the lock because Broker() locks _gate itself and the broker calls below
        // are awaited.
        var broker = Broker();
        OpenPositionsReading reading;
        // A broker that cannot trade yields an empty reading with source "none" and a message
        // naming the account; this reading is cached like any other, so the broker is not asked
        // again for the next 30 seconds.
        if (!broker.SupportsTrading)
        {
            // No key: no eToro positions to read.
            var account = ExecutionModeExtensions.IsLive(_config.Run.Mode) ? "reale" : "demo";
            reading = new OpenPositionsReading(now, "none", "nessuna chiave eToro per il conto " + account + ": posizioni non lette",
                                               Array.Empty<OpenPositionRow>());
        }
        else
        {
            try
            {
                await EnsureSymbolsAsync(broker, ct).ConfigureAwait(false);
                var open = await broker.GetPositionsAsync(ct).ConfigureAwait(false);
                // The ledger is read fresh here even though the broker reading is cached; each
                // open position is then tagged by its position id.
                var origins = new PositionOrigins(ReadOrders(), ReadBaskets());
                reading = new OpenPositionsReading(now, "history", string.Empty,
                               [..open.Select(p => new OpenPositionRow(p, SymbolOf(p.InstrumentId), origins.Classify(p.PositionId)))]);
            }
            catch (Exception ex) when
                ((ex is BrokerException or HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
            {
                reading = new OpenPositionsReading(now, "none",
                                                   "posizioni eToro non lette: " + ex.Message,
                                                   Array.Empty<OpenPositionRow>());
            }
        }
        // Failed readings are cached too, so a broker that keeps failing is retried at most once
        // per window.
        lock (_gate) _openCache = reading;
        return reading;
    }

    // The instruments of the default strategy's baskets, resolved once: ids → symbols
    // (one round-trip for the lifetime of the tab).
    private async Task EnsureSymbolsAsync(IBroker broker, CancellationToken ct)
    {
        // Resolved once per service; if the broker returns no instruments, the map stays empty and
        // the lookup is repeated on every read.
        if (_symbols.Count > 0) return;
        // The parse diagnostics are discarded; only the symbol list is kept.
        var symbols = BasketStrategyConfig.ParseText(DefaultStrategyText, out _).Symbols(true);
        var map = new Dictionary<long, string>();
        // If two instruments share an id, the last one returned wins.
        foreach (var instrument in await broker.GetInstrumentsAsync(symbols, ct).ConfigureAwait(false))
            map[instrument.Id] = instrument.Symbol;
        _symbols = map;
    }

    /// <summary>The ledger the bot writes to — where account decisions, movements and the outside reports land.</summary>
    public string LedgerDirectory => Path.Combine(_config.Run.DataPath, "ledger");

    /// <summary>Last transient read problem (diagnostic for the tab; broker timeouts, not a failed load).</summary>
    public string LastProblem => _lastProblem;

    /// <summary>Closed trades since <paramref name="sinceUtc"/>, merged with the ledger outcomes.</summary>
    public async Task<(List<PositionRecord> Closed, List<OrderRecord> Orders)>
        LoadAsync(DateTime sinceUtc, CancellationToken ct)
    {
        // The per-position rows are rebuilt from the broker data at most every CacheFor: the close
        // history (and its parents) change far less often than the tab refreshes.
        lock (_gate)
        {
            // Reuses the rows when they are fresh and were built for a window that starts no later
            // than the one asked for. For example, rows built from day 1 serve a request from day
            // 10 as they are, but a request from day 0 forces a rebuild.
            if (_cache is { } c && DateTime.UtcNow - c.At < CacheFor && c.Since <= sinceUtc)
                return (c.Closed, c.Orders);
        }
        // Ledger files are read before the broker is touched, so a broker failure still leaves
        // ledger-only history to build from.
        var orders = ReadOrders();
        var baskets = ReadBaskets();
        var cash = ReadCashMovements();
        // Empty defaults mean that with no keys, or a failed read, HistoryBuilder gets only ledger
        // data. If positions fail after trades were read, the trades are kept and open stays
        // empty.
        IReadOnlyList<ClosedTrade> trades = Array.Empty<ClosedTrade>();
        IReadOnlyList<BrokerPosition> open = Array.Empty<BrokerPosition>();
        try
        {
            var broker = Broker();
            if (broker.SupportsTrading)
            {
                await EnsureSymbolsAsync(broker, ct).ConfigureAwait(false);
                trades = await broker.GetClosedTradesAsync(sinceUtc, ct).ConfigureAwait(false);
                // The open positions feed the complete close: eToro reports the size left after a
                // scale-in on the open position while the close row repeats the order's original
                // size.
                open = await broker.GetPositionsAsync(ct).ConfigureAwait(false);
                // A full successful read clears the previous problem so the tab stops showing it.
                _lastProblem = string.Empty;
            }
            else _lastProblem = "nessuna chiave eToro: solo i dati del ledger";
        }
        catch (Exception ex) when
            ((ex is BrokerException or HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            // The build still goes ahead with whatever was read; the message is both exposed
            // through LastProblem and logged.
            _lastProblem = "storico eToro non letto: " + ex.Message;
            Logging.Log.Warn(_lastProblem);
        }
        // Unknown instrument ids reach the builder as their numeric text through SymbolOf, and the
        // current UTC time is passed along with the pip helper.
        var closed = HistoryBuilder.Positions(trades, open, baskets, orders, cash,
                                             id => SymbolOf(id), PipMath.Pip, DateTime.UtcNow);
        // The cache time is stamped after the rebuild, so the window counts from when the rows
        // were ready, not from when the request started.
        lock (_gate) _cache = (DateTime.UtcNow, sinceUtc, closed, orders);
        return (closed, orders);
    }

    /// <summary>
    /// Falls back to the id in invariant digits, for example 1234 becomes "1234", so rows still
    /// show something before or without symbol resolution.
    /// </summary>
    private string SymbolOf(long id)
        => _symbols.TryGetValue(id, out var symbol) ? symbol : id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the one broker for the service, creating it on first use: the injected Venue factory
    /// wins when set, otherwise a broker is built from the keys. It is kept until Invalidate or
    /// DisposeAsync clears it.
    /// </summary>
    private IBroker Broker()
    {
        lock (_gate)
        {
            if (_broker is null && Venue is not null)
                _broker = Venue();
            if (_broker is null)
            {
                // Chiavi per account: la Cronologia vuole il conto su cui
                // operano i basket, demo o reale, non quello scelto in schermata.
                var demo = !ExecutionModeExtensions.IsLive(_config.Run.Mode);
                var keys = _keys?.Invoke(demo);
                var options = new EtoroOptions
                {
                    Environment = demo ? "demo" : "real",
                    BaseUrl = _config.Etoro.BaseUrl,
                    RequestTimeoutSeconds = _config.Etoro.RequestTimeoutSeconds,
                    ApiKey = keys is { IsComplete: true } k ? k.ApiKey : string.Empty,
                    UserKey = keys is { IsComplete: true } k2 ? k2.UserKey : string.Empty,
                    UserAgent = _config.Etoro.UserAgent,
                };
                // Broker log messages go to the warning log, with the exception message appended
                // when there is one.
                _broker = new EtoroBroker(options) { OnLog = (m, ex) => Logging.Log.Warn(ex is null ? m : m + ": " + ex.Message) };
            }
            return _broker;
        }
    }

    /// <summary>Drops the cached data and the broker so the next read uses fresh credentials.</summary>
    public void Invalidate()
    {
        // The old broker is swapped out under the lock, and its disposal is delayed by 30 seconds
        // without being awaited. A read that already obtained it through Broker() can therefore
        // finish its calls before it is disposed. The symbol map is kept.
        IBroker? old;
        lock (_gate)
        {
            old = _broker;
            _broker = null;
            _cache = null;
            _openCache = null;
            _lastProblem = string.Empty;
        }
        if (old is not null)
            _ = Task.Delay(TimeSpan.FromSeconds(30))
                    .ContinueWith(_ => old is IAsyncDisposable d ? d.DisposeAsync().AsTask() : Task.CompletedTask, TaskScheduler.Default)
                    .Unwrap();
    }

    /// <summary>Reads the orders ledger directly (the attribution work needs it too).</summary>
    public List<OrderRecord> ReadOrders()
    {
        // Lines that OrderRecord.Parse returns null for are skipped, so one bad line does not stop
        // the rest from loading.
        var result = new List<OrderRecord>();
        foreach (var line in Baskets.Ledger.ReadLines(Path.Combine(LedgerDirectory, "orders.jsonl")))
            if (OrderRecord.Parse(line) is { } order) result.Add(order);
        return result;
    }

    /// <summary>The basket outcomes as corrected in the ledger.</summary>
    public List<BasketOutcomeRow> ReadBaskets()
        => Baskets.Ledger.ReadBasketsCorrected(LedgerDirectory);

    /// <summary>Deposits and withdrawals across the decision ledgers.</summary>
    public List<CashMovementRecord> ReadCashMovements()
    {
        var result = new List<CashMovementRecord>();
        // With no ledger directory there are simply no cash movements.
        if (!Directory.Exists(LedgerDirectory)) return result;
        // Every decisions*.jsonl file is read, in ordinal file-name order, so movements come back
        // grouped by file in that order.
        foreach (var file in Directory.GetFiles(LedgerDirectory, "decisions*.jsonl").OrderBy(f => f, StringComparer.Ordinal))
            foreach (var line in Baskets.Ledger.ReadLines(file))
            {
                // The plain substring test cheaply skips most lines; the exact evento check below
                // rejects lines that only mention the text elsewhere.
                if (!line.Contains("movimento_di_cassa", StringComparison.Ordinal)) continue;
                try
                {
                    using var doc = JsonDocument.Parse(line);
                    var root = doc.RootElement;
                    if (!root.TryGetProperty("evento", out var e) || e.GetString() != "movimento_di_cassa") continue;
                    // Timestamps are parsed with the invariant culture; a value with no offset is
                    // taken as UTC, one with an offset is converted to UTC, and a line without a
                    // readable ts is skipped.
                    if (!root.TryGetProperty("ts", out var ts)
                        || !DateTime.TryParse(ts.GetString(), CultureInfo.InvariantCulture,
                                              DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at)) continue;
                    if (!root.TryGetProperty("importo", out var amt)) continue;
                    // The reason is optional and becomes an empty string when absent or null.
                    var reason = root.TryGetProperty("motivazione", out var r) ? r.GetString() ?? string.Empty : string.Empty;
                    result.Add(new CashMovementRecord(at, amt.GetDouble(), reason));
                }
                catch (JsonException) { }
            }
        return result;
    }

    /// <summary>
    /// Unlike Invalidate, this disposes the current broker at once and awaits it; the broker is
    /// cleared first under the lock so it is disposed only once.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        IBroker? old;
        lock (_gate) { old = _broker; _broker = null; }
        if (old is IAsyncDisposable d) await d.DisposeAsync().ConfigureAwait(false);
    }
}
