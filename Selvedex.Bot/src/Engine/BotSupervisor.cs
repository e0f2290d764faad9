/*
 * Runs at most one trading engine at a time and tracks it with a state machine (Starting, Running,
 * Stopping, Stopped, Faulted) guarded by a single lock. StartAsync first releases whatever an
 * earlier run left behind. It then builds a new engine, launches it on the thread pool and waits
 * up to three seconds for an early failure. StopAsync cancels the run, waits up to 45 seconds and
 * disposes the engine. Snapshot builds an idle or live view for presentation, sampling equity only
 * on live views. Log lines arrive through RecordEvent once AttachLogSink is called, and both
 * bounded queues are copied out under the same lock.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading.Channels;
using Selvedex.Alpaca.Rest;
using Selvedex.Alpaca.Streaming;
using Selvedex.Bot.Configuration;
using Selvedex.Bot.Logging;
using Selvedex.Core.Strategies;

namespace Selvedex.Bot.Engine;

/// <summary>
/// Owns the life of the trading engine: start, stop, status.
/// </summary>
public sealed class BotSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Bound on stored equity points; once it is reached, SampleEquity drops the oldest point
    /// before adding a new one.
    /// </summary>
    private const int EquityCurveCapacity = 1440;              // a day of minute samples
    /// <summary>
    /// Bound on the event queue, enforced by RecordEvent in the same drop-oldest way.
    /// </summary>
    private readonly int _eventCapacity;

    /// <summary>
    /// Guards the state, the error, the engine/token-source/task trio and both queues. C# does not
    /// allow await inside a lock body, so every await in this class happens after the lock is
    /// released.
    /// </summary>
    readonly Lock _gate = new();
    readonly Queue<EquityPoint> _equityCurve = new(EquityCurveCapacity);
    readonly Queue<EventRow> _events = new();

    /// <summary>
    /// These three are set together under the lock when a run launches. They stay set after a run
    /// ends by itself, so that the next StopAsync or StartAsync can dispose them.
    /// </summary>
    TradingEngine? _engine;
    CancellationTokenSource? _engineCts;
    Task? _engineTask;

    BotState _state = BotState.Stopped;
    /// <summary>
    /// Message of the last failure. StartAsync clears it; StopAsync leaves it, so an idle snapshot
    /// can still show why the last run faulted.
    /// </summary>
    string? _error;

    /// <summary>
    /// The default is DateTime.MinValue, so the first live snapshot always passes the 10-second
    /// throttle.
    /// </summary>
    DateTime _lastEquitySample = default;

    public BotSupervisor(BotConfig config)
    {
        Config = config;
        // For example, StatusLines 5 gives 20 and StatusLines 200 gives 200.
        _eventCapacity = Math.Max(20, Config.Logging.StatusLines);
    }

    public BotConfig Config { get; }

    public BotState State { get { lock (_gate) return _state; } }

    public void AttachLogSink() => Log.Sink = RecordEvent;

    public void DetachLogSink() => Log.Sink = null;

    // ---------------------------------------------------------------- life

    public async Task<CommandResult> StartAsync()
    {
        // The leftovers of an ended run are taken out under the lock and awaited after it is
        // released.
        TradingEngine? previous;
        CancellationTokenSource? previousCts;
        Task? previousTask;
        lock (_gate)
        {
            // Setting Starting inside this same lock refuses any overlapping Start. It also lets a
            // Stop that comes in mid-build move the state to Stopping, which the launch check
            // below detects.
            if (_state is BotState.Starting or BotState.Running)
                return new(false, "the bot is already running");
            if (_state == BotState.Stopping)
                return new(false, "the previous run is still shutting down");
            _state = BotState.Starting;
            _error = null;
            // A run that ended by itself still holds its engine, released before a new one is built.
            previous = _engine;
            previousCts = _engineCts;
            previousTask = _engineTask;
            _engine = null;
            _engineCts = null;
            _engineTask = null;
        }
        Log.Info("── start requested ──");
        // The run task sets Stopped or Faulted before its finally block runs ShutdownAsync.
        // Awaiting the task makes sure shutdown has finished before the engine is disposed. The
        // task's own handlers catch engine exceptions.
        if (previousTask is not null) await previousTask.ConfigureAwait(false);
        if (previous is not null) await previous.DisposeAsync().ConfigureAwait(false);
        previousCts?.Dispose();

        TradingEngine engine;
        try
        {
            // A constructor failure leaves no engine stored; the state becomes Faulted and carries
            // the exception message.
            engine = new TradingEngine(Config);
        }
        catch (Exception ex)
        {
            lock (_gate) { _state = BotState.Faulted; _error = ex.Message; }
            Log.Error("could not build the engine", ex);
            return new(false, ex.Message);
        }

        var cts = new CancellationTokenSource();
        Task? task = null;
        lock (_gate)
        {
            // A Stop that arrived while the engine was being built has moved the state on; the
            // engine is then not launched. The launch stays under the lock so a Stop sees the
            // engine, its token source and its task together.
            if (_state == BotState.Starting)
            {
                _engine = engine;
                _engineCts = cts;
                // Only the equity curve is reset for a new run; the event log keeps lines from
                // earlier runs.
                _equityCurve.Clear();

                // Detached on purpose: the supervisor is a controller, not a
                // parent. The engine outlives the Start call.
                task = Task.Run(async () =>
                {
                    try
                    {
                        // A normal return means the engine ended on its own. The engine stays held
                        // until the next Stop or Start releases it.
                        await engine.RunAsync(cts.Token).ConfigureAwait(false);
                        lock (_gate) _state = BotState.Stopped;
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation from StopAsync counts as a clean end, not a fault.
                        lock (_gate) _state = BotState.Stopped;
                    }
                    catch (Exception ex)
                    {
                        // A fault recorded here within three seconds of launch makes StartAsync
                        // report failure.
                        Log.Error("engine stopped with an error", ex);
                        lock (_gate) { _state = BotState.Faulted; _error = ex.Message; }
                    }
                    finally
                    {
                        // Shutdown runs on every exit path, after the state has been updated. A
                        // failure here is only logged as a warning.
                        try { await engine.ShutdownAsync().ConfigureAwait(false); }
                        catch (Exception ex) { Log.Warn($"shutdown reported: {ex.Message}"); }
                    }
                });
                _engineTask = task;
            }
        }
        // A null task means a Stop arrived during the build. The engine was never stored, so it is
        // disposed here.
        if (task is null)
        {
            await engine.DisposeAsync().ConfigureAwait(false);
            cts.Dispose();
            return new(false, "the bot was stopped while starting");
        }

        // Give the engine a few seconds to fail fast before reporting it
        // as started.
        await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(3))).ConfigureAwait(false);

        // Faulted becomes a failed result, and Starting is promoted to Running. Any other state,
        // such as Stopped from a run that already ended, is left as it is and the call still
        // reports success.
        lock (_gate)
        {
            if (_state == BotState.Faulted)
                return new(false, _error ?? "the engine failed to start");
            if (_state == BotState.Starting)
                _state = BotState.Running;
        }
        return new(true, "bot started");
    }

    /// <summary>
    /// Accepts any state except Stopping, and except Stopped with no engine held. Releases whatever
    /// engine, token source and task are held.
    /// </summary>
    public async Task<CommandResult> StopAsync()
    {
        CancellationTokenSource? cts;
        Task? task;
        lock (_gate)
        {
            // Faulted and Starting are accepted here, so Stop also clears the remains of a failed
            // run.
            // A run that ended by itself is Stopped but still holds its engine, which Stop releases.
            if (_state is BotState.Stopping || (_state == BotState.Stopped && _engine is null))
                return new(false, "the bot is not running");
            // Stopping makes a concurrent Start refuse, and makes a Start still building skip its
            // launch.
            _state = BotState.Stopping;
            cts = _engineCts;
            task = _engineTask;
        }
        Log.Info("── stop requested ──");

        if (cts is not null) await cts.CancelAsync().ConfigureAwait(false);
        if (task is not null)
        {
            // The task itself does not throw, since its handlers catch engine exceptions. After a
            // timeout, the code goes on to dispose the engine regardless.
            try { await task.WaitAsync(TimeSpan.FromSeconds(45)).ConfigureAwait(false); }
            catch (TimeoutException) { Log.Warn("the engine did not stop within 45s"); }
        }

        TradingEngine? engine;
        lock (_gate)
        {
            // All references are cleared under the lock before disposal, so a later Snapshot or
            // Close no longer sees this engine.
            engine = _engine;
            _engine = null;
            _engineTask = null;
            _engineCts = null;
            _state = BotState.Stopped;
        }
        if (engine is not null) await engine.DisposeAsync().ConfigureAwait(false);
        cts?.Dispose();

        Log.Info("bot stopped");
        return new(true, "bot stopped");
    }

    // ---------------------------------------------------------------- commands

    /// <summary>
    /// Flattens a single symbol by hand — the Monitor's per-row
    /// Close button.
    /// </summary>
    public async Task<CommandResult> ClosePositionAsync(string symbol, CancellationToken ct)
    {
        // The engine reference is read under the lock but used outside it. In dry-run the call is
        // refused before any order goes out, and any exception becomes a failed result rather than
        // propagating.
        TradingEngine? engine;
        lock (_gate) engine = _engine;
        if (engine is null) return new(false, "the bot is not running");
        if (Config.Engine.DryRun) return new(false, "dry-run mode: no order was sent");

        try
        {
            await engine.Router.FlattenSymbolAsync(symbol,
                reason: "closed manually from the app", ct).ConfigureAwait(false);
            return new(true, $"{symbol} close requested");
        }
        catch (Exception ex)
        {
            Log.Error($"manual close of {symbol} failed", ex);
            return new(false, ex.Message);
        }
    }

    // ---------------------------------------------------------------- snapshot

    /// <summary>
    /// One view for the presentation layer.
    /// </summary>
    public BotSnapshot Snapshot()
    {
        // State, error and engine are read together under the lock. An engine still held from a
        // run that ended by itself gets the idle view, because its state is Stopped or Faulted.
        TradingEngine? engine;
        BotState state;
        string? error;
        lock (_gate)
        {
            engine = _engine;
            state = _state;
            error = _error;
        }

        if (engine is null || state is BotState.Stopped or BotState.Faulted)
            return IdleSnapshot(state, error);

        return LiveSnapshot(engine, state, error);
    }

    /// <summary>
    /// Built from configuration plus fixed placeholder texts. It still carries the equity curve and
    /// events kept from the last run.
    /// </summary>
    BotSnapshot IdleSnapshot(BotState state, string? error) => new()
    {
        State = state,
        Error = error,
        Mode = DescribeMode(),
        Paper = Config.Alpaca.Paper,
        DryRun = Config.Engine.DryRun,
        AssetClass = Config.Engine.AssetClass,
        TimeFrame = Config.Engine.TimeFrame,
        Endpoint = Config.Alpaca.TradingBaseUrl,
        SessionStatus = "engine stopped",
        MarketDataState = "disconnected",
        TradeStreamState = "disconnected",
        BarToSignal = "—",
        SignalToOrder = "—",
        MaxOpenPositions = Config.Risk.MaxOpenPositions,
        MaxTradesPerDay = Config.Risk.MaxTradesPerDay,
        RiskPerTradePct = Config.Risk.MaxRiskPerTradePct,
        MaxDailyLossPct = Config.Risk.MaxDailyLossPct,
        Symbols = IdleSymbols(),
        EquityCurve = SnapshotEquityCurve(),
        Events = SnapshotEvents(),
        Prices = IdlePrices(),
    };

    /// <summary>
    /// One row per enabled symbol, with zero prices and empty series.
    /// </summary>
    IReadOnlyList<PriceSeriesRow> IdlePrices()
    {
        var rows = new List<PriceSeriesRow>();
        foreach (var s in Config.EnabledSymbols)
            rows.Add(new PriceSeriesRow(s.Symbol, 0, 0, 0, 0, 0,
                Array.Empty<double>(), Array.Empty<double>(), Array.Empty<double>(), Array.Empty<double>(), Array.Empty<double>()));
        return rows;
    }

    /// <summary>
    /// Warmup length comes from a throwaway strategy instance. A configuration the factory rejects
    /// with ArgumentException shows 0 here.
    /// </summary>
    IReadOnlyList<SymbolRow> IdleSymbols()
    {
        var rows = new List<SymbolRow>();
        foreach (var s in Config.EnabledSymbols)
        {
            var warmup = 0;
            try { warmup = StrategyFactory.Create(s.Strategy, s.ToStrategyParameters()).WarmupBars; }
            catch (ArgumentException) { /* surfaced at Start, not here */ }
            rows.Add(new SymbolRow(s.Symbol, s.Strategy, false, 0, warmup,
                0, 0, 0, 0, 0, false, Array.Empty<MetricRow>()));
        }
        return rows;
    }

    /// <summary>
    /// Reads engine members without the supervisor lock. Sampling equity here means the curve grows
    /// only while snapshots are being requested.
    /// </summary>
    BotSnapshot LiveSnapshot(TradingEngine engine, BotState state, string? error)
    {
        var account = engine.Account;
        var equity = account.Equity;
        SampleEquity(equity);

        var startEquity = engine.StartEquity;
        var prevClose = engine.PreviousCloseEquity;
        var history = engine.PortfolioHistory;

        var positions = new List<PositionRow>();
        foreach (var p in engine.Book.Positions)
        {
            if (!p.IsOpen) continue;
            positions.Add(new PositionRow(p.Symbol,
                p.Side == Core.Market.Side.Buy ? "long" : "short",
                p.Quantity, p.AverageEntryPrice, p.LastPrice, p.MarketValue,
                p.UnrealizedPnl, p.UnrealizedPnlPct, p.StopPrice, p.TargetPrice,
                p.BarsHeld, p.OpenedAtUtc));
        }
        // Ordered by absolute market value, largest first, so a -5000 short lists before a 3000
        // long.
        positions.Sort((a, b) => Math.Abs(b.MarketValue).CompareTo(Math.Abs(a.MarketValue)));

        var symbols = new List<SymbolRow>();
        foreach (var p in engine.Pipelines)
        {
            var metrics = new List<MetricRow>();
            // Non-finite diagnostic values (NaN, infinity) are shown as 0.
            foreach (var m in p.Strategy.Diagnostics)
                metrics.Add(new MetricRow(m.Name, double.IsFinite(m.Value) ? m.Value : 0, m.Format));

            var quote = p.LastQuote;
            // A QuoteAge of TimeSpan.MaxValue is reported as -1.
            var age = p.QuoteAge == TimeSpan.MaxValue ? -1 : p.QuoteAge.TotalSeconds;

            symbols.Add(new SymbolRow(
                p.Symbol, p.Strategy.Name, p.Strategy.IsReady, p.BarsSeen,
                p.Strategy.WarmupBars, p.LastPrice,
                quote.IsValid ? quote.BidPrice : 0,
                quote.IsValid ? quote.AskPrice : 0,
                quote.IsValid ? quote.RelativeSpread : 0,
                age,
                InPosition: !engine.Book.View(p.Symbol).IsFlat,
                Metrics: metrics));
        }

        var unreal = engine.Book.TotalUnrealizedPnl;
        var gross = engine.Book.GrossExposure;

        // Percentages are fractions, and a zero baseline yields 0. For example, prevClose 10000
        // and equity 10250 give PnlToday 250 and PnlTodayPct 0.025. Reconnects is ConnectCount
        // minus one, floored at 0, so a first connection counts as none. Stream rejection shows
        // the market-data reason, falling back to the trade-stream reason.
        return new BotSnapshot
        {
            State = state,
            Error = error,
            StartedAtUtc = engine.StartedAtUtc,
            Uptime = engine.StartedAtUtc == default ? TimeSpan.Zero : DateTime.UtcNow - engine.StartedAtUtc,

            Mode = DescribeMode(),
            Paper = Config.Alpaca.Paper,
            DryRun = Config.Engine.DryRun,
            AssetClass = Config.Engine.AssetClass,
            TimeFrame = Config.Engine.TimeFrame,
            Endpoint = Config.Alpaca.TradingBaseUrl,

            Equity = equity,
            Cash = account.Cash,
            BuyingPower = account.BuyingPower,
            PnlToday = prevClose > 0 ? equity - prevClose : 0,
            PnlTodayPct = prevClose > 0 ? (equity - prevClose) / prevClose : 0,
            PnlSession = startEquity > 0 ? equity - startEquity : 0,
            PnlSessionPct = startEquity > 0 ? (equity - startEquity) / startEquity : 0,
            PnlAllTime = history.TotalProfitLoss,
            PnlAllTimePct = history.TotalProfitLossPct,
            HasAllTime = history.HasData && history.BaseValue > 0,
            UnrealizedPnl = unreal,
            RealizedToday = engine.Risk.DailyRealizedPnl,
            GrossExposure = gross,
            ExposurePct = equity > 0 ? gross / equity : 0,

            SessionStatus = engine.Session.Describe(),
            MarketOpen = engine.Session.IsOpen,
            Halted = engine.Risk.IsHalted,
            HaltReason = engine.Risk.IsHalted ? engine.Risk.HaltReason : null,

            TradesToday = engine.Risk.TradesToday,
            MaxTradesPerDay = Config.Risk.MaxTradesPerDay,
            OpenPositions = positions.Count,
            MaxOpenPositions = Config.Risk.MaxOpenPositions,
            RiskPerTradePct = Config.Risk.MaxRiskPerTradePct,
            MaxDailyLossPct = Config.Risk.MaxDailyLossPct,

            MarketDataState = engine.MarketData.State.ToString().ToLowerInvariant(),
            TradeStreamState = engine.TradeUpdates.State.ToString().ToLowerInvariant(),
            StreamRejection = engine.MarketData.RejectionReason ?? engine.TradeUpdates.RejectionReason,
            Reconnects = Math.Max(0, engine.MarketData.ConnectCount - 1),

            Ticks = engine.Metrics.Trades,
            Quotes = engine.Metrics.Quotes,
            Bars = engine.Metrics.Bars,
            Signals = engine.Metrics.Signals,
            Orders = engine.Metrics.OrdersSubmitted,
            Fills = engine.Metrics.OrdersFilled,
            Exits = engine.Metrics.Exits,
            RiskRejects = engine.Metrics.RiskRejects,
            Errors = engine.Metrics.OrderErrors,
            BarToSignal = engine.Metrics.BarToSignal.Summary(),
            SignalToOrder = engine.Metrics.SignalToOrder.Summary(),

            Positions = positions,
            Symbols = symbols,
            EquityCurve = SnapshotEquityCurve(),
            Events = SnapshotEvents(),
            Account = BuildAccount(account),
            OrderHistory = BuildOrders(engine),
            Prices = BuildPrices(engine),
        };
    }

    /// <summary>
    /// Returns null until a raw account is present; decimal amounts are cast to double for display.
    /// </summary>
    private static AccountRow? BuildAccount(AccountState state)
    {
        var a = state.Raw;
        if (a is null) return null;
        return new AccountRow(
            AccountNumber: a.AccountNumber,
            Status: a.Status,
            Currency: a.Currency,
            Equity: (double)a.Equity,
            LastEquity: (double)a.LastEquity,
            Cash: (double)a.Cash,
            PortfolioValue: (double)a.PortfolioValue,
            BuyingPower: (double)a.BuyingPower,
            DaytradingBuyingPower: (double)a.DaytradingBuyingPower,
            Multiplier: (double)a.Multiplier,
            DaytradeCount: a.DaytradeCount,
            PatternDayTrader: a.PatternDayTrader,
            TradingBlocked: a.TradingBlocked,
            AccountBlocked: a.AccountBlocked,
            TransfersBlocked: a.TransfersBlocked,
            ShortingEnabled: a.ShortingEnabled,
            UpdatedUtc: state.LastUpdateUtc);
    }

    /// <summary>
    /// Any side other than Buy gets the sell label.
    /// </summary>
    private static IReadOnlyList<OrderRow> BuildOrders(TradingEngine engine)
    {
        var raw = engine.RecentOrders;
        var list = new List<OrderRow>(raw.Count);
        foreach (var o in raw)
            list.Add(new OrderRow(
                o.Id, o.Symbol,
                o.Side == Core.Market.Side.Buy ? "acquisto" : "vendita",
                o.Type, DescribeStatus(o.Status),
                o.Quantity, o.FilledQuantity, o.FilledAveragePrice, o.LimitPrice,
                o.SubmittedAtUtc, o.FilledAtUtc) { IsWorking = o.IsWorking });
        // Newest first — the list is about what is happening now.
        list.Sort((a, b) => b.SubmittedUtc.CompareTo(a.SubmittedUtc));
        return list;
    }

    /// <summary>
    /// Gives display labels for the listed statuses. Any other status falls back to its lowercased
    /// enum name.
    /// </summary>
    private static string DescribeStatus(OrderStatus status) => status switch
    {
        OrderStatus.Filled => "eseguito",
        OrderStatus.PartiallyFilled => "parziale",
        OrderStatus.Canceled => "annullato",
        OrderStatus.Expired => "scaduto",
        OrderStatus.Rejected => "rifiutato",
        OrderStatus.New or OrderStatus.Accepted or OrderStatus.PendingNew => "in attesa",
        _ => status.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// Copies each pipeline's history snapshot into parallel arrays. Index i of close, high, low
    /// and open describes the same bar.
    /// </summary>
    private static IReadOnlyList<PriceSeriesRow> BuildPrices(TradingEngine engine)
    {
        var rows = new List<PriceSeriesRow>();
        foreach (var p in engine.Pipelines)
        {
            var snap = p.History.Snapshot();
            var n = snap.Bars.Count;
            var close = new double[n]; var high = new double[n];
            var low = new double[n]; var open = new double[n];
            for (var i = 0; i < n; i++)
            {
                var b = snap.Bars[i];
                close[i] = b.Close; high[i] = b.High; low[i] = b.Low; open[i] = b.Open;
            }
            var ticks = new double[snap.Ticks.Count];
            for (var i = 0; i < ticks.Length; i++) ticks[i] = snap.Ticks[i].Price;

            rows.Add(new PriceSeriesRow(
                p.Symbol, p.LastPrice, snap.SessionOpen, snap.SessionHigh,
                snap.SessionLow, snap.SessionChangePct, close, high, low, open, ticks));
        }
        return rows;
    }

    /// <summary>
    /// Dry-run takes precedence over the paper flag.
    /// </summary>
    private string DescribeMode()
    {
        if (Config.Engine.DryRun) return "DRY-RUN";
        if (Config.Alpaca.Paper) return "PAPER";
        return "LIVE";
    }

    // ---------------------------------------------------------------- private

    private void SampleEquity(double equity)
    {
        // Non-positive equity is ignored. Samples come at least 10 seconds apart, measured against
        // a timestamp that is read and written outside the lock.
        if (equity <= 0) return;
        var now = DateTime.UtcNow;
        if (now - _lastEquitySample < TimeSpan.FromSeconds(10)) return;
        _lastEquitySample = now;

        lock (_gate)
        {
            if (_equityCurve.Count >= EquityCurveCapacity) _equityCurve.Dequeue();
            _equityCurve.Enqueue(new EquityPoint(now, equity));
        }
    }

    /// <summary>
    /// The copy is made under the lock, so the caller gets a stable array while logging keeps
    /// changing the queue.
    /// </summary>
    private EquityPoint[] SnapshotEquityCurve()
    {
        lock (_gate)
        {
            var arr = new EquityPoint[_equityCurve.Count];
            var i = 0;
            foreach (var p in _equityCurve) arr[i++] = p;
            return arr;
        }
    }

    private EventRow[] SnapshotEvents()
    {
        lock (_gate)
        {
            var arr = new EventRow[_events.Count];
            var i = 0;
            foreach (var e in _events) arr[i++] = e;
            return arr;
        }
    }

    /// <summary>
    /// The row is queued under the lock, but subscribers are notified after the lock is released. A
    /// slow handler therefore does not block snapshots.
    /// </summary>
    private void RecordEvent(LogLevel level, DateTime timestamp, string message)
    {
        var row = new EventRow(
            timestamp.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
            level.ToString().ToLowerInvariant(),
            message);
        lock (_gate)
        {
            if (_events.Count >= _eventCapacity) _events.Dequeue();
            _events.Enqueue(row);
        }

        // Never let a subscriber's exception take down the logger.
        try { EventLogged?.Invoke(row); }
        catch { /* a dead subscriber must not break logging */ }
    }

    /// <summary>Fires on a logger thread — marshal before touching UI.</summary>
    public event Action<EventRow>? EventLogged;

    /// <summary>
    /// The log sink is detached before stopping, so the stop messages no longer reach the event
    /// queue.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        DetachLogSink();
        await StopAsync().ConfigureAwait(false);
    }
}
