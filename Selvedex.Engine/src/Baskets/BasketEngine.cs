/*
 * Builds and starts the basket trading engine for one run. The constructor validates the
 * configuration, refuses live mode without the start confirmation, loads the strategy file
 * (seeding it first if it is missing), and connects the broker, ledger, order tracker, decider,
 * executor and settlements, choosing a market-context source along the way. LoadInstrumentsAsync
 * asks the broker for every strategy symbol plus the conversion pairs, builds one price series per
 * quoted instrument, writes instruments.json, and turns each basket definition into a slot. A slot
 * is enabled only when both of its legs are quoted. Tracker events and settlement rows bump
 * section versions. RunAsync always closes the command queue on exit.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Selvedex.Core.Baskets;
using Selvedex.Core.Baskets.History;
using Selvedex.Core.Baskets.Learning;
using Selvedex.Core.Broker;
using Selvedex.Core.Notifications;
using Selvedex.Engine.Configuration;
using Selvedex.Engine.Logging;

namespace Selvedex.Engine.Baskets;

public sealed partial class BasketEngine : IEngine, IAsyncDisposable
{
    // --- stato della sessione corrente ----------------------------------
    private readonly Lock _commandGate = new();
    private readonly List<EngineCommand> _criticalInHand = [];
    private readonly EquityTracker _equity = new();
    private readonly List<double> _volHistory = [];

    // --- comandi ---------------------------------------------------------
    private readonly Lock _gate = new();
    /// <summary>
    /// Each queued command is paired with its own completion source, so whoever enqueues it can
    /// await the CommandResult.
    /// </summary>
    private readonly ConcurrentQueue<(EngineCommand Command, TaskCompletionSource<CommandResult> Reply)> _commands = new();

    /// <summary>
    /// Series keyed by symbol, ignoring case. LoadInstrumentsAsync fills this map and _seriesById
    /// with the same SymbolSeries objects.
    /// </summary>
    private readonly Dictionary<string, SymbolSeries> _series = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<long, SymbolSeries> _seriesById = [];
    private readonly Dictionary<long, (DateTime UtcTime, CostEstimate Estimate, double Equity)> _costs = [];

    private readonly List<BasketSlot> _slots = [];
    /// <summary>
    /// Symbols added only to price currency conversion, not named by the strategy. They get a
    /// shorter series capacity of 500 instead of 6000.
    /// </summary>
    private readonly HashSet<string> _conversionOnly = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<long> _foreignPositions = [];
    private readonly HashSet<long> _knownPositions = [];
    private readonly RealizedToday _today = new();
    private Selvedex.Core.Broker.AccountSnapshot _account = new(DateTime.MinValue, "USD", 0, 0, 0, 0, 0);
    private double _dayStartEquity = double.NaN;
    private readonly DailyLossLatch _dailyLoss = new();
    /// <summary>
    /// Position ids already named in a recorded basket outcome for this account. They are filled at
    /// start-up from the ledger and again by every settlement row.
    /// </summary>
    private readonly HashSet<long> _recordedPositions = [];
    private string _apiState = "non connesso";
    private double _apiLatencyMs = double.NaN;
    private string _username = string.Empty;
    private long _lastHourlyBucket = -1;
    private double _lowestEquityUnexplained = double.NaN;
    private List<PositionInfo> _haltResidue = [];

    // --- autodiagnosi del ciclo --------------------------------------------
    private readonly CycleRunner _cycles = new();

    private DateTime _lastLearningPublishUtc = DateTime.MinValue;
    private long _cycleChangesSeen = -1;
    private DateTime _lastCycleFailureUtc = DateTime.MinValue;
    private LearningHeadline _learningHeadline = LearningHeadline.Unknown;
    private readonly Dictionary<long, int> _orphanAttempts = [];
    private readonly HashSet<long> _orphanReported = [];

    private HashSet<long> _lastPositionIds = [];

    private List<ClassifiedPosition> _classified = [];
    private List<EntrySignature> _signatures = [];
    private string _unreconciledReason = string.Empty;

    private readonly HashSet<long> _vanishedUnsettled = [];

    private string _recoveryCause = string.Empty;
    private DateTime _loopTickUtc = DateTime.MinValue;
    private PositionsView _positionsView = PositionsView.Empty;
    private readonly Dictionary<string, (DateTime Updated, double Mid, double Taken)> _seriesStats = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Accoda una riga al rapporto di bonifica del giorno.</summary>
    private void AppendBonificaReport(ClassifiedPosition c, double realized)
    {
        // Only IO and access errors are caught. They are logged as a warning and the row is
        // dropped; any other exception propagates to the caller.
        try
        {
            Directory.CreateDirectory(_config.Run.ReportsPath);
            // One file per UTC day, named from the current UTC date in yyyyMMdd form.
            string path = Path.Combine(_config.Run.ReportsPath, $"bonifica_{DateTime.UtcNow:yyyyMMdd}.csv");
            // Checked before the writer opens the file, because opening it creates the file; the
            // header is therefore written only once per day.
            bool isNew = !File.Exists(path);
            // UTF8Encoding(false) writes no byte-order mark, so the header starts at the first
            // byte.
            using var stream = new StreamWriter(path, append: true, new System.Text.UTF8Encoding(false));
            if (isNew) stream.WriteLine("ts;position_id;strumento;verso;unita;aperta_utc;pnl_realizzato;basket;motivazione");
            var p = c.Position;
            // Invariant culture keeps the decimal point as a dot inside the semicolon-separated
            // row. Semicolons in the reason become commas so each row keeps its nine columns.
            // Units are printed with up to six decimals, so 1000.5 prints as "1000.5".
            stream.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"{DateTime.UtcNow:O};{p.PositionId};{SymbolOf(p.InstrumentId)};{(p.IsBuy ? "long" : "short")};{p.Units:0.######};{p.OpenedUtc:O};{realized:0.00};{c.Basket};{c.Reason.Replace(';', ',')}"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("rapporto di bonifica non scritto: " + ex.Message);
        }
    }

    /// <summary>
    /// Passes a null venue, so the private constructor trades through the broker connection it
    /// builds itself.
    /// </summary>
    public BasketEngine(BotConfig config, EtoroKeys? keys, bool startConfirmed,
                        IContextProvider? context = null, INotifier? notifier = null,
                        SectionVersions? versions = null)
        : this(config, keys, startConfirmed, context, notifier, versions, venue: null)
    {
    }

    /// <summary>
    /// Come il costruttore pubblico, ma con un broker già montato al posto di quello vero.
    /// </summary>
    internal static BasketEngine OverVenue(BotConfig config, Selvedex.Core.Broker.IBroker? venue,
                                           bool startConfirmed = false,
                                           INotifier? notifier = null)
        => new(config, keys: null, startConfirmed, context: null, notifier, versions: null,
            venue: venue ?? throw new ArgumentNullException(nameof(venue)));

    /// <summary>
    /// The steps run in order: config and mode checks, strategy, broker, folders, ledger, tracker,
    /// then the components that use them.
    /// </summary>
    private BasketEngine(BotConfig config, EtoroKeys? keys, bool startConfirmed,
                         IContextProvider? context, INotifier? notifier,
                         SectionVersions? versions, IBroker? venue)
    {
        ArgumentNullException.ThrowIfNull(config);
        _config = config.Validate();
        _mode = config.Run.Mode;
        _notifier = notifier ?? NullNotifier.Instance;
        _versions = versions ?? new SectionVersions();
        // The check runs before any file, folder or network object is created. In live mode the
        // constructor throws unless startConfirmed is true.
        if (_mode.IsLive() && !startConfirmed)
            throw new InvalidOperationException($"la modalità {_mode} richiede la frase CONFERMO LIVE scritta all'avvio");

        _strategyPath = config.Run.StrategyPath;
        // A missing strategy file is seeded before loading. Warnings from Load are only logged and
        // do not stop start-up.
        if (!File.Exists(_strategyPath))
            AppPaths.SeedStrategyFile(_strategyPath);
        _strategy = BasketStrategyConfig.Load(_strategyPath, out var warnings);
        foreach (string warning in warnings)
            Log.Warn("strategy.json: " + warning);
        _strategy.Validate();
        // The flag is cleared after validation and before hashing, so _configHash is always
        // computed with InvertSignal false.
        _strategy.InvertSignal = false;
        _configHash = _strategy.Hash();

        // The run id is a UTC yyyyMMdd-HHmmss stamp, a dash, and the first six hex digits of a new
        // GUID in "N" format.
        _runId = string.Create(CultureInfo.InvariantCulture,
            $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N").Substring(0, 6)}");

        // Keys are used only when IsComplete is true. Otherwise both ApiKey and UserKey stay empty
        // strings.
        bool hasKeys = keys is { IsComplete: true };
        _etoro = new Selvedex.Etoro.EtoroOptions
        {
            Environment = _mode.IsLive() ? "real" : "demo",
            BaseUrl = config.Etoro.BaseUrl,
            RequestTimeoutSeconds = config.Etoro.RequestTimeoutSeconds,
            FillTimeoutSeconds = config.Etoro.FillTimeoutSeconds,
            UserAgent = config.Etoro.UserAgent,
            ApiKey = hasKeys ? keys!.ApiKey : string.Empty,
            UserKey = hasKeys ? keys!.UserKey : string.Empty,
        };
        // The API key is logged only through KeyStores.Mask, together with the account kind and
        // the date the keys were saved.
        Log.Info(hasKeys
            ? $"chiavi eToro del conto {(_etoro.IsDemo ? "demo" : "REALE")}: {KeyStores.Mask(keys!.ApiKey)} (salvate il {keys.SavedUtc:yyyy-MM-dd})"
            : "nessuna chiave eToro per il conto " + (_etoro.IsDemo ? "demo" : "reale"));

        // The broker connection is built even when a venue is supplied, because Endpoint always
        // reads it. Trading goes through _broker, which prefers the venue.
        _feed = new Selvedex.Etoro.EtoroBroker(_etoro, null)
        {
            OnLog = (message, ex) => Log.Warn(ex is null ? message : message + ": " + ex.Message),
        };

        _dataDir = config.Run.DataPath;
        _marketDir = Path.Combine(_dataDir, "market");
        _statePath = AccountStateFiles.PathFor(_dataDir, _mode);
        _stopFile = Path.Combine(config.Run.BaseDirectory, "STOP");
        Directory.CreateDirectory(_marketDir);
        Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
        _broker = venue ?? _feed;

        // These old Paper-mode files are only reported in the log. They are neither read nor
        // moved.
        foreach (string name in new[] { "paper_state.json", "pending_orders_paper.json" })
        {
            if (File.Exists(Path.Combine(_dataDir, "state", name)))
                Log.Info("data/state/" + name + " è della modalità Paper, che non esiste più: il file resta dov'è e non viene letto");
        }

        _ledger = new Ledger(Path.Combine(_dataDir, "ledger"));
        List<BasketOutcomeRow> baskets = _ledger.ReadBaskets();
        _origins = new PositionOrigins(_ledger.ReadOrders(), baskets);
        // Only basket rows whose mode matches this account's label contribute position ids.
        foreach (BasketOutcomeRow row in baskets.Where(r => RealizedBackfill.SameAccount(r.Mode, ModeLabel)))
            _recordedPositions.UnionWith(PositionMap.NamedPositions(row.Motivazione));

        _tracker = new OrderTracker(Path.Combine(_dataDir, "state", "pending_orders.json"), _mode);
        // Every tracker change is appended to the ledger, added to the origins, and bumps both the
        // Positions and History versions.
        _tracker.Changed += (order, evento) =>
        {
            var record = OrderRecord.From(order, _runId, evento, null);
            _ledger.Order(record);
            _origins.Add(record);
            _versions.Bump(Section.Positions);
            _versions.Bump(Section.History);
        };

        _decider = new BasketDecider(_strategy, null);
        _executor = new BasketExecutor(_broker, _strategy, MidOf, m => Log.Warn(m), _tracker, _mode.ToString());
        // The row callback keeps _origins and _recordedPositions in step with each new settlement.
        // The last callback calls Forget only when _learning is not null.
        _settlements = new Settlements(_ledger, _runId, _notifier, Teach,
            row =>
            {
                _origins.Add(row);
                _recordedPositions.UnionWith(PositionMap.NamedPositions(row.Motivazione));
                _versions.Bump(Section.History);
            },
            s => _learning?.Forget(s.Row.BasketId));

        // With no context supplied, the engine creates its own feed provider, marks it as owned,
        // and bumps the Market version on each publish. A supplied context is not marked as owned.
        if (context is null)
        {
            var feedContext = new FeedContextProvider(_dataDir, config.Etoro.UserAgent, config.Run.FeedsBaseUrl);
            feedContext.Published += _ => _versions.Bump(Section.Market);
            _context = feedContext;
            _ownsContext = true;
        }
        else
        {
            _context = context;
        }
        _contextRefresher = new ContextRefresher(_context);
    }

    public string Endpoint => _feed.Endpoint;

    public string RunId => _runId;

    public OrphanPolicy OrphanPolicy { get; set; }

    private string ModeLabel => _mode.ToString();

    private string PresetLabel => _decider.Preset.Label;

    /// <summary>
    /// An empty entry preset falls back to the decider's current preset label.
    /// </summary>
    private string EntryPresetOf(BasketPosition p) => p.Preset.Length > 0 ? p.Preset : PresetLabel;

    /// <summary>
    /// Returns null when the symbol has no series or its series has no quote yet. The executor
    /// receives this method as its mid-price source.
    /// </summary>
    private double? MidOf(string symbol)
        => _series.TryGetValue(symbol, out var series) && series.HasQuote ? series.Mid : null;

    /// <summary>
    /// Unknown ids fall back to the number itself as an invariant string, so 1234 becomes "1234".
    /// </summary>
    private string SymbolOf(long instrumentId)
        => _seriesById.TryGetValue(instrumentId, out var series)
            ? series.Symbol
            : instrumentId.ToString(CultureInfo.InvariantCulture);

    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            await RunCoreAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            // Runs whether RunCoreAsync finishes, throws or is cancelled.
            CloseCommands();
        }
    }

    internal async Task LoadInstrumentsAsync(CancellationToken ct)
    {
        List<string> symbols = _strategy.Symbols(_strategy.PreferDirectCross);
        foreach (string pair in ConversionPairs)
        {
            // A conversion pair is added and flagged only if the strategy does not already use it.
            // A pair the strategy trades keeps the full 6000 capacity.
            if (!symbols.Contains(pair, StringComparer.OrdinalIgnoreCase))
            {
                symbols.Add(pair);
                _conversionOnly.Add(pair);
            }
        }

        IReadOnlyList<Instrument> instruments = await _broker.GetInstrumentsAsync(symbols, ct).ConfigureAwait(false);
        // ToDictionary requires the symbols returned by the broker to be unique, ignoring case.
        var bySymbol = instruments.ToDictionary(i => i.Symbol, StringComparer.OrdinalIgnoreCase);
        foreach (string symbol in symbols)
        {
            if (bySymbol.TryGetValue(symbol, out var instrument))
            {
                bool conversionOnly = _conversionOnly.Contains(symbol);
                // Every series uses a 15-minute interval. Conversion-only symbols hold 500 entries
                // and traded symbols hold 6000.
                var series = new SymbolSeries(instrument, BarInterval, conversionOnly ? 500 : 6000);
                _series[symbol] = series;
                _seriesById[instrument.Id] = series;
                Log.Info($"[{symbol}] id {instrument.Id}: {(conversionOnly ? "solo per la conversione della valuta" : instrument.Notes)}");
            }
            else if (_conversionOnly.Contains(symbol))
            {
                Log.Warn("[" + symbol + "] non quotato da eToro: la valuta che prezza resta senza tasso di conversione");
            }
            else
            {
                Log.Warn("[" + symbol + "] non quotato da eToro: i basket che lo usano vengono disattivati");
            }
        }

        // The file lists every instrument the broker returned, conversion-only ones included, and
        // is written before any slot is built.
        WriteInstrumentsFile(instruments);

        foreach (BasketDefinition definition in _strategy.Baskets)
        {
            // Definitions whose two legs yield no synthetic cross get no slot and produce no log
            // line.
            if (!SyntheticCross.TryDerive(definition.A, definition.B, out var cross))
                continue;
            SymbolSeries? a = _series.GetValueOrDefault(definition.A);
            SymbolSeries? b = _series.GetValueOrDefault(definition.B);
            bool available = a is not null && b is not null;
            var slot = new BasketSlot
            {
                Definition = definition,
                Cross = cross,
                A = a ?? MissingSeries(definition.A),
                B = b ?? MissingSeries(definition.B),
                Available = available,
                Enabled = definition.Enabled && available,
                DisabledReason = DisabledReasonOf(definition.Enabled, available),
            };
            _slots.Add(slot);
            Log.Info($"[{slot.Name}] {cross.Describe()}{(slot.Enabled ? string.Empty : " — DISATTIVATO: " + slot.DisabledReason)}");
        }

        // The placeholder has id 0, leverage [1], opening and shorting disallowed, and the note
        // "mancante".
        static SymbolSeries MissingSeries(string symbol)
            => new(new Instrument(0, symbol, symbol, "Forex", PipMath.Pip(symbol), PipMath.Digits(symbol),
                    0, 0, 0, [1], false, false, 0, 0, "mancante"),
                BarInterval, 500);
    }

    /// <summary>
    /// A strategy-level disable is reported ahead of unavailability. The reason is empty only when
    /// the basket is both enabled and available.
    /// </summary>
    private static string DisabledReasonOf(bool enabled, bool available)
    {
        if (!enabled)
            return "disattivato nella strategia (Impostazioni ▸ Strategia)";
        return available ? string.Empty : "uno dei due strumenti non è quotato da eToro";
    }

    private void WriteInstrumentsFile(IReadOnlyList<Instrument> instruments)
    {
        try
        {
            string path = Path.Combine(_config.Run.BaseDirectory, "instruments.json");
            using var buffer = new MemoryStream();
            // The inner using disposes the JSON writer, flushing it into the buffer before ToArray
            // reads the bytes.
            using (var json = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
            {
                json.WriteStartObject();
                json.WriteString("updatedUtc", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                json.WriteString("environment", _etoro.Environment);
                json.WriteStartArray("instruments");
                foreach (var instrument in instruments)
                {
                    json.WriteStartObject();
                    json.WriteNumber("id", instrument.Id);
                    json.WriteString("symbol", instrument.Symbol);
                    json.WriteString("displayName", instrument.DisplayName);
                    json.WriteString("type", instrument.Type);
                    json.WriteNumber("pip", instrument.Pip);
                    json.WriteNumber("digits", instrument.Digits);
                    json.WriteNumber("minExposureUsd", instrument.MinExposure);
                    json.WriteNumber("maxUnitsPerOrder", instrument.MaxUnitsPerOrder);
                    json.WriteStartArray("allowedLeverages");
                    foreach (int leverage in instrument.AllowedLeverages)
                        json.WriteNumberValue(leverage);
                    json.WriteEndArray();
                    json.WriteBoolean("allowOpen", instrument.AllowOpen);
                    json.WriteBoolean("allowShort", instrument.AllowShort);
                    json.WriteNumber("minStopLossPct", instrument.MinStopLossPct);
                    json.WriteNumber("maxStopLossPct", instrument.MaxStopLossPct);
                    json.WriteString("notes", instrument.Notes);
                    json.WriteEndObject();
                }
                json.WriteEndArray();
                json.WriteEndObject();
            }
            // The JSON is written to a .tmp file and then moved over the target with overwrite, so
            // instruments.json is replaced in one step rather than rewritten in place.
            File.WriteAllBytes(path + ".tmp", buffer.ToArray());
            File.Move(path + ".tmp", path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("instruments.json non scritto: " + ex.Message);
        }
    }

    /// <summary>
    /// Delegates to TelegramNotifier.Escape.
    /// </summary>
    private static string TelegramEscape(string s) => TelegramNotifier.Escape(s);
}
