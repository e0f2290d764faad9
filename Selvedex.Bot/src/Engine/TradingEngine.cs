using System.Diagnostics;
using System.Globalization;
using System.IO;
using Selvedex.Alpaca;
using Selvedex.Alpaca.Rest;
using Selvedex.Alpaca.Streaming;
using Selvedex.Bot.Configuration;
using Selvedex.Bot.Diagnostics;
using Selvedex.Bot.Logging;
using Selvedex.Core.Market;
using Selvedex.Core.Portfolio;
using Selvedex.Core.Risk;
using Selvedex.Core.Strategies;

namespace Selvedex.Bot.Engine;

/// <summary>
/// The wiring of the whole robot: it owns the order routers, the market-data state, the
/// risk engine and the portfolio book, and connects the two WebSocket channels to all of
/// them.
///
/// Thread model
/// ------------
/// • The market-data channel's receive task calls <see cref="HandleTrade"/> /
///   <see cref="HandleBar"/> / <see cref="HandleQuote"/> inline.  No other thread touches
///   that symbol's state, and the mutable it owns (the aggregator, the book) is only ever
///   read elsewhere through the book's snapshotting view, so the strategies are
///   single-threaded by construction.
/// • The trade-updates receive task calls <see cref="HandleTradeUpdate"/> inline, which is
///   the only thread that writes fills to the book.
/// • The <see cref="ExecutionRouter"/> thread is the only thread that sends orders.
///
/// Signals therefore flow strategy → router in one direction, and fills flow
/// stream → book in the other.
/// </summary>
public sealed class TradingEngine : IAsyncDisposable
{
    private readonly BotConfig _config;
    private readonly AlpacaTradingClient _trading;
    private readonly AlpacaDataClient _data;
    private readonly RiskEngine _risk;
    private readonly TradeJournal _journal;
    private readonly AnalyticsLog _analytics;
    private readonly bool _logMarketData;
    private readonly SessionGuard _session;
    private readonly MarketDataStream _marketData;
    private readonly TradeUpdateStream _tradeUpdates;
    private readonly ExecutionRouter _router;
    private readonly SymbolPipeline[] _pipelines;        // by market-data symbol id
    private readonly string[] _symbols;
    private readonly AssetClass _assetClass;
    private readonly int _minutesPerBar;

    private DateOnly _flattenedForSession;
    private DateTime _lastReconcileUtc;
    private DateTime _lastStatusUtc;
    private DateTime _lastExplainUtc;
    private DateTime _lastHistoryUtc;

    private const int RecentOrderLimit = 200;

    private readonly PortfolioBook _book = new();
    private readonly AccountState _account = new();
    private readonly Metrics _metrics = new();
    private readonly Dictionary<string, string> _lastIntent = new(StringComparer.OrdinalIgnoreCase);
    // Serialises aggregator and strategy work between the market-data thread and the supervisor.
    private readonly object _barLock = new();
    private AlpacaOrder[] _recentOrders = Array.Empty<AlpacaOrder>();

    public AlpacaPortfolioHistory PortfolioHistory { get; private set; } = AlpacaPortfolioHistory.Empty;

    public TradingEngine(BotConfig config)
    {
        _config = config.Validate();
        _assetClass = config.Engine.ResolvedAssetClass;
        // Whole minutes per bar, never below one, so a sub-minute timeframe still divides cleanly
        // in the warm-up sizing and the bucket arithmetic. A 15-minute frame gives 900 / 60 = 15.
        _minutesPerBar = Math.Max(1, config.Engine.ResolvedTimeFrame.Seconds() / 60);
        _symbols = config.EnabledSymbols.Select(s => s.Symbol.Trim()).ToArray();

        _trading = new AlpacaTradingClient(config.Alpaca);
        _data = new AlpacaDataClient(config.Alpaca);
        _risk = new RiskEngine(config.Risk);
        _journal = new TradeJournal(config.Logging.ResolvePath(config.Logging.TradeJournal));
        _analytics = new AnalyticsLog(config.Logging);
        _logMarketData = config.Logging.LogMarketData && Log.IsEnabled(LogLevel.Trace);

        _session = new SessionGuard(_trading, config.Engine);

        _marketData = new MarketDataStream(config.Alpaca, _symbols, _assetClass, true, true, true);
        _tradeUpdates = new TradeUpdateStream(config.Alpaca);

        // Build the per-symbol state against the *confirmed* subscription list: an
        // unsubscribed symbol must not be traded.
        _pipelines = new SymbolPipeline[_marketData.Symbols.Count];
        foreach (var local in config.EnabledSymbols)
        {
            // Resolve returns a negative id for a symbol the stream did not confirm; such a symbol
            // gets no pipeline and its slot in _pipelines stays null, which every handler checks
            // for.
            var id = _marketData.Symbols.Resolve(local.Symbol.Trim());
            if (id < 0) continue;
            _pipelines[id] = new SymbolPipeline(id, local.Symbol.Trim(),
                                                StrategyFactory.Create(local.Strategy, local.ToStrategyParameters()),
                                                _minutesPerBar);
        }

        _router = new ExecutionRouter(_trading, _book, _risk, _account, _session,
                                      config.Engine, _metrics, _journal, _analytics, _pipelines);
    }

    public Metrics Metrics => _metrics;
    public PortfolioBook Book => _book;
    public AccountState Account => _account;
    public RiskEngine Risk => _risk;
    public SessionGuard Session => _session;
    public BotConfig Config => _config;
    public MarketDataStream MarketData => _marketData;
    public TradeUpdateStream TradeUpdates => _tradeUpdates;
    public AlpacaTradingClient Trading => _trading;
    public IReadOnlyList<AlpacaOrder> RecentOrders => Volatile.Read(ref _recentOrders);
    public ExecutionRouter Router => _router;

    public double StartEquity { get; private set; }
    public DateTime StartedAtUtc { get; private set; }
    public double PreviousCloseEquity { get; private set; }

    /// <summary>One entry per traded instrument — what the console UI renders.</summary>
    public IReadOnlyList<SymbolPipeline> Pipelines
    {
        get
        {
            var list = new List<SymbolPipeline>(_pipelines.Length);
            foreach (var p in _pipelines)
                if (p is not null) list.Add(p);
            return list;
        }
    }

    /// <summary>
    /// Start the whole machine.  Listing below is deliberately sparse on error handling —
    /// anything that throws here names a mis-configured credential, symbol or strategy,
    /// and failing loudly at start-up beats discovering it later.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        PrintBanner();

        // Reach both APIs and read the account before any strategy sees a bar.
        await Task.WhenAll(_trading.WarmupAsync(ct), _data.WarmupAsync(ct)).ConfigureAwait(false);

        var account = await _trading.GetAccountAsync(ct).ConfigureAwait(false);
        _account.Update(account);
        StartEquity = (double)account.Equity;
        StartedAtUtc = DateTime.UtcNow;
        PreviousCloseEquity = (double)account.LastEquity;

        Log.Info(string.Create(CultureInfo.InvariantCulture,
                 $"account {account.AccountNumber} status={account.Status} "
               + $"equity={account.Equity:F2} buyingPower={account.BuyingPower:F2} "
               + $"pdt={account.PatternDayTrader} shorting={account.ShortingEnabled}"));

        if (!account.CanTrade)
            throw new InvalidOperationException(
                $"Alpaca reports the account cannot trade (status={account.Status}, "
                + $"blocked={account.TradingBlocked || account.AccountBlocked}).");

        if (_config.Risk.AllowShorting && !account.ShortingEnabled)
            Log.Warn("risk.allowShorting is true but the account cannot short; short entries will be refused by Alpaca.");

        _session.OnNewSession = OnNewSession;
        await _session.RefreshAsync(ct).ConfigureAwait(false);

        _risk.StartSession((double)account.Equity, _session.SessionDate);

        Log.Info("session: " + _session.Describe());

        await ReconcilePositionsAsync(ct).ConfigureAwait(false);
        await WarmupStrategiesAsync(ct).ConfigureAwait(false);

        WireStreams();

        _router.Start(ct);
        await _tradeUpdates.StartAsync(ct).ConfigureAwait(false);
        await _marketData.StartAsync(ct).ConfigureAwait(false);

        Log.Info("engine running — press Ctrl+C to stop");

        await SuperviseAsync(ct).ConfigureAwait(false);
    }

    private void PrintBanner()
    {
        var mode = _config.Engine.DryRun ? "DRY-RUN (no orders will be sent)"
                 : _config.Alpaca.Paper ? "PAPER"
                 : "*** LIVE MONEY ***";
        Log.Info("──────────────────────────────────────────────────────────────");
        Log.Info($" Selvedex trading engine   mode={mode}");
        Log.Info($" endpoint={_trading.BaseUrl}  feed={_config.Alpaca.DataFeed}  assetClass={_assetClass}");
        Log.Info($" timeframe={_config.Engine.TimeFrame}  symbols={_symbols.Length}  "
               + $"brackets={_config.Engine.UseBracketOrders}  entries={_config.Engine.EntryOrderType}");
        Log.Info($" risk: {_config.Risk.MaxRiskPerTradePct:P2}/trade, max {_config.Risk.MaxOpenPositions} positions, "
               + $"daily stop {_config.Risk.MaxDailyLossPct:P1}");
        foreach (var s in _config.EnabledSymbols)
            Log.Info($"   {s.Symbol,-12} {s.Strategy}");
        Log.Info("──────────────────────────────────────────────────────────────");
    }

    /// <summary>
    /// Replay recent history through every strategy so it is warm before live data arrives.
    ///
    /// The warm-up history is downloaded at the *configured timeframe* — bars must come
    /// from the same cadence the strategy will be trading on.  The range is widened
    /// accordingly so a larger bar still yields enough of them.
    /// </summary>
    private async Task WarmupStrategiesAsync(CancellationToken ct)
    {
        var want = _config.Engine.WarmupBars;
        if (want <= 0)
        {
            Log.Warn("warmup is disabled; strategies will need live bars before they can signal");
            return;
        }

        // How many bars of the configured timeframe a day yields, so the download range
        // is sized to what will actually come back.
        var barsPerDay = _assetClass == AssetClass.Crypto
            ? 1440d / _minutesPerBar          // around the clock, on every day of the week
            : 390d / _minutesPerBar;          // the regular session only
        // Days of data needed for the requested bar count, rounded up. For example 200 bars on
        // 5-minute equity bars is 390 / 5 = 78 bars a day, so ceil(200 / 78) = 3 days; the
        // Max(1.0, …) keeps a frame longer than a day from dividing by less than one.
        var tradingDays = (int)Math.Ceiling(want / Math.Max(1.0, barsPerDay));
        // Extra calendar days cover weekends and holidays when equities do not trade; crypto
        // trades every day and needs less. The 3 days above become 8 calendar days back.
        var calendarDays = tradingDays + (_assetClass == AssetClass.Crypto ? 2 : 5);   // weekend padding

        var end = DateTime.UtcNow;
        // At least two days back, so even a tiny warm-up request reaches across the previous
        // session.
        var start = end.AddDays(-Math.Max(2, calendarDays));
        var stopwatch = Stopwatch.GetTimestamp();

        Dictionary<string, List<Bar>> history;
        try
        {
            history = await _data.GetBarsAsync(_symbols, _config.Engine.ResolvedTimeFrame, start,
                                               null, _assetClass, want, ct)
                                 .ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Log.Warn($"warmup download failed ({e.Message}); strategies will warm up on live bars");
            return;
        }

        var replayed = 0;
        foreach (var pipe in _pipelines)
        {
            if (pipe is null || !history.TryGetValue(pipe.Symbol, out var bars)) continue;

            // History is replayed as if flat: the strategy must not act on a position from the
            // past, and any signal it returns here is thrown away.
            var flat = PositionView.Flat(pipe.Symbol);
            foreach (var bar in bars)
            {
                // The strategy sees each bar before the pipeline records it as the last bar, the
                // same order Decide uses, except that Decide records the bar first; the replay
                // also leaves the book untouched.
                pipe.Strategy.OnBar(in bar, in flat);
                pipe.OnBarClosed(in bar);
                replayed++;
            }
            Log.Info($"warmup {pipe.Symbol,-12} {bars.Count,4} bars  ready={pipe.Strategy.IsReady} "
                   + $"(needs {pipe.Strategy.WarmupBars})");
        }
        Log.Info($"warmup complete: {replayed} bars in {Stopwatch.GetElapsedTime(stopwatch).TotalMilliseconds:F0}ms");
    }

    private void WireStreams()
    {
        void log(string m, Exception? e) { if (e is null) Log.Info(m); else Log.Warn(m); }

        _marketData.OnLog = log;
        // Both streams share the same logger, which logs at Warn only when an exception is passed.
        _tradeUpdates.OnLog = _marketData.OnLog;

        _marketData.OnBar = HandleBar;
        _marketData.OnQuote = HandleQuote;
        _marketData.OnTrade = HandleTrade;
        _tradeUpdates.OnTradeUpdate = HandleTradeUpdate;

        _marketData.OnLiveChanged = live => Log.Info(live ? "market data stream is live" : "market data stream went down");
        _tradeUpdates.OnLiveChanged = live => Log.Info(live ? "trade updates stream is live" : "trade updates stream went down");
    }

    // ───────────────────────────── market data path ─────────────────────────────
    //
    // HOT PATH: the receive task that calls these never blocks.  Sending an order happens
    // on the router thread.

    private void HandleBar(int symbolId, string symbol, in Bar bar)
    {
        var t0 = Stopwatch.GetTimestamp();
        _metrics.CountBar();
        var pipe = PipelineFor(symbolId);
        if (pipe is null) return;

        // Stamp the period's order flow from the BBO observed during it, then aggregate.
        // Attaching before ``OnBarClosed`` lets the strategy's *next* decision read it.
        var enriched = pipe.AttachOrderFlow(in bar);

        // Every bar on the wire is reported, not just the ones that close ours: a strategy
        // on fifteen- or thirty-minute bars otherwise leaves the console silent for far
        // too long.
        if (_config.Logging.LogEveryBar)
        {
            Log.Info(string.Create(CultureInfo.InvariantCulture,
                     $"[{symbol}] barra {enriched.TimeUtc:HH:mm} "
                   + $"O {enriched.Open:N2}  H {enriched.High:N2}  L {enriched.Low:N2}  C {enriched.Close:N2}  "
                   + $"vol {enriched.Volume:N4}  ({enriched.Close - enriched.Open:+0.00;-0.00;0.00} "
                   + $"{(enriched.Open > 0 ? (enriched.Close - enriched.Open) / enriched.Open : 0):+0.00%;-0.00%;0.00%})"));
        }

        // The aggregator folds wire bars into the configured timeframe and only reports true when
        // a full period has closed; every other wire bar stops here.
        lock (_barLock)
        {
            if (!pipe.Aggregator.TryAdd(in enriched, out var closed))
                return;
            // A period already evaluated through the REST poll is not evaluated again.
            var bucket = TimeSpan.TicksPerMinute * _minutesPerBar;
            if (closed.TimeUtc.Ticks / bucket <= pipe.LastBar.TimeUtc.Ticks / bucket) return;

            Log.Info(string.Create(CultureInfo.InvariantCulture,
                     $"[{symbol}] barra {_config.Engine.TimeFrame} CHIUSA {closed.TimeUtc:yyyy-MM-dd HH:mm} "
                   + $"C {closed.Close:N2} — valuto la strategia"));

            Decide(pipe, symbol, in closed, t0);
        }
    }

    /// <summary>Close a bar: advance the session, value the position, and ask the strategy.</summary>
    private void Decide(SymbolPipeline pipe, string symbol, in Bar closed, long startedAt)
    {
        // The pipeline and the book are brought up to the closed bar before the strategy runs, so
        // the position view it receives is marked at this close.
        pipe.OnBarClosed(in closed);
        _book.Mark(symbol, closed.Close);
        _book.OnBarClosed(symbol);

        var position = _book.View(symbol);
        var signal = pipe.Strategy.OnBar(in closed, in position);
        _metrics.BarToSignal.RecordSince(startedAt);

        // Everything the decision saw, and what answered, before anything else happens.  The
        // decision id ties this record and the execution records the router writes for it.
        var decisionId = _analytics.NextDecisionId();
        _analytics.Decision(decisionId, symbol, in closed, pipe.Strategy,
                            in position, in signal, pipe.LastQuote,
                            pipe.QuoteAge == TimeSpan.MaxValue ? -1.0 : pipe.QuoteAge.TotalSeconds,
                            _account.Equity, _session.IsOpen, _risk.IsHalted);

        // Narrate the decision, not just the eventual fill: a strategy can run for an hour
        // and never trade, and the only way to tell "watching" from "broken" is a line
        // that says it was watching.  ``Explain`` is what it currently sees; the verdict
        // is what it just did about it.
        var verdict = signal.Kind switch
        {
            SignalKind.EnterLong  => $"COMPRO — {signal.Reason}",
            SignalKind.EnterShort => $"VENDO ALLO SCOPERTO — {signal.Reason}",
            SignalKind.Exit       => $"CHIUDO — {signal.Reason}",
            _                     => $"NON FACCIO NULLA — {pipe.Strategy.Explain(closed.Close, in position)}",
        };
        Log.Info($"[{symbol}] {verdict}");
        if (Log.IsEnabled(LogLevel.Debug))
        {
            var internals = string.Join("  ", pipe.Strategy.Diagnostics.Select(m =>
                string.Create(CultureInfo.InvariantCulture, $"{m.Name}={m.Value:F4}")));
            Log.Debug($"[{symbol}] stato interno: {internals}");
        }

        PublishSignal(pipe, in signal, closed.Close, in position, decisionId);
    }

    /// <summary>
    /// Quote path: keep the local BBO fresh and keep the mark-to-market current.
    ///
    /// This is also where a strategy's <b>local</b> stop is enforced, between bars, before
    /// the strategy itself is asked about the quote.
    /// </summary>
    private void HandleQuote(int symbolId, string symbol, in Quote quote)
    {
        _metrics.CountQuote();
        var pipe = PipelineFor(symbolId);
        if (pipe is null || !quote.IsValid) return;

        pipe.OnQuote(in quote);
        // Quotes move the mark to the mid between bars, so unrealized P&L and local stops stay
        // current.
        _book.Mark(symbol, quote.Mid);

        if (_logMarketData)
            Log.Trace(string.Create(CultureInfo.InvariantCulture,
                      $"{symbol} quote {quote.BidPrice:F2} x {quote.AskPrice:F2} spread {quote.RelativeSpread:P3}"));

        var position = _book.View(symbol);
        // Local exits and the strategy's quote hook only matter while holding a position; flat
        // symbols stop here.
        if (position.IsFlat) return;

        // The pipeline's local stop is checked first and wins; when it fires the strategy is not
        // asked about this quote.
        if (pipe.ShouldExitLocally(quote.Mid, position.Quantity, out var reason))
        {
            PublishSignal(pipe, Signal.Exit(reason), quote.Mid, in position, _analytics.NextDecisionId());
            return;
        }

        var signal = pipe.Strategy.OnQuote(in quote, in position);
        PublishSignal(pipe, in signal, quote.Mid, in position, _analytics.NextDecisionId());
    }

    /// <summary>
    /// Print path: keep the last traded price fresh and hand every print, with its
    /// aggressor side, to the symbol's pipeline.
    ///
    /// IEX does not carry an order book over the WebSocket, so the print itself is the
    /// only depth data the feed has: it tells us where the last agreed price sits inside
    /// the bid and ask the quote stream gave us.
    /// </summary>
    private void HandleTrade(int symbolId, string symbol, in Tick tick, Aggressor aggressor)
    {
        _metrics.CountTrade();
        var pipe = PipelineFor(symbolId);
        // Prints with no usable price are ignored so they never reach the mark or the order-flow
        // counters.
        if (pipe is null || tick.Price <= 0) return;

        // The second flag says whether the side is known, so a print with an unknown aggressor is
        // not counted as selling.
        pipe.OnTrade(in tick, aggressor == Aggressor.Buyer, aggressor != Aggressor.Unknown);
        _book.Mark(symbol, tick.Price);
        if (_logMarketData)
            Log.Trace(string.Create(CultureInfo.InvariantCulture,
                      $"{symbol} print {tick.Price:F2} x {tick.Size:F6} taker={aggressor}"));
    }

    /// <summary>
    /// Decide whether a signal is allowed to become an order, and if so hand it to the router.
    /// This is the single choke point where risk and session state are consulted.
    /// </summary>
    private void PublishSignal(SymbolPipeline pipe, in Signal signal, double referencePrice,
                               in PositionView position, long decisionId)
    {
        if (signal.Kind == SignalKind.None) return;

        if (signal.Kind == SignalKind.Exit)
        {
            // An exit with nothing to close is dropped, and TryClaimExit latches the symbol so
            // repeated exit signals from quotes and bars send only one closing order until the
            // latch is released.
            if (position.IsFlat || !pipe.TryClaimExit()) return;
            _metrics.CountSignal();
            EnqueueOrRelease(pipe, in signal, referencePrice, decisionId, isExit: true);
            return;
        }

        // An entry is suppressed while we are already in a position, while one is in
        // flight, while the risk engine has stood us down, or outside tradable hours.
        if (!position.IsFlat || pipe.EntryInFlight || _risk.IsHalted
            || !_session.CanOpenNewPositions || !pipe.Strategy.IsReady)
        {
            var why = !position.IsFlat ? "already in position"
                    : pipe.EntryInFlight ? "an entry is already in flight"
                    : _risk.IsHalted ? "trading halted: " + _risk.HaltReason
                    : !_session.CanOpenNewPositions ? "session not accepting new positions"
                    : "strategy still warming up";
            Log.Debug($"{pipe.Symbol}: {signal.Kind} suppressed — {why}");
            _analytics.Execution(decisionId, pipe.Symbol, signal.EntrySide, "suppressed", false,
                                 "Suppressed", why,
                                 0, referencePrice, signal.StopPrice, signal.TargetPrice,
                                 _account.Equity, _account.BuyingPower, _book.GrossExposure,
                                 _book.OpenPositionCount, null, null, 0);
            return;
        }

        _metrics.CountSignal();
        EnqueueOrRelease(pipe, in signal, referencePrice, decisionId, isExit: false);
    }

    private void EnqueueOrRelease(SymbolPipeline pipe, in Signal signal, double referencePrice, long decisionId, bool isExit)
    {
        var intent = new ExecutionIntent(pipe.Id, pipe.Symbol, signal, referencePrice,
                                         Stopwatch.GetTimestamp(), decisionId);
        // Enqueue returning false means the router queue refused the intent; the signal is then
        // dropped, not retried.
        if (_router.Enqueue(in intent)) return;

        Log.Warn($"{pipe.Symbol}: execution queue refused an intent; dropping the signal");
        // A refused exit gives back its claim, otherwise the symbol could never exit again. An
        // entry latch is not taken here, so nothing is released for entries.
        if (isExit) pipe.ReleaseExit();
    }

    // ─────────────────────────────────── trade updates ──────────────────────────────────
    //
    // Fills are applied here, on the receive thread, so the book never lags the tape.
    // Rejections and cancellations are logged rather than reconciled — polling
    // /v2/positions is the robust path back to truth, and ``ReconcilePositionsAsync``
    // runs on the supervisor tick, but the terminal hook releases the per-symbol latch so
    // a dead order never wedges a strategy.

    private void HandleTradeUpdate(TradeUpdate update)
    {
        // May be null for a symbol this engine does not trade, such as a position opened outside
        // it; the book is still updated, and only the pipeline calls are skipped.
        var pipe = PipelineFor(update.Symbol);

        // Only real executions with a positive quantity and price change the book; other events
        // such as new or accepted do nothing here.
        if (update.IsExecution && update.Quantity > 0 && update.Price > 0)
        {
            var fill = _book.ApplyFill(update.Symbol, update.Side, update.Quantity, update.Price, update.TimestampUtc);
            _metrics.CountOrderFilled();

            // Realized P&L feeds the risk engine's daily loss count, and only when a fill actually
            // closed part of a position.
            if (fill.RealizedPnlDelta != 0)
                _risk.RecordRealizedPnl(fill.RealizedPnlDelta);

            // Prefer Alpaca's own numbers when they differ from our fold — they are the
            // account, ours is an estimate built from the same events.
            if (Math.Abs(fill.QuantityAfter - update.PositionQuantity) > 1e-6)
                _book.Reconcile(update.Symbol, update.PositionQuantity,
                                _book.View(update.Symbol).AverageEntryPrice, update.Price);

            Log.Info(string.Create(CultureInfo.InvariantCulture,
                     $"FILL  {update.Symbol} {update.Side} {update.Quantity:0.####} @ {update.Price:F2} "
                   + $"position={update.PositionQuantity:0.####} realized={fill.RealizedPnlDelta:F2}"));
            _journal.Record("fill", update.Symbol, update.Side, update.Quantity, update.Price,
                            update.Event, update.Order.Id,
                            realizedPnl: fill.RealizedPnlDelta, equity: _account.Equity);

            // Once the position is flat, the pipeline's local stop and target are dropped so they
            // cannot fire on the next position.
            if (fill.Closed) pipe?.ClearProtection();
        }
        else if (update.Event is "rejected" or "canceled" or "expired")
        {
            Log.Warn($"{update.Symbol}: order {update.Event} (status={update.Order.Status}, id={update.Order.Id})");
            _journal.Record(update.Event, update.Symbol, update.Side,
                            update.Order.Quantity, update.Order.LimitPrice,
                            "order " + update.Event, update.Order.Id);
        }

        // Any terminal event, whether filled, rejected, canceled or expired, clears the entry
        // latch so the strategy can enter again.
        if (update.IsTerminal) pipe?.ReleaseEntry();
    }

    // ───────────────────────────────────── supervision ─────────────────────────────────────

    private async Task SuperviseAsync(CancellationToken ct)
    {
        var reconcileEvery = TimeSpan.FromSeconds(_config.Engine.ReconcileSeconds);
        // Status output is at most every ten seconds and intent at most every second, whatever the
        // config says.
        var statusEvery = TimeSpan.FromSeconds(Math.Max(10, _config.Engine.StatusSeconds));
        var explainEvery = TimeSpan.FromSeconds(Math.Max(1, _config.Engine.ExplainSeconds));

        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                var now = DateTime.UtcNow;

                // Session refresh first so the session date and flatten window are current; then
                // reconciliation, so the end-of-day check counts open positions from Alpaca's
                // numbers.
                if (now - _lastReconcileUtc >= reconcileEvery)
                {
                    // The timestamp is set before the awaits, so a slow pass is not run again on
                    // the next one-second tick.
                    _lastReconcileUtc = now;
                    await _session.RefreshAsync(ct).ConfigureAwait(false);
                    await ReconcileAsync(ct).ConfigureAwait(false);
                    await EnforceEndOfDayAsync(ct).ConfigureAwait(false);
                }

                if (now - _lastExplainUtc >= explainEvery)
                {
                    _lastExplainUtc = now;
                    LogIntent();
                }

                if (now - _lastStatusUtc >= statusEvery)
                {
                    _lastStatusUtc = now;
                    LogStatus();
                }
            }
        }
        catch (OperationCanceledException)
        {
            Log.Info("shutdown requested");
        }
    }

    /// <summary>
    /// Poll for freshly <i>closed</i> bars.
    ///
    /// The live bar stream is the primary bar source, but a stream can be silently wrong in
    /// ways no amount of reconnect logic sees.  REST history is the independent
    /// cross-check: every pass re-reads the recent past and feeds anything not yet seen
    /// through the same <see cref="SymbolPipeline"/> the stream uses.
    ///
    /// Two things keep this from double-counting.  Only bars <i>strictly newer</i> than the
    /// last one a pipeline evaluated are considered, and the currently-forming bar is left
    /// to the aggregator's own period clock.
    /// </summary>
    private async Task PollClosedBarsAsync(CancellationToken ct)
    {
        try
        {
            // Wide enough to straddle a reconnect, narrow enough to stay a few bars.
            var from = DateTime.UtcNow.AddMinutes(-_minutesPerBar * 5d);
            var history = await _data.GetBarsAsync(_symbols, _config.Engine.ResolvedTimeFrame, from,
                                                   null, _assetClass, 5, ct)
                                     .ConfigureAwait(false);

            foreach (var pipe in _pipelines)
            {
                if (pipe is null || !history.TryGetValue(pipe.Symbol, out var bars)) continue;

                lock (_barLock)
                foreach (var bar in bars)
                {
                    // Bars at or before the pipeline's last evaluated bar were already decided on,
                    // whether they came from the stream or from an earlier poll.
                    if (bar.TimeUtc <= pipe.LastBar.TimeUtc) continue;      // already evaluated
                    // A bar whose period has not ended yet is still forming and is left to the
                    // aggregator, so it is not evaluated twice.
                    if (bar.TimeUtc >= CurrentBucketStart()) continue;      // period still open

                    Log.Info(string.Create(CultureInfo.InvariantCulture,
                             $"{pipe.Symbol} barra chiusa {bar.TimeUtc:yyyy-MM-dd HH:mm} C{bar.Close:F2} — valuto la strategia"));
                    // Polled bars go straight to Decide at the configured timeframe, skipping the
                    // aggregator and order-flow stamping the stream path uses.
                    Decide(pipe, pipe.Symbol, in bar, Stopwatch.GetTimestamp());
                }
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Log.Debug("bar poll failed: " + e.Message);
        }
    }

    private DateTime CurrentBucketStart()
    {
        // Start of the current period, found by rounding UTC time down to a multiple of the bar
        // length counted from DateTime's zero tick. With 15-minute bars, 10:07:30 becomes
        // 10:00:00.
        var seconds = 60L * _minutesPerBar;
        var now = DateTime.UtcNow.Ticks;
        return new DateTime(now - now % (TimeSpan.TicksPerSecond * seconds), DateTimeKind.Utc);
    }

    /// <summary>Pull the account, the order blotter and the positions Alpaca holds.</summary>
    private async Task ReconcileAsync(CancellationToken ct)
    {
        try
        {
            var account = await _trading.GetAccountAsync(ct).ConfigureAwait(false);
            _account.Update(account);
            // LastEquity is the equity at the previous close, refreshed on every pass.
            PreviousCloseEquity = (double)account.LastEquity;
            // The recent blotter, every status, capped at a fixed number of orders.
            _recentOrders = (await _trading.ListOrdersAsync("all", RecentOrderLimit, null, ct)
                                           .ConfigureAwait(false)).ToArray();

            // The equity history only has to be as fresh as the P&L graph, so it runs on
            // its own five-minute cadence rather than every reconcile.
            if (DateTime.UtcNow - _lastHistoryUtc > TimeSpan.FromMinutes(5))
            {
                _lastHistoryUtc = DateTime.UtcNow;
                PortfolioHistory = await _trading.GetPortfolioHistoryAsync("all", "1D", ct).ConfigureAwait(false);
            }

            // UpdateEquity returning true means the daily loss stop has just tripped; everything
            // is flattened then, and risk keeps new entries halted.
            if (_risk.UpdateEquity((double)account.Equity))
            {
                Log.Warn($"KILL SWITCH: {_risk.HaltReason} — flattening and standing down for the session");
                await _router.FlattenAllAsync(_risk.HaltReason!, ct).ConfigureAwait(false);
            }

            // Runs after any kill-switch flatten, so the book reflects what survived it.
            await ReconcilePositionsAsync(ct).ConfigureAwait(false);
            await ReleaseStaleLatchesAsync(ct).ConfigureAwait(false);

            // REST round for closed bars, once per reconcile.
            await PollClosedBarsAsync(ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Log.Warn("reconcile failed: " + e.Message);
        }
    }

    /// <summary>
    /// Replace our local view of positions with Alpaca's, and forget every position
    /// Alpaca no longer holds.
    /// </summary>
    private async Task ReconcilePositionsAsync(CancellationToken ct)
    {
        var positions = await _trading.ListPositionsAsync(ct).ConfigureAwait(false);
        var held = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Alpaca lists a crypto position without the slash (BTCUSD for BTC/USD): it is booked under
        // the symbol this engine trades, so the position is neither lost nor cleared as missing.
        foreach (var p in positions.Select(listed => listed with { Symbol = _symbols.FirstOrDefault(s =>
                     s.Replace("/", "").Equals(listed.Symbol, StringComparison.OrdinalIgnoreCase)) ?? listed.Symbol }))
        {
            held.Add(p.Symbol);

            var before = _book.View(p.Symbol).Quantity;
            _book.Reconcile(p.Symbol, p.Quantity, p.AverageEntryPrice, p.CurrentPrice);

            if (Math.Abs(before - p.Quantity) > 1e-6)
                Log.Debug($"reconciled {p.Symbol}: {before:0.####} -> {p.Quantity:0.####} "
                        + $"@ {p.AverageEntryPrice:F2}");
        }

        // Any position the book holds that Alpaca did not list is cleared, including one closed
        // outside this engine.
        _book.ReconcileMissing(held);
    }

    // An order this long unresolved has lost its pending flag somewhere (a broker-side
    // reject with no stream frame, a restart) and must not stay latched forever.
    private static readonly TimeSpan InFlightTimeout = TimeSpan.FromSeconds(30);

    private async Task ReleaseStaleLatchesAsync(CancellationToken ct)
    {
        // A cheap scan first, so the open-orders call to Alpaca is made only when some latch has
        // been held over 30 seconds.
        var stale = false;
        foreach (var p in _pipelines)
            if (p is not null && p.EntryInFlight && DateTime.UtcNow - p.InFlightSinceUtc > InFlightTimeout)
            { stale = true; break; }
        if (!stale) return;

        var open = await _trading.ListOpenOrdersAsync(ct).ConfigureAwait(false);
        var working = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var o in open) if (o.IsWorking) working.Add(o.Symbol);

        foreach (var p in _pipelines)
        {
            if (p is not null && p.EntryInFlight
                && DateTime.UtcNow - p.InFlightSinceUtc > InFlightTimeout
                && !working.Contains(p.Symbol))
            {
                p.ReleaseEntry();
                Log.Debug($"{p.Symbol}: released a stale in-flight latch");
            }
        }
    }

    /// <summary>Flatten ahead of the close, once per session, when configured to do so.</summary>
    private async Task EnforceEndOfDayAsync(CancellationToken ct)
    {
        // Once per session: the session date is recorded even when nothing is open, so later
        // passes in the same window do nothing.
        if (!_session.InFlattenWindow || _flattenedForSession == _session.SessionDate) return;
        if (_book.OpenPositionCount == 0)
        {
            _flattenedForSession = _session.SessionDate;
            return;
        }
        // Marked before flattening, so a flatten that throws is not retried on every pass for the
        // rest of the session.
        _flattenedForSession = _session.SessionDate;
        await _router.FlattenAllAsync(
            $"end-of-day flatten, {_config.Engine.FlattenBeforeCloseMinutes} min before the close",
            ct).ConfigureAwait(false);
    }

    private void OnNewSession(DateOnly date)
    {
        Log.Info($"── new trading session {date:yyyy-MM-dd} ──");
        // The daily loss baseline restarts at the last known equity, and aggregators are reset so
        // no partial bar carries over from the previous session.
        _risk.StartSession(_account.Equity, date);
        _book.ResetDailyCounters();
        lock (_barLock)
            foreach (var p in _pipelines) p?.Aggregator.Reset();
    }

    /// <summary>What every strategy is waiting on, printed only when it changes.</summary>
    private void LogIntent()
    {
        foreach (var pipe in _pipelines)
        {
            if (pipe is null || pipe.LastPrice <= 0) continue;
            var line = pipe.Strategy.Explain(pipe.LastPrice, _book.View(pipe.Symbol));
            if (line.Length == 0) continue;
            // An intent line is printed only when its text changes for that symbol, so a strategy
            // that keeps waiting on the same thing logs it once.
            if (!_lastIntent.TryGetValue(pipe.Symbol, out var previous) || previous != line)
            {
                _lastIntent[pipe.Symbol] = line;
                Log.Info($"[{pipe.Symbol}] {line}");
            }
        }
    }

    private void LogStatus()
    {
        var unrealized = _book.TotalUnrealizedPnl;
        var realized = _risk.DailyRealizedPnl;
        var equity = _account.Equity;
        var startEquity = _risk.SessionStartEquity;
        // Return is measured against the session start equity held by the risk engine, not
        // StartEquity, and is zero when that baseline is not positive.
        var returnPct = startEquity > 0 ? (equity - startEquity) / startEquity : 0;

        var halted = _risk.IsHalted ? $" HALTED: {_risk.HaltReason}" : string.Empty;
        Log.Info(string.Create(CultureInfo.InvariantCulture,
                 $"[status] equity={equity:F2} ({returnPct:P2} today) realized={realized:F2} "
               + $"unrealized={unrealized:F2} "
               + $"open={_book.OpenPositionCount} trades={_risk.TradesToday}{halted}"));
        Log.Info($"[status] {_metrics.Summary()} queue={_router.QueueDepth}");
        Log.Info($"[status] {_metrics.BarToSignal.Summary()} | {_metrics.SignalToOrder.Summary()}");
        Log.Info($"[status] session: {_session.Describe()} | "
               + $"data={_marketData.State} (reconnects={Math.Max(0, _marketData.ConnectCount - 1)}) | "
               + $"orders={_tradeUpdates.State}");

        foreach (var pos in _book.Positions)
        {
            if (!pos.IsOpen) continue;
            Log.Info(string.Create(CultureInfo.InvariantCulture,
                     $"   {pos.Symbol,-12} {pos.Quantity,10:0.####} @ {pos.AverageEntryPrice,10:F2} "
                   + $"last={pos.LastPrice,10:F2} pnl={pos.UnrealizedPnl,9:F2} "
                   + $"({pos.UnrealizedPnlPct:P2})"));
        }
    }

    private SymbolPipeline? PipelineFor(int symbolId) =>
        (uint)symbolId < (uint)_pipelines.Length ? _pipelines[symbolId] : null;

    private SymbolPipeline? PipelineFor(string symbol)
    {
        var id = _marketData.Symbols.Resolve(symbol);
        return id < 0 ? null : PipelineFor(id);
    }

    public async Task ShutdownAsync()
    {
        Log.Info("stopping streams…");
        // Streams stop before any flatten, so no new signal can queue an entry while positions are
        // being closed.
        await _marketData.StopAsync().ConfigureAwait(false);
        await _tradeUpdates.StopAsync().ConfigureAwait(false);

        if (_config.Engine.CloseOnShutdown && !_config.Engine.DryRun)
        {
            // The shutdown flatten gets its own 30-second limit, since the run token may already
            // be canceled at this point.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await _router.FlattenAllAsync("engine shutdown", cts.Token).ConfigureAwait(false);
        }

        await _router.StopAsync().ConfigureAwait(false);
        LogStatus();
        Log.Info("engine stopped");
    }

    public async ValueTask DisposeAsync()
    {
        await _marketData.DisposeAsync().ConfigureAwait(false);
        await _tradeUpdates.DisposeAsync().ConfigureAwait(false);
        _trading.Dispose();
        _data.Dispose();
        _journal.Dispose();
        _analytics.Dispose();
    }
}
