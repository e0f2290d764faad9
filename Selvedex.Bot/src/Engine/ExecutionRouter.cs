/*
 * Routes queued strategy intents to the broker from one background consumer. Enqueue writes into
 * an unbounded channel, Start launches ConsumeAsync once, and each intent goes to the exit or
 * entry handler by its signal kind. Entries pass session, account, quote-age, flat-position and
 * per-symbol claim checks, then the risk engine sets quantity and stop before a market or limit
 * order is built, optionally with bracket legs, and is either logged as a dry run or submitted,
 * journaled and recorded to analytics. Live exits cancel the symbol's working orders and then
 * close the whole position. Per-symbol entry and exit slots on the pipelines are released whenever
 * work ends without a submitted entry, and StopAsync completes the writer and waits for the
 * consumer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Selvedex.Alpaca;
using Selvedex.Alpaca.Rest;
using Selvedex.Bot.Configuration;
using Selvedex.Bot.Diagnostics;
using Selvedex.Bot.Logging;
using Selvedex.Core.Market;
using Selvedex.Core.Portfolio;
using Selvedex.Core.Risk;
using Selvedex.Core.Strategies;

namespace Selvedex.Bot.Engine;

/// <summary>
/// Turns strategy intents into broker orders.
/// <para>
/// An entry must pass the full set of session, account and risk checks; an exit only needs an
/// open position.
/// </para>
/// </summary>
public sealed class ExecutionRouter
{
    private readonly AlpacaTradingClient _trading;
    private readonly PortfolioBook _book;
    private readonly RiskEngine _risk;
    private readonly AccountState _account;
    private readonly SessionGuard _session;
    private readonly EngineOptions _options;
    private readonly Metrics _metrics;
    private readonly TradeJournal _journal;
    private readonly AnalyticsLog _analytics;
    /// <summary>
    /// Indexed by intent.SymbolId through Pipeline(int); slots may hold null, and every lookup and
    /// loop here checks for that.
    /// </summary>
    private readonly SymbolPipeline[] _pipelines;

    private readonly Channel<ExecutionIntent> _queue;
    /// <summary>
    /// Fixed at construction; it gates the day-trade check and bracket orders, and picks Day time
    /// in force for equities and GoodTillCanceled for everything else.
    /// </summary>
    private readonly bool _isEquity;
    /// <summary>
    /// Set by the first Start call; StopAsync waits on it and does nothing extra when it is still
    /// null.
    /// </summary>
    private Task? _consumer;
    /// <summary>
    /// Incremented atomically in NextClientOrderId, so two ids built in the same millisecond still
    /// differ by their suffix.
    /// </summary>
    private int _sequence;

    public ExecutionRouter(
        AlpacaTradingClient trading,
        PortfolioBook book,
        RiskEngine risk,
        AccountState account,
        SessionGuard session,
        EngineOptions options,
        Metrics metrics,
        TradeJournal journal,
        AnalyticsLog analytics,
        SymbolPipeline[] pipelines)
    {
        _trading = trading;
        _book = book;
        _risk = risk;
        _account = account;
        _session = session;
        _options = options;
        _metrics = metrics;
        _journal = journal;
        _analytics = analytics;
        _pipelines = pipelines;

        // The channel has one reader (ConsumeAsync) and many writers. It is unbounded, so TryWrite
        // in Enqueue only fails after StopAsync completes the writer. It is not created as
        // single-reader: that variant cannot count its items, and ConsumeAsync reads the count.
        _queue = Channel.CreateUnbounded<ExecutionIntent>(
            new UnboundedChannelOptions { SingleReader = false, SingleWriter = false });

        _isEquity = options.ResolvedAssetClass == AssetClass.UsEquity;
    }

    /// <summary>Intents accepted but not yet acted on.</summary>
    public int QueueDepth { get; private set; }

    /// <summary>
    /// Repeat calls return at the null check and leave the first consumer running.
    /// </summary>
    public void Start(CancellationToken ct)
    {
        if (_consumer is not null)
        {
            return;
        }

        // CancellationToken.None keeps Task.Run from skipping the start when ct is already
        // cancelled; ct goes into ConsumeAsync instead, where cancellation ends the read loop
        // quietly.
        _consumer = Task.Run(() => ConsumeAsync(ct), CancellationToken.None);
    }

    /// <summary>Queues an intent for execution. Never blocks.</summary>
    public bool Enqueue(in ExecutionIntent intent) => _queue.Writer.TryWrite(intent);

    public async Task StopAsync()
    {
        // Completing the writer lets ReadAllAsync hand out what is still queued and then finish,
        // so queued intents are handled before the await below returns unless ct is cancelled
        // first.
        _queue.Writer.TryComplete();

        if (_consumer is not null)
        {
            try
            {
                // Cancellation surfacing from the consumer task is ignored here.
                await _consumer.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    /// <summary>
    /// Intents are handled strictly one at a time in arrival order, because each handler is awaited
    /// before the next item is read.
    /// </summary>
    private async Task ConsumeAsync(CancellationToken ct)
    {
        try
        {
            await foreach (ExecutionIntent intent in _queue.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                // Read after this intent was taken, so it excludes the one being handled: with
                // three intents queued, the first pass stores 2.
                QueueDepth = _queue.Reader.Count;

                try
                {
                    if (intent.Signal.Kind == SignalKind.Exit)
                    {
                        await HandleExitAsync(intent, ct).ConfigureAwait(false);
                    }
                    else
                    {
                        await HandleEntryAsync(intent, ct).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only cancellation of ct itself ends the loop; an OperationCanceledException
                    // from another source, such as a timed-out request, falls to the handler below
                    // and the loop goes on.
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure is counted and logged, and both slots of the symbol are
                    // released so it is not left blocked, then the next intent is read.
                    _metrics.CountOrderError();
                    Log.Error($"{intent.Symbol}: execution failed", ex);

                    SymbolPipeline? pipeline = Pipeline(intent.SymbolId);
                    pipeline?.ReleaseEntry();
                    pipeline?.ReleaseExit();
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Shutdown.
        }
    }

    // ------------------------------------------------------------------
    // Entries
    // ------------------------------------------------------------------

    private async Task HandleEntryAsync(ExecutionIntent intent, CancellationToken ct)
    {
        // An id without a pipeline drops the intent with no log. The checks that follow each log
        // and return before the entry slot is claimed, so none of these paths needs a release.
        SymbolPipeline? pipeline = Pipeline(intent.SymbolId);
        if (pipeline is null)
        {
            return;
        }

        // Cheap pre-checks before touching the broker.
        if (!_session.CanOpenNewPositions)
        {
            Log.Debug($"{intent.Symbol}: entry skipped, session not accepting new positions ({_session.Describe()})");
            return;
        }

        if (!_account.HasData)
        {
            Log.Warn($"{intent.Symbol}: entry skipped, no account snapshot yet");
            return;
        }

        if (!_account.CanTrade)
        {
            Log.Warn($"{intent.Symbol}: entry skipped, the broker has blocked trading on this account");
            return;
        }

        // The pattern-day-trader block only applies when trading US equities.
        if (_isEquity && _account.IsDayTradeBlocked)
        {
            Log.Warn($"{intent.Symbol}: entry skipped, PDT flag with equity below $25,000");
            return;
        }

        // A limit of zero or less turns the staleness check off; with a limit of 5, a quote 6
        // seconds old skips the entry.
        if (_options.MaxQuoteAgeSeconds > 0 && pipeline.QuoteAge > TimeSpan.FromSeconds(_options.MaxQuoteAgeSeconds))
        {
            Log.Debug($"{intent.Symbol}: entry skipped, top-of-book is {pipeline.QuoteAge.TotalSeconds:F0}s stale");
            return;
        }

        PositionView position = _book.View(intent.Symbol);
        // Only a flat symbol is entered from here, and this return logs nothing.
        if (!position.IsFlat)
        {
            return;
        }

        // The claim stays held after a successful submission and is given back in the finally
        // block on every other path; FlattenSymbolAsync releases it once the position is closed.
        if (!pipeline.TryClaimEntry())
        {
            Log.Debug($"{intent.Symbol}: entry skipped, another entry is already in flight");
            return;
        }

        // Becomes true only after the broker accepts the order; dry runs, risk rejections and API
        // errors leave it false, so finally frees the claim.
        bool claimedFlight = false;
        try
        {
            Signal signal = intent.Signal;
            Side side = signal.EntrySide;

            // The pipeline's live price for the side comes first; a zero or negative value falls
            // back to the price carried by the intent.
            double reference = pipeline.EntryReferencePrice(side);
            if (reference <= 0)
            {
                reference = intent.ReferencePrice;
            }

            // RelativeSpread is passed as zero when the last quote is not valid.
            var request = new EntryRequest(
                Symbol: intent.Symbol,
                Side: side,
                Price: reference,
                StopPrice: signal.StopPrice,
                Strength: signal.Strength,
                Equity: _account.Equity,
                BuyingPower: _account.BuyingPower,
                GrossExposure: _book.GrossExposure,
                OpenPositions: _book.OpenPositionCount,
                ExistingQuantity: position.Quantity,
                RelativeSpread: pipeline.LastQuote.IsValid ? pipeline.LastQuote.RelativeSpread : 0,
                AllowFractional: _options.AllowFractionalShares,
                NowUtc: DateTime.UtcNow);

            // From here on the verdict's quantity and stop are used; the signal's stop was only an
            // input to the risk check.
            RiskVerdict verdict = _risk.ApproveEntry(request);

            // Written for approvals and rejections alike; the final argument is the time since the
            // intent was enqueued.
            _analytics.Execution(
                intent.DecisionId,
                intent.Symbol,
                side,
                "risk",
                verdict.Approved,
                verdict.Reason.ToString(),
                verdict.Detail,
                verdict.Quantity,
                reference,
                verdict.StopPrice,
                signal.TargetPrice,
                _account.Equity,
                _account.BuyingPower,
                _book.GrossExposure,
                _book.OpenPositionCount,
                null,
                null,
                Stopwatch.GetElapsedTime(intent.EnqueuedTimestamp).TotalMilliseconds);

            if (!verdict.Approved)
            {
                _metrics.CountRiskReject();
                Log.Debug($"{intent.Symbol}: {side} rejected by risk [{verdict.Reason}] {verdict.Detail}");
                return;
            }

            // basePrice comes back as the limit price for limit orders and the reference price for
            // market orders.
            NewOrder order = BuildEntryOrder(intent, side, verdict, reference, out double basePrice);

            // A dry run stops after logging and journaling: nothing reaches the broker,
            // RecordEntry is not called, and finally releases the claim.
            if (_options.DryRun)
            {
                Log.Info(string.Create(
                    CultureInfo.InvariantCulture,
                    $"[DRY-RUN] {intent.Symbol} {side} {verdict.Quantity:0.####} @ ~{basePrice:F2} " +
                    $"stop={Fmt(order.StopLossStopPrice)} target={Fmt(order.TakeProfitLimitPrice)} :: {signal.Reason}"));

                _journal.Record(
                    "dry-run-entry",
                    intent.Symbol,
                    side,
                    verdict.Quantity,
                    basePrice,
                    signal.Reason,
                    stopPrice: order.StopLossStopPrice,
                    targetPrice: order.TakeProfitLimitPrice,
                    equity: _account.Equity);

                return;
            }

            long submitStart = Stopwatch.GetTimestamp();

            AlpacaOrder submitted;
            try
            {
                // Only AlpacaApiException is handled here; any other exception reaches
                // ConsumeAsync, and finally still releases the claim first.
                submitted = await _trading.SubmitOrderAsync(order, ct).ConfigureAwait(false);
            }
            catch (AlpacaApiException ex)
            {
                _metrics.CountOrderError();
                Log.Error($"{intent.Symbol}: order rejected by Alpaca ({ex.StatusCode})", ex);
                // The failure record carries zero quantity, the intent's own reference price and
                // NaN levels, not the verdict's values.
                _analytics.Execution(
                    intent.DecisionId,
                    intent.Symbol,
                    signal.EntrySide,
                    "order",
                    false,
                    $"Http{ex.StatusCode}",
                    ex.Message,
                    0,
                    intent.ReferencePrice,
                    double.NaN,
                    double.NaN,
                    _account.Equity,
                    _account.BuyingPower,
                    _book.GrossExposure,
                    _book.OpenPositionCount,
                    null,
                    ex.Message,
                    0);
                return;
            }

            _metrics.SignalToOrder.RecordSince(intent.EnqueuedTimestamp);
            _metrics.CountOrderSubmitted();
            // From this point the entry slot stays taken until an exit, a flatten or a later error
            // in this method releases it.
            claimedFlight = true;

            // Recorded only for orders the broker accepted, never for dry runs or rejections.
            _risk.RecordEntry(intent.Symbol, DateTime.UtcNow);

            if (!order.HasBracket)
            {
                // Without a bracket the pipeline keeps the stop and target itself.
                pipeline.LocalStop = verdict.StopPrice;
                pipeline.LocalTarget = signal.TargetPrice;
            }
            else
            {
                // Alpaca owns these levels now; keeping a local copy would double-trigger exits.
                pipeline.ClearProtection();
            }

            // The book gets the verdict's stop and the signal's target in both cases, even when
            // bracket legs were clamped to other values.
            _book.SetProtection(intent.Symbol, verdict.StopPrice, signal.TargetPrice);

            Log.Info(string.Create(
                CultureInfo.InvariantCulture,
                $"ENTRY {intent.Symbol} {side} {verdict.Quantity:0.####} @ ~{basePrice:F2} " +
                $"stop={Fmt(order.StopLossStopPrice)} target={Fmt(order.TakeProfitLimitPrice)} " +
                $"[{Stopwatch.GetElapsedTime(submitStart).TotalMilliseconds:F0}ms] :: {signal.Reason}"));

            _journal.Record(
                "entry",
                intent.Symbol,
                side,
                verdict.Quantity,
                basePrice,
                signal.Reason,
                submitted.Id,
                stopPrice: order.StopLossStopPrice,
                targetPrice: order.TakeProfitLimitPrice,
                equity: _account.Equity);

            _analytics.Execution(
                intent.DecisionId,
                intent.Symbol,
                side,
                "order",
                true,
                "None",
                signal.Reason,
                verdict.Quantity,
                basePrice,
                order.StopLossStopPrice,
                order.TakeProfitLimitPrice,
                _account.Equity,
                _account.BuyingPower,
                _book.GrossExposure,
                _book.OpenPositionCount,
                submitted.Id,
                null,
                Stopwatch.GetElapsedTime(submitStart).TotalMilliseconds);
        }
        finally
        {
            // If the order never made it to the broker, free the slot so a later signal can try again.
            if (!claimedFlight)
            {
                pipeline.ReleaseEntry();
            }
        }
    }

    /// <summary>
    /// Picks order type, limit price, time in force and optional bracket legs; basePrice is the
    /// expected fill price that the legs and the log lines are measured from.
    /// </summary>
    private NewOrder BuildEntryOrder(ExecutionIntent intent, Side side, RiskVerdict verdict, double reference, out double basePrice)
    {
        bool isLimit = _options.UseLimitEntries;
        // Basis points become a fraction: 10 bps gives 0.001, so a buy with reference 50.00 limits
        // at 50.05 and a sell at 49.95.
        double offset = _options.LimitOffsetBps / 10_000.0;

        // Cross the spread by the configured offset so the order is marketable but bounded.
        double limit = side == Side.Buy
            ? reference * (1.0 + offset)
            : reference * (1.0 - offset);

        // For a market order the limit is still computed but only the reference price is used.
        basePrice = isLimit ? limit : reference;

        // Native brackets on whole-share equity orders only.
        bool wholeShares = Math.Abs(verdict.Quantity - Math.Floor(verdict.Quantity)) < 1e-9;
        // All three conditions must hold; otherwise both legs stay NaN and the order goes without
        // a bracket.
        bool bracket = _options.UseBracketOrders && _isEquity && wholeShares;

        double stopLoss = double.NaN;
        double takeProfit = double.NaN;

        if (bracket)
        {
            // Minimum distance of a leg from the base price: one cent from 1.00 up, 0.0001 below.
            double gap = basePrice >= 1.0 ? 0.01 : 0.0001;

            // The stop must be strictly on the losing side of the expected fill.
            if (!double.IsNaN(verdict.StopPrice) && verdict.StopPrice > 0)
            {
                // With a buy base of 50.00, a verdict stop of 50.20 is pulled down to 49.99 while
                // a stop of 48.00 is kept; sells mirror this upward.
                stopLoss = side == Side.Buy
                    ? Math.Min(verdict.StopPrice, basePrice - gap)
                    : Math.Max(verdict.StopPrice, basePrice + gap);

                // Clamping can reach zero or below when the base price is under the gap, and the
                // leg is then dropped.
                if (stopLoss <= 0)
                {
                    stopLoss = double.NaN;
                }
            }

            if (!double.IsNaN(intent.Signal.TargetPrice) && intent.Signal.TargetPrice > 0)
            {
                // With a buy base of 50.00, a target of 49.00 is raised to 50.01 and one of 55.00
                // is kept; sells mirror this downward.
                takeProfit = side == Side.Buy
                    ? Math.Max(intent.Signal.TargetPrice, basePrice + gap)
                    : Math.Min(intent.Signal.TargetPrice, basePrice - gap);

                if (takeProfit <= 0)
                {
                    takeProfit = double.NaN;
                }
            }
        }

        // NaN in LimitPrice or a leg field marks that value as absent.
        return new NewOrder
        {
            Symbol = intent.Symbol,
            Side = side,
            Quantity = verdict.Quantity,
            Type = isLimit ? OrderType.Limit : OrderType.Market,
            LimitPrice = isLimit ? limit : double.NaN,
            TimeInForce = _isEquity ? TimeInForce.Day : TimeInForce.GoodTillCanceled,
            ClientOrderId = NextClientOrderId(intent.Symbol),
            StopLossStopPrice = stopLoss,
            TakeProfitLimitPrice = takeProfit
        };
    }

    // ------------------------------------------------------------------
    // Exits
    // ------------------------------------------------------------------

    private async Task HandleExitAsync(ExecutionIntent intent, CancellationToken ct)
    {
        PositionView position = _book.View(intent.Symbol);
        // An unknown SymbolId does not stop the exit; only the pipeline housekeeping is skipped.
        SymbolPipeline? pipeline = Pipeline(intent.SymbolId);

        try
        {
            if (position.IsFlat)
            {
                // Nothing to close; just make sure the local levels do not linger.
                pipeline?.ClearProtection();
                return;
            }

            if (_options.DryRun)
            {
                Log.Info(string.Create(
                    CultureInfo.InvariantCulture,
                    $"[DRY-RUN] EXIT {intent.Symbol} {position.Quantity:0.####} @ ~{intent.ReferencePrice:F2} :: {intent.Signal.Reason}"));

                // Journaled as the opposite side with the absolute quantity: a short of -10
                // records a buy of 10.
                _journal.Record(
                    "dry-run-exit",
                    intent.Symbol,
                    position.Side.Opposite(),
                    Math.Abs(position.Quantity),
                    intent.ReferencePrice,
                    intent.Signal.Reason);

                return;
            }

            await FlattenSymbolAsync(intent.Symbol, intent.Signal.Reason, ct).ConfigureAwait(false);
            // Protection is cleared only after the close call returns; if it throws, the levels
            // stay while finally still frees the exit slot.
            pipeline?.ClearProtection();
        }
        finally
        {
            // Runs on every path, including dry run, a flat book and a failed close.
            pipeline?.ReleaseExit();
        }
    }

    /// <summary>
    /// Flattens one symbol by asking the broker to close the whole position.
    /// <para>
    /// Working orders of the symbol are cancelled first so that shares held for them do not block
    /// the close.
    /// </para>
    /// </summary>
    public async Task FlattenSymbolAsync(string symbol, string reason, CancellationToken ct)
    {
        // Read before anything is cancelled or closed, so the quantity, price and PnL that are
        // logged and journaled describe the position before the close.
        PositionView position = _book.View(symbol);

        try
        {
            // The list is capped at 100 open orders, and the symbol is matched again on each
            // result. A failed cancel is only logged, and the close is still attempted. A filled
            // bracket entry is listed for its working legs (nested), which hold the shares: the
            // legs are what gets cancelled then.
            IReadOnlyList<AlpacaOrder> working = await _trading.ListOrdersAsync("open", 100, symbol, ct).ConfigureAwait(false);
            foreach (AlpacaOrder stale in working)
            {
                if (!stale.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                foreach (AlpacaOrder order in stale.Legs.Prepend(stale))
                {
                    if (order.IsWorking)
                    {
                        // A failing cancel leaves both loops for the catch below, so the orders
                        // after it are not cancelled.
                        await _trading.CancelOrderAsync(order.Id, ct).ConfigureAwait(false);
                    }
                }
            }
        }
        catch (AlpacaApiException ex)
        {
            Log.Warn($"{symbol}: could not cancel working orders before flattening: {ex.Message}");
        }

        // Errors from the close are not caught and go to the caller; a null result is journaled
        // without an order id.
        AlpacaOrder? submitted = await _trading.ClosePositionAsync(symbol, null, ct).ConfigureAwait(false);

        _metrics.CountExit();
        Log.Info(string.Create(
            CultureInfo.InvariantCulture,
            $"EXIT  {symbol} {position.Quantity:0.####} @ ~{position.LastPrice:F2} " +
            $"pnl={position.UnrealizedPnl:F2} :: {reason}"));

        // realizedPnl is filled with the snapshot's unrealized PnL from before the close.
        _journal.Record(
            "exit",
            symbol,
            position.Side.Opposite(),
            Math.Abs(position.Quantity),
            position.LastPrice,
            reason,
            submitted?.Id,
            equity: _account.Equity,
            realizedPnl: position.UnrealizedPnl);

        // Found by symbol name, so it frees the slot kept by a submitted entry and the symbol can
        // be entered again.
        Pipeline(symbol)?.ReleaseEntry();
    }

    /// <summary>
    /// Emergency flatten: every position plus every outstanding order.
    /// <para>
    /// Outstanding orders are cancelled before the positions are closed.
    /// </para>
    /// </summary>
    public async Task FlattenAllAsync(string reason, CancellationToken ct)
    {
        // A dry run only logs; pipelines keep their levels and slots.
        if (_options.DryRun)
        {
            Log.Info($"[DRY-RUN] flatten-all requested :: {reason}");
            return;
        }

        Log.Warn($"flattening the entire book :: {reason}");

        try
        {
            await _trading.CancelAllOrdersAsync(ct).ConfigureAwait(false);
        }
        catch (AlpacaApiException ex)
        {
            Log.Warn($"cancel-all failed: {ex.Message}");
        }

        try
        {
            // Attempted even when cancel-all failed, and it asks the broker to cancel open orders
            // as part of the close.
            await _trading.CloseAllPositionsAsync(cancelOpenOrders: true, ct).ConfigureAwait(false);
            // The journal line is written only when the close-all call did not throw.
            _journal.Record("flatten-all", "*", Side.None, 0, 0, reason, equity: _account.Equity);
        }
        catch (AlpacaApiException ex)
        {
            Log.Error($"close-all failed: {ex.Message}", ex);
        }

        // Every pipeline is reset even when both broker calls failed.
        foreach (SymbolPipeline pipeline in _pipelines)
        {
            pipeline?.ClearProtection();
            pipeline?.ReleaseEntry();
            pipeline?.ReleaseExit();
        }
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    private SymbolPipeline? Pipeline(int id) => (uint)id < (uint)_pipelines.Length ? _pipelines[id] : null;

    /// <summary>
    /// Case-insensitive linear scan that skips null slots and returns the first match, or null.
    /// </summary>
    private SymbolPipeline? Pipeline(string symbol)
    {
        foreach (SymbolPipeline pipeline in _pipelines)
        {
            if (pipeline is not null && pipeline.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase))
            {
                return pipeline;
            }
        }

        return null;
    }

    private string NextClientOrderId(string symbol)
    {
        int seq = Interlocked.Increment(ref _sequence);
        // Slashes are removed so a symbol such as BTC/USD becomes BTCUSD in the id.
        string clean = symbol.Replace("/", string.Empty, StringComparison.Ordinal);
        // Ids take the form enc-SYMBOL-yyMMddHHmmssfff-seq in UTC, and seq counts up from 1 for
        // each router instance.
        return string.Create(CultureInfo.InvariantCulture, $"enc-{clean}-{DateTime.UtcNow:yyMMddHHmmssfff}-{seq}");
    }

    /// <summary>
    /// NaN prints as a dash, so an absent leg shows as stop=- or target=- in the logs.
    /// </summary>
    private static string Fmt(double value) => double.IsNaN(value) ? "-" : value.ToString("F2", CultureInfo.InvariantCulture);
}
