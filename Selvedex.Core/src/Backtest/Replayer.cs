using Selvedex.Core.Market;
using Selvedex.Core.Portfolio;
using Selvedex.Core.Risk;
using Selvedex.Core.Strategies;

namespace Selvedex.Core.Backtest;

/// <summary>Replays historical bars through the exact strategy and risk engine used in live trading.</summary>
/// <remarks>
/// Design principles:
/// <list type="bullet">
/// <item>No look-ahead: a signal fires only after a bar closes; the entry fills at the NEXT bar's open.</item>
/// <item>Stops/targets are resolved on the subsequent bar using Low/High (worst case assumed when both are hit).</item>
/// <item>The risk engine and strategy are the same production code, not a simulation copy.</item>
/// </list>
/// </remarks>
public sealed class Replayer(BacktestSettings settings)
{
    public BacktestSettings Settings { get; } = settings;

    /// <summary>Sets the callback receiving the 0-1 progress updates.</summary>
    public Action<double>? OnProgress { get; set; }

    /// <summary>Executes the simulation.</summary>
    /// <param name="symbols">Strategies to evaluate (a fresh instance is required for each run).</param>
    /// <param name="history">Bars for each symbol in ascending chronological order.</param>
    public BacktestReport Run(IReadOnlyList<BacktestSymbol> symbols, IReadOnlyDictionary<string, IReadOnlyList<Bar>> history, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(symbols);
        ArgumentNullException.ThrowIfNull(history);

        var states = new List<SimState>();

        foreach (var s in symbols)
        {
            if (history.TryGetValue(s.Symbol, out var bars) && bars.Count > 0)
            {
                s.Strategy.Reset();
                states.Add(new SimState(s.Symbol, s.Strategy, bars));
            }
        }

        if (states.Count == 0)
            throw new InvalidOperationException("No historical data was available for any requested symbol.");

        return Simulate(states, ct);
    }

    private BacktestReport Simulate(List<SimState> states, CancellationToken ct)
    {
        var risk = new RiskEngine(Settings.Risk);
        // The earliest first bar across all feeds sets the first risk session day.
        var start = states.Min(s => s.Bars[0].TimeUtc);
        var end = states.Max(s => s.Bars[^1].TimeUtc);
        risk.StartSession(Settings.StartingEquity, DateOnly.FromDateTime(start));

        var trades = new List<ClosedTrade>();
        var cash = Settings.StartingEquity;
        var peak = cash;
        var maxDrawdown = 0.0;
        var totalFees = 0.0;
        var processed = 0;

        var timeline = BuildTimeline(states);
        var nextSession = DateOnly.FromDateTime(start);
        // About 100 progress callbacks per run. Runs shorter than 100 bars report on every bar.
        var progressEvery = Math.Max(1, timeline.Length / 100);

        for (var idx = 0; idx < timeline.Length; idx++)
        {
            // Cancellation is checked every 16,384 timeline entries.
            if ((idx & 0x3FFF) == 0) ct.ThrowIfCancellationRequested();

            var (_, si, ei) = timeline[idx];
            var state = states[si];
            var bar = state.Bars[ei];

            // The last price is updated before any fill or exit, so exposure and mark-to-market
            // use this bar's close.
            state.LastPrice = bar.Close;
            processed++;

            // New calendar day: start a new risk session from the current cash.
            var day = DateOnly.FromDateTime(bar.TimeUtc);
            // Days come from bar times in UTC, so sessions roll at UTC midnight.
            if (day != nextSession) { nextSession = day; risk.StartSession(cash, day); }

            // A pending entry fills at this bar's open, one bar after the signal. Equity passed is
            // cash only, excluding open P&L.
            if (state.PendingEntry.IsEntry && state.Quantity == 0)
                totalFees += FillPendingEntry(state, in bar, risk, cash, states, ref cash);

            // An entry refused or not filled on this bar is dropped, not retried.
            state.PendingEntry = Signal.Flat; // the entry decision is made for a single bar

            // Check protective exits on an open position first
            if (state.Quantity != 0)
            {
                state.BarsHeld++;

                // Stops and targets are checked before the strategy sees the bar, so an exit here
                // lets the strategy re-enter on this same bar's signal.
                if (TryProtectiveExit(state, in bar, out var exitPx, out var reason))
                {
                    cash += Close(state, exitPx, bar.TimeUtc, reason, trades, out var exitFee);
                    totalFees += exitFee;
                    // Only price P&L is recorded with the risk engine, so fees do not count toward
                    // daily limits.
                    risk.RecordRealizedPnl(trades[^1].Pnl);
                }
            }

            // Strategy signal on the bar close
            var view = new PositionView(state.Symbol, state.Quantity, state.EntryPrice, bar.Close, state.Stop, state.Target, state.EntryUtc, state.BarsHeld, 0);
            var signal = state.Strategy.OnBar(in bar, in view);

            if (signal.Kind is SignalKind.Exit && state.Quantity != 0)
            {
                var exitPx = Slip(bar.Close, state.Quantity > 0 ? Side.Sell : Side.Buy);
                cash += Close(state, exitPx, bar.TimeUtc, signal.Reason, trades, out var exitFee);
                totalFees += exitFee;
                risk.RecordRealizedPnl(trades[^1].Pnl);
            }
            else if (signal.IsEntry && state.Quantity == 0 && state.Strategy.IsReady)
            {
                // The fill occurs on the next bar to avoid using the same bar as both signal and fill prices
                state.PendingEntry = signal;
            }

            // Mark-to-market equity drives the running-peak drawdown and the daily loss/profit limits.
            var mtm = cash + OpenPnl(states);
            peak = Math.Max(peak, mtm);
            // Drawdown is the fraction below the running peak: peak 10,000 and equity 9,200 give
            // 0.08.
            if (peak > 0) maxDrawdown = Math.Max(maxDrawdown, (peak - mtm) / peak);
            risk.UpdateEquity(mtm); // daily loss/profit limits

            if (idx % progressEvery == 0) OnProgress?.Invoke(idx / (double)timeline.Length);
        }

        // Liquidate any position still open at the end of the backtest at the final close.
        foreach (var s in states)
            if (s.Quantity != 0)
            {
                var last = s.Bars[^1];
                // The final exit uses no slippage and is not reported to the risk engine.
                cash += Close(s, last.Close, last.TimeUtc, "end of backtest", trades, out var exitFee);
                totalFees += exitFee;
            }

        OnProgress?.Invoke(1.0);
        return new BacktestReport(Settings.StartingEquity, cash, maxDrawdown, trades, processed, start, end, totalFees);
    }

    /// <summary>Builds the chronological stream of all the feeds' bars.</summary>
    /// <remarks>
    /// A 1-symbol run is one feed and already in order, so it passes through with no sort. A multi-symbol run is
    /// merged by sorting on time.
    /// </remarks>
    private static (DateTime t, int state, int bar)[] BuildTimeline(List<SimState> states)
    {
        var total = 0;
        foreach (var s in states) total += s.Bars.Count;

        var timeline = new (DateTime t, int state, int bar)[total];

        var n = 0;
        for (var k = 0; k < states.Count; k++)
        {
            var bars = states[k].Bars;
            for (var i = 0; i < bars.Count; i++) timeline[n++] = (bars[i].TimeUtc, k, i);
        }

        // A single feed is already ordered. Array.Sort is unstable, so bars from different symbols
        // with equal times may appear in any order.
        if (states.Count > 1)
            Array.Sort(timeline, static (a, b) => a.t.CompareTo(b.t));

        return timeline;
    }

    /// <summary>Applies the deferred entry: risk sizing using the next bar's open price and slippage.</summary>
    private double FillPendingEntry(SimState state, in Bar bar, RiskEngine risk, double equity, List<SimState> all, ref double cash)
    {
        var sig = state.PendingEntry;
        var side = sig.EntrySide;
        var fill = Slip(bar.Open, side);

        // A slipped open at or below zero cancels the entry without charging a fee.
        if (fill <= 0) return 0;

        double openNotional = 0; var openCount = 0;

        foreach (var s in all)
            if (s.Quantity != 0)
            {
                openCount++;
                // Exposure is marked at each symbol's last seen close, not its entry price.
                openNotional += Math.Abs(s.Quantity) * s.LastPrice;
            }

        var req = new EntryRequest(state.Symbol, side, fill, sig.StopPrice, sig.Strength, equity, equity, openNotional, openCount, 0, 0, Settings.AllowFractional, bar.TimeUtc);
        var verdict = risk.ApproveEntry(in req);

        if (!verdict.Approved) return 0;

        var fee = Fee(verdict.Quantity * fill);
        // A short position is stored as a negative quantity, so the P&L formulas need no branch on
        // side.
        state.Quantity = side == Side.Buy ? verdict.Quantity : -verdict.Quantity;
        state.EntryPrice = fill;
        state.EntryFee = fee;
        // The stop comes from the risk verdict, which may differ from the signal's stop. The
        // target is the strategy's own.
        state.Stop = verdict.StopPrice;
        state.Target = sig.TargetPrice;
        state.EntryUtc = bar.TimeUtc;
        state.BarsHeld = 0;
        risk.RecordEntry(state.Symbol, bar.TimeUtc);
        cash -= fee; // the notional moves between cash and position (at flat MTM); the fee is paid in cash
        return fee;
    }

    /// <summary>Checks stop/target levels using the bar range and assumes the worst-case outcome when ambiguous.</summary>
    private static bool TryProtectiveExit(SimState state, in Bar bar, out double price, out string reason)
    {
        var longPos = state.Quantity > 0;

        // A NaN level means "no stop/target" and is skipped explicitly.
        var stopHit = !double.IsNaN(state.Stop) && state.Stop > 0 && (longPos ? bar.Low <= state.Stop : bar.High >= state.Stop);
        var targetHit = !double.IsNaN(state.Target) && state.Target > 0 && (longPos ? bar.High >= state.Target : bar.Low <= state.Target);

        // When a bar hits both levels the stop is taken first, as the worst case.
        if (stopHit)
        {
            // An open that gaps through the stop fills at the open rather than at the stop.
            price = longPos ? Math.Min(state.Stop, bar.Open) : Math.Max(state.Stop, bar.Open);
            reason = "stop loss";
            return true;
        }

        if (targetHit)
        {
            // A target fills exactly at its level, with no slippage and no gap improvement.
            price = state.Target;
            reason = "take profit";
            return true;
        }
        price = 0; reason = string.Empty;
        return false;
    }

    private double Close(SimState state, double exitPrice, DateTime exitUtc, string reason, List<ClosedTrade> trades, out double exitFee)
    {
        // The sign of the quantity makes this work for both sides: short 2 from 100 to 90 gives
        // +20.
        var pnl = state.Quantity * (exitPrice - state.EntryPrice);
        exitFee = Fee(Math.Abs(state.Quantity) * exitPrice);
        var fees = state.EntryFee + exitFee;

        trades.Add(new ClosedTrade(state.Symbol, state.Quantity > 0 ? Side.Buy : Side.Sell, state.EntryUtc, exitUtc, Math.Abs(state.Quantity), state.EntryPrice, exitPrice, pnl, fees, reason));
        state.Quantity = 0;
        state.EntryPrice = 0;
        state.EntryFee = 0;
        state.Stop = double.NaN;
        state.Target = double.NaN;
        state.BarsHeld = 0;

        // The entry fee was already taken from cash at the fill, so only the exit fee is
        // subtracted here.
        return pnl - exitFee;
    }

    /// <summary>The gain/loss of open positions (mark-to-market).</summary>
    private static double OpenPnl(List<SimState> states)
    {
        double p = 0;
        foreach (var s in states)
            if (s.Quantity != 0 && s.LastPrice > 0)
                p += s.Quantity * (s.LastPrice - s.EntryPrice);
        return p;
    }

    /// <summary>Execution slippage: buys are higher, sells lower.</summary>
    private double Slip(double price, Side side)
    {
        // One basis point is 1/10,000. At 5 bps a buy at 100 fills at 100.05 and a sell fills at
        // 99.95.
        var f = Settings.SlippageBps / 10_000d;
        return side == Side.Buy ? price * (1 + f) : price * (1 - f);
    }

    /// <summary>Trading commission (taker rate).</summary>
    private double Fee(double notional) => Math.Abs(notional) * (Settings.FeeBps / 10_000d);

    /// <summary>Current state of a position within a single backtest run.</summary>
    private sealed class SimState(string symbol, IStrategy strategy, IReadOnlyList<Bar> bars)
    {
        public string Symbol { get; } = symbol;
        public IStrategy Strategy { get; } = strategy;
        public IReadOnlyList<Bar> Bars { get; } = bars;
        public double Quantity { get; set; }
        public double EntryPrice { get; set; }
        public double LastPrice { get; set; }
        public double EntryFee { get; set; }
        /// <summary>
        /// NaN means no level is set and is restored after every close.
        /// </summary>
        public double Stop { get; set; } = double.NaN;
        public double Target { get; set; } = double.NaN;
        public DateTime EntryUtc { get; set; }
        public int BarsHeld { get; set; }
        public Signal PendingEntry { get; set; } = Signal.Flat;
    }
}
