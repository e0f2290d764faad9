/*
 * Local stand-in for the eToro Public API, used for tests and local runs: the trading venue. Two
 * accounts (demo and real) in USD, each with credit, open positions, orders by id and by client
 * reference, close orders and the closed-trade history. Market orders fill at once at ask (buy) or
 * bid (sell short) from the price path; closes pay back margin plus P&L (converted to USD with the
 * same prices) less overnight fees; stop-loss and take-profit are checked along the path between
 * two checks, so a crossing is caught even when no request arrives at that moment.
 */
namespace Selvedex.Stubs.Etoro;

public sealed record Problem(int Status, string Title, int ErrorCode, string Message);

public sealed record OpenRequest(long InstrumentId, bool IsBuy, double Units, int Leverage, double? StopLoss, double? TakeProfit);

public sealed class Position
{
    public long Id, InstrumentId, OrderId;
    public required StubInstrument Instrument;
    public bool IsBuy;
    public double Units, OpenRate, Amount, Notional;
    public int Leverage;
    public double? StopLoss, TakeProfit;
    public DateTime OpenedUtc, OpenedSim, CheckedSim;
}

public sealed class Order
{
    public long Id, InstrumentId, PositionId;
    public string? Reference;
    public bool IsBuy;
    public double Units, Rate;
    public int StatusId, ErrorCode;
    public string ErrorMessage = "";
    public DateTime RequestedUtc, ExecutedUtc;
}

public sealed record CloseOrder(long Id, long PositionId, double Rate, double Units, DateTime OccurredUtc, double ConversionRate, double Proceeds);

public sealed record Trade(long PositionId, long InstrumentId, string Symbol, bool IsBuy, double Units, double OpenRate, double CloseRate,
                           DateTime OpenTimestamp, DateTime CloseTimestamp, double NetProfit, double Fees, string Reason);

public sealed class Account(string env, double balance)
{
    public string Env { get; } = env;
    public double Credit = balance, Bonus;
    public readonly Dictionary<long, Position> Positions = [];
    public readonly Dictionary<long, Order> Orders = [];
    public readonly Dictionary<string, long> OrdersByRef = [];
    public readonly Dictionary<long, CloseOrder> CloseOrders = [];
    public readonly List<Trade> Trades = [];
}

public sealed class Venue(Market market, double balance, Action<string> log)
{
    public static readonly int[] Leverages = [1, 2, 5, 10, 20, 30];
    public const double MinExposureUsd = 1000, MaxUnitsPerOrder = 5_000_000, MaxStopLossPct = 75;
    /// <summary>Overnight fee per day as a share of the USD notional (2.5 % a year); Friday's rollover counts three days.</summary>
    public const double OvernightRate = 0.025 / 365;

    private readonly Lock _gate = new();
    /// <summary>
    /// Both accounts start with the same balance and are simulated alike, whereas on eToro the real
    /// account trades actual funds and only the demo one is virtual.
    /// </summary>
    private readonly Dictionary<string, Account> _accounts = new()
    {
        ["demo"] = new Account("demo", balance),
        ["real"] = new Account("real", balance),
    };
    private long _nextOrder = 100_001, _nextPosition = 200_001;

    public Market Market => market;

    public T With<T>(string env, Func<Account, T> read)
    {
        lock (_gate)
        {
            CheckStopsLocked();
            return read(_accounts[env]);
        }
    }

    // ------------------------------------------------------------------ orders and positions

    /// <summary>Validates and fills a market order; a refused order is still recorded (status 4) under its reference.</summary>
    public (Order Order, Problem? Problem) Open(string env, OpenRequest r, string? reference)
    {
        lock (_gate)
        {
            CheckStopsLocked();
            var acc = _accounts[env];
            var order = new Order
            {
                Id = _nextOrder++, Reference = reference, InstrumentId = r.InstrumentId, IsBuy = r.IsBuy, Units = r.Units,
                RequestedUtc = DateTime.UtcNow,
            };
            acc.Orders[order.Id] = order;
            if (!string.IsNullOrEmpty(reference))
                acc.OrdersByRef[reference] = order.Id;

            var problem = Fill(acc, order, r);
            if (problem is not null)
            {
                order.StatusId = 4;
                order.ErrorCode = problem.ErrorCode;
                order.ErrorMessage = problem.Message;
                order.ExecutedUtc = DateTime.UtcNow;
                log($"{env}: order {order.Id} refused: {problem.Message}");
            }
            return (order, problem);
        }
    }

    private Problem? Fill(Account acc, Order order, OpenRequest r)
    {
        if (!market.ById.TryGetValue(r.InstrumentId, out var ins))
            return new Problem(404, "Instrument not found", 601, $"unknown instrument {r.InstrumentId}");
        if (!Leverages.Contains(r.Leverage))
            return new Problem(422, "Leverage not allowed", 602, $"leverage {r.Leverage} not in {string.Join('/', Leverages)}");
        if (!(r.Units > 0) || r.Units > MaxUnitsPerOrder)
            return new Problem(422, "Invalid units", 603, $"units {r.Units} outside 0..{MaxUnitsPerOrder}");

        // The fill price comes from the simulated market at its own clock, and the order fills at
        // once, while eToro fills market orders against live market prices.
        var sim = market.Clock.Now;
        var (bid, ask) = market.Quote(ins, sim);
        var rate = r.IsBuy ? ask : bid;
        var conv = market.ToUsd(ins.Quote, sim);
        var notional = r.Units * rate * conv;
        if (notional < MinExposureUsd)
            return new Problem(422, "Position too small", 604, $"exposure {notional:F2} USD below the minimum {MinExposureUsd} USD");
        var amount = Math.Round(notional / r.Leverage, 2);
        if (StopProblem(ins, r.IsBuy, rate, r.Leverage, r.StopLoss, r.TakeProfit) is { } bad)
            return bad;
        if (amount > acc.Credit)
            return new Problem(422, "Insufficient funds", 605, $"margin {amount:F2} USD above the available {acc.Credit:F2} USD");

        acc.Credit = Math.Round(acc.Credit - amount, 2);
        var p = new Position
        {
            Id = _nextPosition++, InstrumentId = ins.Id, Instrument = ins, OrderId = order.Id, IsBuy = r.IsBuy, Units = r.Units,
            OpenRate = rate, Amount = amount, Notional = notional, Leverage = r.Leverage, StopLoss = r.StopLoss, TakeProfit = r.TakeProfit,
            OpenedUtc = DateTime.UtcNow, OpenedSim = sim, CheckedSim = sim,
        };
        acc.Positions[p.Id] = p;
        order.StatusId = 3;
        order.PositionId = p.Id;
        order.Rate = rate;
        order.ExecutedUtc = p.OpenedUtc;
        log($"{acc.Env}: order {order.Id} filled: {(r.IsBuy ? "buy" : "sell")} {r.Units} {ins.Symbol} @ {rate} x{r.Leverage}, position {p.Id}, margin {amount} USD");
        return null;
    }

    /// <summary>Stop on the losing side within the allowed share of the margin, take-profit on the winning side.</summary>
    private static Problem? StopProblem(StubInstrument ins, bool isBuy, double rate, int leverage, double? sl, double? tp)
    {
        if (sl is { } s)
        {
            if (isBuy ? s >= rate : s <= rate)
                return new Problem(422, "Invalid stop loss", 606, $"stop loss {s} on the wrong side of {rate}");
            var pct = Math.Abs(rate - s) / rate * leverage * 100;
            if (pct > MaxStopLossPct)
                return new Problem(422, "Invalid stop loss", 606, $"stop loss {s} is {pct:F1}% of the margin, above {MaxStopLossPct}%");
        }
        if (tp is { } t && (isBuy ? t <= rate : t >= rate))
            return new Problem(422, "Invalid take profit", 607, $"take profit {t} on the wrong side of {rate}");
        return null;
    }

    public Problem? UpdateStops(string env, long positionId, double? sl, double? tp, bool clearSl, bool clearTp)
    {
        lock (_gate)
        {
            CheckStopsLocked();
            if (!_accounts[env].Positions.TryGetValue(positionId, out var p))
                return new Problem(404, "Position not found", 610, $"position {positionId} not open");
            var (bid, ask) = market.Quote(p.Instrument, market.Clock.Now);
            var current = p.IsBuy ? bid : ask;
            if (StopProblem(p.Instrument, p.IsBuy, current, p.Leverage, sl, tp) is { } bad)
                return bad;
            if (sl is not null || clearSl) p.StopLoss = sl;
            if (tp is not null || clearTp) p.TakeProfit = tp;
            log($"{env}: position {positionId} stops: SL {p.StopLoss?.ToString() ?? "none"}, TP {p.TakeProfit?.ToString() ?? "none"}");
            return null;
        }
    }

    public (CloseOrder? Close, Problem? Problem) Close(string env, long positionId, string reason)
    {
        lock (_gate)
        {
            CheckStopsLocked();
            if (!_accounts[env].Positions.TryGetValue(positionId, out var p))
                return (null, new Problem(404, "Position not found", 610, $"position {positionId} not open"));
            return (CloseLocked(_accounts[env], p, market.Clock.Now, reason), null);
        }
    }

    private CloseOrder CloseLocked(Account acc, Position p, DateTime sim, string reason)
    {
        var (bid, ask) = market.Quote(p.Instrument, sim);
        var rate = p.IsBuy ? bid : ask;
        var conv = market.ToUsd(p.Instrument.Quote, sim);
        var pnl = Math.Round((rate - p.OpenRate) * p.Units * (p.IsBuy ? 1 : -1) * conv, 2);
        var fees = Fees(p, sim);
        var when = sim >= market.Clock.Now ? DateTime.UtcNow : market.Clock.Real(sim);
        var proceeds = Math.Round(p.Amount + pnl - fees, 2);
        acc.Credit = Math.Round(acc.Credit + proceeds, 2);
        acc.Positions.Remove(p.Id);
        var close = new CloseOrder(_nextOrder++, p.Id, rate, p.Units, when, conv, proceeds);
        acc.CloseOrders[close.Id] = close;
        acc.Trades.Add(new Trade(p.Id, p.InstrumentId, p.Instrument.Symbol, p.IsBuy, p.Units, p.OpenRate, rate, p.OpenedUtc, when, pnl, fees, reason));
        log($"{acc.Env}: position {p.Id} {p.Instrument.Symbol} closed ({reason}) @ {rate}: P&L {pnl} USD, fees {fees} USD, close order {close.Id}");
        return close;
    }

    // ------------------------------------------------------------------ valuation

    public double UnrealizedPnl(Position p, DateTime sim, out double closeRate)
    {
        var (bid, ask) = market.Quote(p.Instrument, sim);
        closeRate = p.IsBuy ? bid : ask;
        return Math.Round((closeRate - p.OpenRate) * p.Units * (p.IsBuy ? 1 : -1) * market.ToUsd(p.Instrument.Quote, sim), 2);
    }

    /// <summary>Overnight fees so far: one day's fee per simulated 22:00 UTC rollover, three on Fridays.</summary>
    public static double Fees(Position p, DateTime sim)
    {
        double days = 0;
        var roll = p.OpenedSim.Date.AddHours(22);
        if (roll <= p.OpenedSim) roll = roll.AddDays(1);
        for (; roll <= sim; roll = roll.AddDays(1))
            days += roll.DayOfWeek == DayOfWeek.Friday ? 3 : 1;
        // This stub uses one fixed rate for every instrument and for both buy and sell, whereas
        // eToro sets overnight fees per instrument and by direction.
        return Math.Round(days * p.Notional * OvernightRate, 2);
    }

    // ------------------------------------------------------------------ stops

    public void CheckStops()
    {
        lock (_gate)
            CheckStopsLocked();
    }

    /// <summary>Walks each position's path since its last check (one simulated second a step, at most 4000 steps).</summary>
    private void CheckStopsLocked()
    {
        var now = market.Clock.Now;
        foreach (var acc in _accounts.Values)
            foreach (var p in acc.Positions.Values.ToList())
            {
                if (p.StopLoss is null && p.TakeProfit is null) { p.CheckedSim = now; continue; }
                var span = now - p.CheckedSim;
                var step = TimeSpan.FromTicks(Math.Max(TimeSpan.TicksPerSecond, span.Ticks / 4000));
                for (var t = p.CheckedSim + step; ; t += step)
                {
                    if (t > now) t = now;
                    var (bid, ask) = market.Quote(p.Instrument, t);
                    var px = p.IsBuy ? bid : ask;
                    var hitSl = p.StopLoss is { } sl && (p.IsBuy ? px <= sl : px >= sl);
                    var hitTp = p.TakeProfit is { } tp && (p.IsBuy ? px >= tp : px <= tp);
                    if (hitSl || hitTp)
                    {
                        CloseLocked(acc, p, t, hitSl ? "stopLoss" : "takeProfit");
                        break;
                    }
                    if (t >= now) break;
                }
                p.CheckedSim = now;
            }
    }
}
