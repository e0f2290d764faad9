/*
 * Replays a merged timeline of 15-minute bid/ask bars one stamp at a time. For each stamp it
 * collects the bars that fall on it and pushes their open prices through the broker. It then fills
 * the orders that baskets left pending on the previous bar, pushes the close prices through, and
 * evaluates every basket whose two legs both have a bar. Mutable Slot objects carry each basket's
 * open position and pending decision from one bar to the next, which is why decisions are filled
 * one bar late. After the last stamp, open positions are force-closed and the daily equity series
 * is turned into Sharpe, drawdown and distribution statistics.
 */
using System.Diagnostics;
using System.Globalization;
using Selvedex.Core.Baskets.Data;
using Selvedex.Core.Broker;
using Selvedex.Core.Statistics;

namespace Selvedex.Core.Baskets.Backtest;

// The same BasketDecider decides and the same BasketExecutor prices and places as in live code. What this
// file owns is the timeline: it puts the same moment's bid/ask pairs through the broker, services the order
// flagged on the previous bar, and evaluates at bar close.

public static class BasketBacktest
{
    /// <summary>
    /// The whole replay runs synchronously, blocking on each executor call with
    /// GetAwaiter().GetResult(), so trades and equity change in strict bar order.
    /// </summary>
    public static BacktestResult Run(MarketData data, BasketStrategyConfig config, PresetName preset, BacktestSettings settings, string trialId)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(settings);
        var wall = Stopwatch.StartNew();
        List<string> wanted = config.Symbols(false);

        Dictionary<string, Instrument> catalogue = new(StringComparer.OrdinalIgnoreCase);
        // Ids start at 1 and follow the configured symbol order; quote snapshots refer to
        // instruments only by this id.
        long id = 1;
        foreach (string symbol in wanted)
            catalogue[symbol] = new Instrument(id++, symbol, symbol, "Forex", PipMath.Pip(symbol), PipMath.Digits(symbol),
                0.01, 2_000_000, 1000, [1, 2, 5, 10, 20], AllowOpen: true, AllowShort: true, MinStopLossPct: 0, MaxStopLossPct: 0, Notes: "replay");

        var broker = new BacktestBroker(catalogue.Values, settings.StartingBalance, settings.SlippagePips, settings.OvernightPipsPerDay);
        Dictionary<string, SymbolSeries> series = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, int> cursor = new(StringComparer.OrdinalIgnoreCase);
        foreach (string symbol in wanted)
        {
            // Each series keeps at most 2,000 bars of 15 minutes, so indicators see a rolling
            // window of about three weeks.
            series[symbol] = new SymbolSeries(catalogue[symbol], TimeSpan.FromMinutes(15), capacity: 2_000);
            cursor[symbol] = 0;
        }

        var decider = new BasketDecider(config, preset);
        // The executor gets a no-op callback, a null argument and an empty string, and reads mids
        // straight from the broker.
        var executor = new BasketExecutor(broker, config, broker.MidOf, _ => { }, null, "");

        // One slot per basket that can trade: both legs present, synthetic cross derivable.
        var slots = new List<Slot>();
        // A basket is left out when it is disabled, when its synthetic cross cannot be derived, or
        // when either leg has no series.
        foreach (BasketDefinition definition in config.Baskets.Where(b => b.Enabled))
            if (SyntheticCross.TryDerive(definition.A, definition.B, out SyntheticCross cross) && series.ContainsKey(definition.A) && series.ContainsKey(definition.B))
                slots.Add(new Slot(definition.Name, cross, series[definition.A], series[definition.B]));

        var trades = new List<BacktestTrade>();
        Dictionary<string, int> reasons = new(StringComparer.Ordinal);
        int stops = 0;
        // Daily (UTC-date) equity curve → daily returns for Sharpe.
        var dailyEquity = new List<(DateOnly Day, double Equity)>();
        // default(DateOnly) means no session has started yet, so the first bar opens a day without
        // recording one.
        DateOnly session = default;
        var replayLoss = new ReplayDailyLoss();
        // peak drives the equity stop and is reset whenever that stop fires; equityAtLastClose
        // holds the last bar-close equity until the day boundary records it.
        double peak = settings.StartingBalance, equityAtLastClose = settings.StartingBalance;
        int barsRun = 0;

        DateTime[] timeline = data.Timeline();
        DateTime from = settings.From ?? DateTime.MinValue, to = settings.To ?? DateTime.MaxValue;
        foreach (DateTime stamp in timeline)
        {
            // Stamps outside the From/To window are skipped; only the cursors move past their bars.
            if (stamp < from || stamp > to)
            {
                foreach (string symbol in wanted)
                    if (cursor[symbol] < data.Bars[symbol].Count && data.Bars[symbol][cursor[symbol]].TimeUtc == stamp) cursor[symbol]++;
                continue;
            }

            // The bars this timeline step stands for — one per symbol that has data at that instant.
            List<QuoteSnapshot> open = new();
            Dictionary<string, BidAskBar> fresh = new(StringComparer.OrdinalIgnoreCase);
            foreach (string symbol in wanted)
            {
                List<BidAskBar> bars = data.Bars[symbol];
                int index = cursor[symbol];
                // A symbol's cursor advances only when its next bar carries exactly this stamp, so
                // a symbol without a bar here sits out this step.
                if (index < bars.Count && bars[index].TimeUtc == stamp)
                {
                    // Example: with a pip of 0.0001 and floor plus markup of 1 pip, bid 1.10000
                    // and ask 1.10006 become 1.09998 and 1.10008 around the mid of 1.10003.
                    BidAskBar floored = Floor(bars[index], settings, catalogue[symbol]);
                    fresh[symbol] = floored;
                    cursor[symbol] = index + 1;
                    open.Add(new QuoteSnapshot(catalogue[symbol].Id, stamp, floored.BidOpen, floored.AskOpen, true));
                }
            }
            // A stamp where no wanted symbol has a bar changes nothing and does not count in
            // barsRun.
            if (fresh.Count == 0) continue;

            // open = bid/ask as they stood at the open: the broker marks and confirms orders on this pair.
            broker.Advance(stamp, open);
            // The series receive the open quote only after the broker has marked to it.
            foreach ((string symbol, BidAskBar bar) in fresh)
                series[symbol].OnQuote(new QuoteSnapshot(catalogue[symbol].Id, stamp, bar.BidOpen, bar.AskOpen, true), stamp);

            // Orders flagged on the previous bar close are filled at this bar's open.
            double mark = broker.Equity;
            // mark is read after the open prices are applied but before any fill. A pending order
            // waits until both of its legs have a bar. This fill context leaves leverage at its
            // default of 10.
            foreach (Slot slot in slots)
                if (slot.Pending != null && fresh.ContainsKey(slot.A.Symbol) && fresh.ContainsKey(slot.B.Symbol))
                    Fill(slot, Context(slot, stamp, broker, mark, peak, slots, false), executor, decider.Preset, trades, stamp);

            List<QuoteSnapshot> close = new();
            foreach ((string symbol, BidAskBar bar) in fresh)
                close.Add(new QuoteSnapshot(catalogue[symbol].Id, stamp.AddMinutes(15).AddMilliseconds(-1), bar.BidClose, bar.AskClose, true));
            broker.Advance(stamp, close);              // flags stops/targets as MarketClosed
            foreach ((string symbol, BidAskBar bar) in fresh)
            {
                // The finished bar is appended before the close quote, so the series sees a
                // completed bar at bar-close cadence.
                series[symbol].Append(bar);   // bar-close cadence
                series[symbol].OnQuote(new QuoteSnapshot(catalogue[symbol].Id, stamp.AddMinutes(15).AddMilliseconds(-1), bar.BidClose, bar.AskClose, true), stamp);
            }
            barsRun++;

            mark = broker.Equity;
            if (mark > peak) peak = mark;
            // Example: with a peak of 10,000, a mark of 9,500 and EquityStopPct of 5, the drawdown
            // is 0.05, which meets 5/100, so the stop fires and the peak resets to 9,500.
            bool stopNow = peak > 0 && (peak - mark) / peak >= config.EquityStopPct / 100;
            if (stopNow) { stops++; peak = mark; }

            DateOnly day = DateOnly.FromDateTime(stamp);
            if (day != session)                            // close the day's mark on the day borderline
            {
                // This records the previous session's equity as of its last bar close, not this
                // bar's mark.
                if (session != default) dailyEquity.Add((session, equityAtLastClose));
                session = day;
            }

            // The daily-loss check runs once per bar and its result is shared by every slot.
            bool dailyHit = replayLoss.Blocked(stamp, mark, config.DailyLossPct);
            foreach (Slot slot in slots)
            {
                if (!fresh.ContainsKey(slot.A.Symbol) || !fresh.ContainsKey(slot.B.Symbol)) continue;
                // BarsHeld counts every bar on which both legs traded, including the current one,
                // before the decider sees the position.
                if (slot.Position != null) slot.Position.BarsHeld++;
                // The bar-close context uses config.OrderLeverage and carries both the equity-stop
                // flag and the daily-loss flag into the decision.
                var ctx = Context(slot, stamp, broker, mark, peak, slots, true, config.OrderLeverage)
                    with
                    {
                        DailyLossHit = dailyHit,
                        EquityStopped = stopNow
                    };

                BasketDecision decision = decider.Evaluate(ctx);
                // Only Hold decisions add to the reason tally, one count per reason code.
                if (decision.Kind == DecisionKind.Hold)
                    foreach (string code in decision.ReasonCodes) reasons[code] = reasons.GetValueOrDefault(code) + 1;

                // Without basket stops, an exit called by a stop rule is ignored and the basket trades on.
                if (!settings.UseBasketStop && decision.Kind == DecisionKind.Exit && decision.ReasonCodes.Any(c => c is "stop_z" or "stop_max_loss" or "rho_break")) continue;

                // A Hold leaves any earlier pending decision in place, and a new Enter, Add or
                // Exit overwrites it. PendingZ keeps the z of that decision, which is written as
                // the exit z of the trade.
                if (decision.Kind is DecisionKind.Enter or DecisionKind.Add or DecisionKind.Exit) { slot.Pending = decision; slot.PendingZ = decision.Evaluation.Z; }
            }

            equityAtLastClose = mark;
        }
        // The final session is recorded here, so the forced closes that follow do not appear in
        // the daily series; only the final broker equity includes them.
        if (session != default) dailyEquity.Add((session, equityAtLastClose));

        // A position still open at the end is closed at the last mid — no trade may survive the run unpriced.
        foreach (Slot slot in slots)
        {
            // A position is force-closed only when both legs have received at least one quote.
            if (slot.Position is not { } p || !slot.A.HasQuote || !slot.B.HasQuote) continue;
            // The close is priced at the broker's current time and equity, with the configured
            // leverage.
            ExitOutcome outcome = executor.CloseAsync(Context(slot, broker.Now, broker, broker.Equity, peak, slots, false, config.OrderLeverage), p, "fine dei dati", CancellationToken.None).GetAwaiter().GetResult();
            trades.Add(new BacktestTrade(slot.Name, p.OpenedUtc, broker.Now, p.BuyCross, p.EntryZ, slot.PendingZ,
                outcome.RealizedPnlUsd, outcome.PipsTotal, p.EntryCostPips, p.Adds, p.BarsHeld, "end_of_data", p.EquityAtEntry));
            slot.Position = null;
        }

        // Sharpe is computed on the daily series and annualised.
        DateTime[] equityStamps = new DateTime[dailyEquity.Count];
        double[] dailyOnly = new double[dailyEquity.Count];
        for (int i = 0; i < dailyEquity.Count; i++) { equityStamps[i] = dailyEquity[i].Day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc); dailyOnly[i] = dailyEquity[i].Equity; }
        // Example: daily equities of 10,000 then 10,100 give one return of 0.01; a non-positive
        // prior equity gives a return of 0.
        double[] returns = new double[Math.Max(0, dailyOnly.Length - 1)];
        for (int i = 1; i < dailyOnly.Length; i++) returns[i - 1] = dailyOnly[i - 1] > 0 ? dailyOnly[i] / dailyOnly[i - 1] - 1 : 0;
        double dailySharpe = Performance.Sharpe(returns);
        // The daily Sharpe is annualised over 260 trading days.
        double sharpe = Performance.Annualise(dailySharpe, 260);
        double maxDd = Performance.MaxDrawdown(dailyOnly);
        // Short series fall back to a skew of 0 and a kurtosis of 3, the normal-distribution
        // values that the probabilistic Sharpe expects.
        double skew = returns.Length > 2 ? Performance.Skewness(returns) : 0, kurt = returns.Length > 3 ? Performance.Kurtosis(returns) : 3;
        double psr = Performance.ProbabilisticSharpe(dailySharpe, 0, returns.Length, skew, kurt);
        // Win rate and average cost are NaN when no trade closed, and net PnL is then 0.
        double winRate = trades.Count > 0 ? trades.Count(x => x.PnlUsd > 0) / (double)trades.Count : double.NaN;
        double netPnl = trades.Sum(x => x.PnlUsd);
        // The average adds each trade's realised pips to its entry cost in pips.
        double avgCost = trades.Count > 0 ? trades.Average(x => x.Pips + x.CostPips) : double.NaN;
        return new BacktestResult(trialId, preset, trades, equityStamps, returns, dailyOnly, broker.Equity, maxDd, sharpe, winRate, netPnl, avgCost,
            psr, skew, kurt, barsRun, wall.Elapsed, reasons, stops);
    }

    /// Spread enforcement. widen() widens a quote that is too thin about its mid; a quote that is already wide enough is kept untouched, so the quoted skew survives.
    /// The floor is the symbol's floor plus the markup, in pips.
    static BidAskBar Floor(in BidAskBar b, BacktestSettings s, Instrument instrument)
    {
        // An already wide enough pair keeps the requested side unchanged; otherwise both sides
        // move to half the target either side of the mid.
        double Widen(double bid, double ask, double target, bool wantBid)
        {
            if (ask - bid >= target) return wantBid ? bid : ask;
            double mid = (bid + ask) / 2;
            return wantBid ? mid - target / 2 : mid + target / 2;
        }
        // A symbol with no configured floor contributes 0, leaving only the markup.
        double floorPip = s.SpreadFloorPips.GetValueOrDefault(instrument.Symbol) + s.MarkupPips;
        double floor = floorPip * instrument.Pip;
        // A zero or negative floor returns the bar untouched.
        if (floor <= 0) return b;
        return new BidAskBar(b.TimeUtc,
            Widen(b.BidOpen, b.AskOpen, floor, true),   Widen(b.BidHigh, b.AskHigh, floor, true),
            Widen(b.BidLow, b.AskLow, floor, true),     Widen(b.BidClose, b.AskClose, floor, true),
            Widen(b.BidOpen, b.AskOpen, floor, false),  Widen(b.BidHigh, b.AskHigh, floor, false),
            Widen(b.BidLow, b.AskLow, floor, false),    Widen(b.BidClose, b.AskClose, floor, false),
            Math.Max(b.SpreadMean, floor), b.Ticks, b.Source);
    }

    static BasketContext Context(Slot slot, DateTime t, BacktestBroker broker, double equity, double peak, List<Slot> slots, bool isBarClose, int leverage = 10)
    {
        // A cross counts as taken when another slot on the same synthetic symbol holds a position
        // or is waiting to enter.
        bool sameCross = slots.Any(o => !ReferenceEquals(o, slot) && o.Cross.Symbol == slot.Cross.Symbol && (o.Position != null || o.Pending?.Kind == DecisionKind.Enter));
        int openBaskets = slots.Count(o => o.Position != null);
        // Pip values and quote conversions that cannot be priced become 0 in the context instead
        // of NaN.
        double pipValueUsdA = PipMath.PipValueUsd(slot.A.Symbol, 1, broker.MidOf);
        double pipValueUsdB = PipMath.PipValueUsd(slot.B.Symbol, 1, broker.MidOf);
        double usdPerQuoteA = PipMath.QuoteToUsd(PipMath.QuoteCurrency(slot.A.Symbol), broker.MidOf) ?? double.NaN;
        double usdPerQuoteB = PipMath.QuoteToUsd(PipMath.QuoteCurrency(slot.B.Symbol), broker.MidOf) ?? double.NaN;
        return new BasketContext
        {
            TimeUtc = t, BasketId = slot.Name, Name = slot.Name, Cross = slot.Cross,
            A = slot.A, B = slot.B, Equity = equity, PeakEquity = peak, OpenBaskets = openBaskets,
            SameCrossOpen = sameCross, AvailableMargin = broker.Available, UsedMargin = broker.UsedMargin,
            LeverageA = BasketExecutor.ChooseLeverage(slot.A.Instrument, leverage),
            LeverageB = BasketExecutor.ChooseLeverage(slot.B.Instrument, leverage),
            IsBarClose = isBarClose,
            PipValueUsdA = double.IsNaN(pipValueUsdA) ? 0 : pipValueUsdA,
            PipValueUsdB = double.IsNaN(pipValueUsdB) ? 0 : pipValueUsdB,
            UsdPerQuoteA = double.IsNaN(usdPerQuoteA) ? 0 : usdPerQuoteA,
            UsdPerQuoteB = double.IsNaN(usdPerQuoteB) ? 0 : usdPerQuoteB,
            Mid = broker.MidOf, Position = slot.Position
        };
    }

    static void Fill(Slot slot, BasketContext ctx, BasketExecutor executor, BasketPreset preset, List<BacktestTrade> trades, DateTime t)
    {
        // The pending decision is cleared before the switch, so an order that is skipped or fails
        // is dropped and not retried.
        BasketDecision decision = slot.Pending!; slot.Pending = null;
        switch (decision.Kind)
        {
            case DecisionKind.Enter:
                if (slot.Position != null) return;
                EntryOutcome entry = executor.OpenAsync(ctx, decision, preset, CancellationToken.None).GetAwaiter().GetResult();
                // A failed entry leaves the slot flat.
                if (entry.Ok) slot.Position = entry.Position;
                break;
            case DecisionKind.Add:
                if (slot.Position == null) return;
                // The outcome of an add is discarded; the position object itself is passed to the
                // executor through ctx.
                _ = executor.AddAsync(ctx, decision, CancellationToken.None).GetAwaiter().GetResult();
                break;
            case DecisionKind.Exit:
                if (slot.Position is not { } p) return;
                ExitOutcome outcome = executor.CloseAsync(ctx, p, decision.Motivazione, CancellationToken.None).GetAwaiter().GetResult();
                // The trade's reason is the decision's first reason code, or "exit" when there is
                // none.
                trades.Add(new BacktestTrade(slot.Name, p.OpenedUtc, t, p.BuyCross, p.EntryZ, slot.PendingZ,
                    outcome.RealizedPnlUsd, outcome.PipsTotal, p.EntryCostPips, p.Adds, p.BarsHeld, decision.ReasonCodes.FirstOrDefault() ?? "exit", p.EquityAtEntry));
                slot.Position = null;
                break;
        }
    }

    /// Invariant-culture numeric string: a backtest report must not depend on the host's decimal separator.
    public static string F(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Slot holds one tradable basket's fixed legs and cross, plus the position and pending
    /// decision that carry from one bar to the next.
    /// </summary>
    sealed class Slot
    {
        public Slot(string name, SyntheticCross cross, SymbolSeries a, SymbolSeries b) { Name = name; Cross = cross; A = a; B = b; }
        public string Name { get; }
        public SyntheticCross Cross { get; }
        public SymbolSeries A { get; }
        public SymbolSeries B { get; }
        public BasketPosition? Position { get; set; }
        public BasketDecision? Pending { get; set; }
        public double PendingZ { get; set; }
    }
}
