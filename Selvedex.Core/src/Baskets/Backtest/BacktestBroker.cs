/*
 * Simulates a broker for the backtest replay. The replay loop calls Advance for each bar to set
 * the clock and the latest quotes, and strategy code opens and closes positions through the
 * IBroker methods. Every fill, mark and margin figure is derived from those stored quotes. Open
 * positions accrue overnight fees in Advance; the fees are subtracted from unrealized PnL and
 * charged to the balance on close. MidOf supplies PipMath with the mids it needs to convert values
 * into USD.
 */
using Selvedex.Core.Baskets.Data;
using Selvedex.Core.Broker;

namespace Selvedex.Core.Baskets.Backtest;

/// <summary>
/// IBroker over an embedded candle replay: quotes are injected
/// one bar at a time by the replay loop, orders cross the simulated spread
/// plus configurable slippage, and exits fill at the opposite side (bid for a
/// long being closed). No network, no real clock drift, fully deterministic;
/// overnight financing is a flat pip charge per day and leverage comes from
/// the order; PnL uses PipMath.
/// </summary>
public sealed class BacktestBroker : IBroker, IAsyncDisposable
{
    private sealed class Position
    {
        /// <summary>
        /// Order and position share one number: OpenAsync uses this id as both.
        /// </summary>
        public long Id;
        public Instrument Instrument = null!;
        public bool IsBuy;
        public double Units;
        public double Open;
        public DateTime OpenedUtc;
        public double Fees;      // accrued overnight financing (USD)
        public int Leverage;
    }

    /// <summary>
    /// Instruments and quotes are keyed by instrument id and positions by position id. _orders maps
    /// each client reference to its stored outcome so that retries are idempotent.
    /// </summary>
    private readonly Dictionary<long, Instrument> _instruments = new();
    private readonly Dictionary<long, QuoteSnapshot> _quotes = new();
    private readonly Dictionary<long, Position> _positions = new();
    private readonly Dictionary<string, OrderOutcome> _orders = new(StringComparer.Ordinal);
    private readonly List<ClosedTrade> _closed = new();
    /// <summary>
    /// One counter issues both position ids and close ids, so the two never collide.
    /// </summary>
    private long _nextId = 1;
    private double _balance;
    private readonly double _slippagePips;
    private readonly double _overnightPipsPerDay;
    private DateTime _now;
    /// <summary>
    /// Time of the last charged rollover. MinValue lets the first qualifying rollover charge.
    /// </summary>
    private DateTime _lastOvernight = DateTime.MinValue;

    public BacktestBroker(IEnumerable<Instrument> instruments, double startingBalance,
        double slippagePips, double overnightPipsPerDay)
    {
        ArgumentNullException.ThrowIfNull(instruments);
        foreach (var i in instruments) _instruments[i.Id] = i;
        _balance = startingBalance;
        StartingBalance = startingBalance;
        _slippagePips = slippagePips;
        _overnightPipsPerDay = overnightPipsPerDay;
    }

    public double StartingBalance { get; }

    public BrokerEnvironment Environment => BrokerEnvironment.Backtest;
    public string Name => "backtest";
    public bool SupportsTrading => true;
    public TimeSpan ClockSkew => TimeSpan.Zero;
    public DateTime Now => _now;
    public IReadOnlyList<ClosedTrade> Closed => _closed;

    /// <summary>Moves the broker's clock to the replayed bar and injects quotes.</summary>
    public void Advance(DateTime nowUtc, IReadOnlyList<QuoteSnapshot> quotes)
    {
        ArgumentNullException.ThrowIfNull(quotes);
        _now = nowUtc;
        // Invalid quotes are skipped, so an instrument keeps its last valid quote until a new one
        // arrives.
        foreach (var q in quotes)
            if (q.IsValid) _quotes[q.InstrumentId] = q;
        // Swap once per day at the 21:00 UTC rollover, triple on Friday,
        // buy and sell alike, for positions opened before the rollover.
        var rollover = new DateTime(nowUtc.Year, nowUtc.Month, nowUtc.Day, 21, 0, 0, DateTimeKind.Utc);
        // Charges at most once per UTC day, on the first Advance at or after 21:00. A day with no
        // Advance between 21:00 and midnight is never charged. With no open positions, the
        // rollover is not recorded. Saturday and Sunday are skipped because the Friday charge
        // already covers them.
        if (nowUtc >= rollover && _lastOvernight < rollover && _positions.Count > 0
            && nowUtc.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday))
        {
            // Friday counts as three days, so 0.5 pips per day becomes 1.5 pips times the
            // position's USD pip value.
            var days = nowUtc.DayOfWeek == DayOfWeek.Friday ? 3 : 1;
            foreach (var p in _positions.Values)
            {
                // Positions opened at or after this rollover wait for the next one.
                if (p.OpenedUtc >= rollover) continue;
                var pipUsd = PipMath.PipValueUsd(p.Instrument.Symbol, p.Units, MidOf);
                // A NaN pip value skips the charge for that position.
                if (!double.IsNaN(pipUsd))
                    p.Fees += _overnightPipsPerDay * days * pipUsd;
            }
            _lastOvernight = rollover;
        }
    }

    public double? MidOf(string symbol)
    {
        // Scans linearly with a case-sensitive symbol match. Returns null when the instrument is
        // unknown or has no valid quote yet.
        foreach (var (id, inst) in _instruments)
            if (inst.Symbol == symbol && _quotes.TryGetValue(id, out var q) && q.IsValid) return q.Mid;
        return null;
    }

    public Task<IReadOnlyList<Instrument>> GetInstrumentsAsync(IReadOnlyList<string> symbols, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<Instrument>>(symbols.Select(s => _instruments.Values.First(i => i.Symbol == s)).ToList());

    public Task<IReadOnlyList<QuoteSnapshot>> GetQuotesAsync(IReadOnlyList<long> instrumentIds, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<QuoteSnapshot>>(
            instrumentIds.Where(_quotes.ContainsKey).Select(id => _quotes[id]).ToList());

    // The backtester reads candles from MarketData; the broker candle
    // endpoint returns none here.
    public Task<IReadOnlyList<BidAskBar>> GetCandlesAsync(long instrumentId, TimeSpan interval, int count, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<BidAskBar>>(Array.Empty<BidAskBar>());

    public Task<AccountSnapshot> GetAccountAsync(CancellationToken ct)
    {
        double unrealized = 0, margin = 0;
        // Unrealized already subtracts accrued fees, so equity reflects them before the position
        // is closed.
        foreach (var p in _positions.Values) { unrealized += Unrealized(p); margin += Margin(p); }
        var equity = _balance + unrealized;
        // Available is equity minus margin, floored at zero.
        return Task.FromResult(new AccountSnapshot(_now, "USD", _balance, equity,
            Math.Max(0, equity - margin), margin, unrealized));
    }

    /// <summary>
    /// Each access rebuilds the whole account snapshot.
    /// </summary>
    public double Available => GetAccountAsync(CancellationToken.None).Result.Available;
    public double UsedMargin => GetAccountAsync(CancellationToken.None).Result.UsedMargin;
    public double Equity { get { double u = 0; foreach (var p in _positions.Values) u += Unrealized(p); return _balance + u; } }
    public double Balance => _balance;

    public Task<IReadOnlyList<BrokerPosition>> GetPositionsAsync(CancellationToken ct)
        => Task.FromResult<IReadOnlyList<BrokerPosition>>(_positions.Values.Select(p =>
            new BrokerPosition(p.Id, p.Instrument.Id, p.IsBuy, p.Units, p.Open, p.OpenedUtc,
                0, 0, p.Leverage, Margin(p), Unrealized(p), p.Fees, Exit(p))).ToList());

    public Task<OrderOutcome> OpenAsync(OrderRequest request, CancellationToken ct)
    {
        // A repeated ClientRef returns the stored outcome, filled or rejected, without filling a
        // second time.
        if (_orders.TryGetValue(request.ClientRef, out var prior)) return Task.FromResult(prior);
        if (!_instruments.TryGetValue(request.InstrumentId, out var inst) ||
            !_quotes.TryGetValue(request.InstrumentId, out var q) || !q.IsValid)
            return Task.FromResult(Reject(request, "strumento o quotazione mancante"));

        // Buys pay ask plus slippage and sells receive bid minus slippage. With an ask of 1.10010,
        // 0.5 pips of slippage and a pip of 0.0001, a buy fills at 1.10015 before rounding.
        var slip = _slippagePips * inst.Pip;
        var price = inst.RoundPrice(request.IsBuy ? q.Ask + slip : q.Bid - slip);
        var expo = PipMath.NotionalUsd(inst.Symbol, request.Units, price, MidOf);
        // A NaN notional is rejected explicitly, because the minimum comparison alone would let
        // NaN pass.
        if (double.IsNaN(expo) || expo < inst.MinExposure)
            return Task.FromResult(Reject(request, $"esposizione {expo:F0} USD sotto il minimo {inst.MinExposure:F0}"));

        var p = new Position { Id = _nextId++, Instrument = inst, IsBuy = request.IsBuy, Units = request.Units,
            Open = price, OpenedUtc = _now, Leverage = Math.Max(1, request.Leverage) };
        _positions[p.Id] = p;
        // Fills are immediate and complete, and the order id and position id are both p.Id.
        var outcome = new OrderOutcome(true, false, p.Id, p.Id, price, request.Units, _now, 0, "Filled", string.Empty);
        _orders[request.ClientRef] = outcome;
        return Task.FromResult(outcome);
    }

    private OrderOutcome Reject(OrderRequest request, string why)
    {
        // Rejections carry order id 0 and are stored as well, so retrying the same ClientRef keeps
        // returning the rejection.
        var o = new OrderOutcome(false, true, 0, 0, 0, request.Units, _now, 0, "Rejected", why);
        _orders[request.ClientRef] = o;
        return o;
    }

    public Task<OrderOutcome?> LookupOrderAsync(string clientRef, CancellationToken ct)
        => Task.FromResult(_orders.TryGetValue(clientRef, out var o) ? o : null);

    public Task<OrderOutcome?> LookupOrderByIdAsync(long orderId, CancellationToken ct)
        => Task.FromResult(_orders.Values.FirstOrDefault(o => o.OrderId == orderId));

    /// <summary>
    /// Orders fill at once, so nothing is ever left to cancel.
    /// </summary>
    public Task<bool> CancelOrderAsync(long orderId, CancellationToken ct) => Task.FromResult(false);

    public Task<CloseOutcome> CloseAsync(long positionId, long instrumentId, CancellationToken ct)
    {
        // Closing an unknown or already closed position fails with a NaN net result.
        if (!_positions.Remove(positionId, out var p))
            return Task.FromResult(new CloseOutcome(false, true, 0, 0, 0, _now, double.NaN, "posizione inesistente") { PositionId = positionId });
        // Closing pays the slippage that the marks in Unrealized leave out.
        var close = Exit(p, withSlippage: true);
        var gross = PipMath.LegPnlUsd(p.Instrument.Symbol, p.IsBuy, p.Units, p.Open, close, MidOf);
        gross = double.IsNaN(gross) ? 0 : gross;
        // Accrued fees are deducted once, here, from the realized result that is credited to the
        // balance.
        var net = gross - p.Fees;
        _balance += net;
        _closed.Add(new ClosedTrade(p.Id, p.Instrument.Id, p.IsBuy, p.Units, p.Open, close, p.OpenedUtc, _now, gross, p.Fees));
        // The close gets a fresh id from the shared counter.
        return Task.FromResult(new CloseOutcome(true, false, _nextId++, close, p.Units, _now, net, string.Empty) { PositionId = p.Id });
    }

    public Task<bool> UpdateStopsAsync(long positionId, double? stopLoss, double? takeProfit, CancellationToken ct)
        => Task.FromResult(true);

    public Task<CostEstimate?> GetCostAsync(OrderRequest request, CancellationToken ct)
        => Task.FromResult<CostEstimate?>(null);

    public Task<IReadOnlyList<ClosedTrade>> GetClosedTradesAsync(DateTime fromUtc, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<ClosedTrade>>(_closed.Where(c => c.ClosedUtc >= fromUtc).ToList());

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Exit price at the opposite side of the book (bid for a long, ask for a
    /// short), optionally crossed by the simulated slippage.
    /// </summary>
    private double Exit(Position p, bool withSlippage = false)
    {
        // With no valid quote, the position is marked at its own open price.
        if (!_quotes.TryGetValue(p.Instrument.Id, out var q) || !q.IsValid) return p.Open;
        var slip = withSlippage ? _slippagePips * p.Instrument.Pip : 0.0;
        return p.Instrument.RoundPrice(p.IsBuy ? q.Bid - slip : q.Ask + slip);
    }
    private double Unrealized(Position p)
    {
        var pnl = PipMath.LegPnlUsd(p.Instrument.Symbol, p.IsBuy, p.Units, p.Open, Exit(p), MidOf);
        return (double.IsNaN(pnl) ? 0 : pnl) - p.Fees;
    }
    private double Margin(Position p)
    {
        // Margin uses the notional at the open price, so it does not move with the market.
        var notional = PipMath.NotionalUsd(p.Instrument.Symbol, p.Units, p.Open, MidOf);
        return (double.IsNaN(notional) ? 0 : notional) / p.Leverage;
    }
}
