/*
 * Local stand-in for the Alpaca APIs, used for tests and local runs: the account. It keeps cash, positions and
 * orders in memory and fills them from the Market price path: market orders at the ask (buy) or bid (sell),
 * limit orders when the quote reaches them, stop orders when the quote crosses the stop; bracket/oto/oco legs
 * wait until the entry fills, then rest, and the first leg to fill cancels its sibling. Orders and positions
 * carry real time; prices are read at the simulated time. Every change is told to the trade_updates
 * listeners (new, fill, canceled).
 */
using System.Globalization;
using System.Text.Json;

namespace Selvedex.Stubs.Alpaca;

/// <summary>An order as the stand-in keeps it; legs point to their parent.</summary>
public sealed class StubOrder
{
    public required string Id { get; init; }
    public required string ClientOrderId { get; init; }
    public required Instrument Instrument { get; init; }
    public required bool Buy { get; init; }
    public required string Type { get; set; }          // market, limit, stop, stop_limit
    public required string TimeInForce { get; init; }
    public required string OrderClass { get; init; }   // simple, bracket, oto, oco
    public required double Qty { get; init; }
    public double Limit { get; set; } = double.NaN;
    public double Stop { get; init; } = double.NaN;
    public bool ExtendedHours { get; init; }
    public string Status { get; set; } = "new";
    public double FilledQty { get; set; }
    public double FilledAvg { get; set; }
    public DateTime Created { get; init; }
    public DateTime Updated { get; set; }
    public DateTime? FilledAt { get; set; }
    public DateTime? CanceledAt { get; set; }
    public StubOrder? Parent { get; init; }
    public List<StubOrder> Legs { get; } = [];

    /// <summary>Still able to fill (or waiting for its parent to fill).</summary>
    public bool IsOpen => Status is "new" or "accepted" or "partially_filled" or "held" or "pending_new";

    /// <summary>Resting in the market: open and not held back behind an unfilled parent.</summary>
    public bool IsActive => IsOpen && Status != "held";

    public double Remaining => Qty - FilledQty;
}

public sealed class StubPosition(Instrument instrument)
{
    public Instrument Instrument { get; } = instrument;
    public double Qty { get; set; }            // signed: negative is short
    public double AvgEntry { get; set; }
    public DateTime OpenedAt { get; set; }
}

/// <summary>An answer that is not 2xx: HTTP status plus Alpaca's error body.</summary>
public sealed record StubError(int Status, int Code, string Message);

public sealed class Broker
{
    private readonly Lock _gate = new();
    private readonly Market _market;
    private readonly Action<string> _log;
    private readonly List<StubOrder> _orders = [];
    private readonly Dictionary<string, StubOrder> _byId = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, StubPosition> _positions = new(StringComparer.OrdinalIgnoreCase);
    private readonly SortedDictionary<DateOnly, double> _dailyEquity = [];
    private readonly List<Action<string>> _listeners = [];
    private readonly double _startCash;
    private double _cash;
    private int _accountSeq;

    public Broker(Market market, double cash, double multiplier, bool shorting, Action<string> log)
    {
        _market = market;
        _startCash = _cash = cash;
        Multiplier = multiplier;
        Shorting = shorting;
        _log = log;
        OpenedAt = DateTime.UtcNow;
        AccountId = Guid.NewGuid().ToString("D");
        _dailyEquity[DateOnly.FromDateTime(OpenedAt)] = cash;
    }

    public string AccountId { get; }
    public string AccountNumber => "PA" + AccountId.Replace("-", "", StringComparison.Ordinal)[..10].ToUpperInvariant();
    public double Multiplier { get; }
    public bool Shorting { get; }
    public DateTime OpenedAt { get; }

    // ------------------------------------------------------------------ trade_updates listeners

    /// <summary>Adds a listener for trade_updates frames (the JSON text of each); returns the remover.</summary>
    public Action Listen(Action<string> send)
    {
        lock (_gate) _listeners.Add(send);
        return () => { lock (_gate) _listeners.Remove(send); };
    }

    private void Tell(string ev, StubOrder order, DateTime at, double price = double.NaN, double qty = double.NaN)
    {
        var data = new Dictionary<string, object?>
        {
            ["event"] = ev,
            ["execution_id"] = Guid.NewGuid().ToString("D"),
            ["order"] = OrderJson(order, nested: true),
            ["timestamp"] = at,
        };
        if (!double.IsNaN(price))
        {
            data["price"] = Num(price);
            data["qty"] = Num(qty);
            data["position_qty"] = Num(_positions.TryGetValue(order.Instrument.PositionSymbol, out var p) ? p.Qty : 0);
        }
        var text = JsonSerializer.Serialize(new { stream = "trade_updates", data });
        foreach (var send in _listeners.ToArray())
            send(text);
    }

    // ------------------------------------------------------------------ account

    public object Account()
    {
        lock (_gate)
        {
            var (equity, longMv, shortMv) = Valuation();
            var today = DateOnly.FromDateTime(DateTime.UtcNow);
            _dailyEquity[today] = equity;
            var last = _dailyEquity.Where(d => d.Key < today).Select(d => d.Value).DefaultIfEmpty(_startCash).Last();
            var buyingPower = BuyingPower(equity, longMv, shortMv);
            // daytrade_count is fixed at 0, pattern_day_trader at false and all the blocked flags
            // at false here, whatever orders have filled. Alpaca counts day trades and sets these
            // flags from the account's state.
            return new
            {
                id = AccountId,
                account_number = AccountNumber,
                status = "ACTIVE",
                crypto_status = "ACTIVE",
                currency = "USD",
                cash = Money(_cash),
                portfolio_value = Money(equity),
                equity = Money(equity),
                last_equity = Money(last),
                long_market_value = Money(longMv),
                short_market_value = Money(shortMv),
                buying_power = Money(buyingPower),
                regt_buying_power = Money(buyingPower),
                daytrading_buying_power = Money(buyingPower),
                non_marginable_buying_power = Money(Math.Max(0, _cash)),
                initial_margin = Money((longMv - shortMv) / Math.Max(1, Multiplier)),
                maintenance_margin = Money((longMv - shortMv) * 0.25),
                multiplier = Num(Multiplier),
                daytrade_count = 0,
                pattern_day_trader = false,
                trading_blocked = false,
                account_blocked = false,
                transfers_blocked = false,
                trade_suspended_by_user = false,
                shorting_enabled = Shorting,
                created_at = OpenedAt,
            };
        }
    }

    /// <summary>
    /// Daily equity since the account opened: the last equity seen each UTC day (today: now). P&amp;L is the change
    /// from the previous day (the first day: from the starting cash).
    /// </summary>
    public object PortfolioHistory(string timeframe)
    {
        lock (_gate)
        {
            var (equity, _, _) = Valuation();
            _dailyEquity[DateOnly.FromDateTime(DateTime.UtcNow)] = equity;
            var days = _dailyEquity.ToList();
            var previous = _startCash;
            var pl = new List<double>();
            foreach (var d in days)
            {
                pl.Add(Math.Round(d.Value - previous, 2));
                previous = d.Value;
            }
            // Points are always one per UTC day, whatever timeframe is asked for. The timeframe
            // argument is only echoed back, with "1D" when it is empty. Alpaca returns points at
            // the requested timeframe, such as 1Min, 5Min, 15Min or 1H.
            return new
            {
                timestamp = days.Select(d => new DateTimeOffset(d.Key.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero).ToUnixTimeSeconds()),
                equity = days.Select(d => Math.Round(d.Value, 2)),
                profit_loss = pl,
                profit_loss_pct = pl.Select((p, k) => Math.Round(p / (k == 0 ? _startCash : days[k - 1].Value), 6)),
                base_value = _startCash,
                timeframe = string.IsNullOrEmpty(timeframe) ? "1D" : timeframe,
            };
        }
    }

    public List<object> Positions()
    {
        lock (_gate)
            return _positions.Values.OrderBy(p => p.Instrument.PositionSymbol).Select(PositionJson).ToList();
    }

    // ------------------------------------------------------------------ orders

    public List<object> Orders(string status, int limit, bool nested, string? symbols, bool ascending)
    {
        lock (_gate)
        {
            var wanted = (symbols ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                        .Select(s => s.ToUpperInvariant()).ToHashSet();
            bool Matches(StubOrder o) => status switch
            {
                "open" => o.IsOpen,
                "closed" => !o.IsOpen,
                _ => true,
            };
            // Nested: legs ride inside their parent, which is listed when it or any of its legs matches the status.
            var list = _orders.Where(o => nested ? o.Parent is null && (Matches(o) || o.Legs.Any(Matches)) : Matches(o))
                              .Where(o => wanted.Count == 0 || wanted.Contains(o.Instrument.Symbol) || wanted.Contains(o.Instrument.PositionSymbol));
            list = ascending ? list.OrderBy(o => o.Created) : list.OrderByDescending(o => o.Created);
            return list.Take(Math.Clamp(limit, 1, 500)).Select(o => OrderJson(o, nested)).ToList();
        }
    }

    public (object? Order, StubError? Error) Order(string id)
    {
        lock (_gate)
            return _byId.TryGetValue(id, out var o) ? (OrderJson(o, nested: true), null) : (null, NotFound("order not found"));
    }

    /// <summary>POST /v2/orders. The reply is the order as accepted; a marketable order fills right after.</summary>
    public (object? Order, StubError? Error) Submit(JsonElement body)
    {
        lock (_gate)
        {
            var (order, error) = Build(body);
            if (error is not null) return (null, error);
            Accept(order!);
            var reply = OrderJson(order!, nested: true);
            Match();
            return (reply, null);
        }
    }

    /// <summary>DELETE /v2/orders/{id}: an open order (or leg) is canceled, with its legs and, for a leg, its sibling.</summary>
    public StubError? Cancel(string id)
    {
        lock (_gate)
        {
            if (!_byId.TryGetValue(id, out var o)) return NotFound("order not found");
            if (!o.IsOpen) return new StubError(422, 42210000, $"order is already in \"{o.Status}\" state");
            CancelTree(o.Parent is { } parent && parent.Status == "filled" ? parent : o, DateTime.UtcNow);
            return null;
        }
    }

    /// <summary>DELETE /v2/orders: every open order; one multi-status entry each.</summary>
    public List<object> CancelAll()
    {
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            var result = new List<object>();
            foreach (var o in _orders.Where(o => o.Parent is null && (o.IsOpen || o.Legs.Any(l => l.IsOpen))).ToList())
            {
                CancelTree(o, now);
                result.Add(new { id = o.Id, status = 200, body = OrderJson(o, nested: true) });
            }
            return result;
        }
    }

    /// <summary>
    /// DELETE /v2/positions/{symbol}: a market order for the whole position (or <paramref name="qty"/>, or
    /// <paramref name="percentage"/> of it). Refused while open orders hold the shares.
    /// </summary>
    public (object? Order, StubError? Error) ClosePosition(string symbol, double? qty, double? percentage)
    {
        lock (_gate)
        {
            var key = symbol.Trim().Replace("/", "", StringComparison.Ordinal);
            if (!_positions.TryGetValue(key, out var p)) return (null, NotFound("position does not exist"));
            var size = Math.Abs(p.Qty);
            var amount = qty is > 0 ? Math.Min(qty.Value, size) : percentage is > 0 ? size * Math.Min(100, percentage.Value) / 100 : size;
            amount = Math.Round(amount, 9);
            var order = new StubOrder
            {
                Id = Guid.NewGuid().ToString("D"),
                ClientOrderId = Guid.NewGuid().ToString("D"),
                Instrument = p.Instrument,
                Buy = p.Qty < 0,
                Type = "market",
                TimeInForce = p.Instrument.IsCrypto ? "gtc" : "day",
                OrderClass = "simple",
                Qty = amount,
                Created = DateTime.UtcNow,
                Updated = DateTime.UtcNow,
            };
            if (HeldCheck(order) is { } held) return (null, held);
            Accept(order);
            var reply = OrderJson(order, nested: true);
            Match();
            return (reply, null);
        }
    }

    /// <summary>DELETE /v2/positions: every position, after canceling the open orders when asked.</summary>
    public List<object> CloseAll(bool cancelOrders)
    {
        lock (_gate)
        {
            if (cancelOrders) CancelAll();
            var result = new List<object>();
            foreach (var p in _positions.Values.ToList())
            {
                var (order, error) = ClosePosition(p.Instrument.PositionSymbol, null, null);
                result.Add(error is null
                    ? new { symbol = p.Instrument.PositionSymbol, status = 200, body = order }
                    : new { symbol = p.Instrument.PositionSymbol, status = error.Status, body = (object)new { code = error.Code, message = error.Message } });
            }
            return result;
        }
    }

    /// <summary>Fills what the current quotes reach; called by every request and on a timer.</summary>
    public void Match()
    {
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            var sim = _market.Clock.Now;
            // A fill can activate legs or cancel siblings, so run until nothing more fills.
            for (var pass = 0; pass < 10; pass++)
            {
                var filled = false;
                foreach (var o in _orders.Where(o => o.IsActive).ToList())
                {
                    if (!o.IsActive) continue;   // canceled by a sibling's fill in this pass
                    var (bid, ask) = _market.Quote(o.Instrument, sim);
                    if (Execution(o, bid, ask) is { } price)
                    {
                        Fill(o, price, now);
                        filled = true;
                    }
                }
                if (!filled) break;
            }
            var (equity, _, _) = Valuation();
            _dailyEquity[DateOnly.FromDateTime(now)] = equity;
        }
    }

    // ------------------------------------------------------------------ internals

    private (StubOrder? Order, StubError? Error) Build(JsonElement b)
    {
        if (b.ValueKind != JsonValueKind.Object) return (null, Invalid("request body must be a JSON object"));
        var symbol = Str(b, "symbol")?.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(symbol)) return (null, Invalid("symbol is required"));
        var instrument = _market.Get(symbol);
        // Notional (dollar-amount) orders get a 422 here. Alpaca accepts notional orders for
        // fractionable assets and works out the quantity itself.
        if (Num(b, "notional") is not null) return (null, Invalid("notional orders are not supported by the stand-in; send qty"));
        if (Num(b, "qty") is not { } qty || !(qty > 0)) return (null, Invalid("qty must be > 0"));
        var side = Str(b, "side")?.ToLowerInvariant();
        if (side is not ("buy" or "sell")) return (null, Invalid("side must be buy or sell"));
        var type = (Str(b, "type") ?? Str(b, "order_type"))?.ToLowerInvariant();
        // Only market, limit, stop and stop_limit are accepted here. Alpaca also takes
        // trailing_stop orders, which this code answers with a 422.
        if (type is not ("market" or "limit" or "stop" or "stop_limit"))
            return (null, Invalid($"order type '{type}' is not supported (market, limit, stop, stop_limit)"));
        var tif = Str(b, "time_in_force")?.ToLowerInvariant();
        // Here ioc, fok, opg and cls orders are only validated. After that they rest and fill like
        // day or gtc orders. Alpaca cancels the unfilled part of an ioc order at once, cancels a
        // fok order that cannot fill in full, and fills opg and cls orders in the opening and
        // closing auctions.
        if (tif is not ("day" or "gtc" or "ioc" or "fok" or "opg" or "cls")) return (null, Invalid("invalid time_in_force"));
        if (instrument.IsCrypto && tif is not ("gtc" or "ioc")) return (null, Invalid("invalid crypto time_in_force"));
        var limit = Num(b, "limit_price") ?? double.NaN;
        var stop = Num(b, "stop_price") ?? double.NaN;
        if (type is "limit" or "stop_limit" && !(limit > 0)) return (null, Invalid("limit_price is required for a limit order"));
        if (type is "stop" or "stop_limit" && !(stop > 0)) return (null, Invalid("stop_price is required for a stop order"));
        if (!instrument.IsCrypto && (SubPenny(limit) || SubPenny(stop)))
            return (null, Invalid("sub-penny increment does not fulfill minimum pricing criteria"));
        var clientId = Str(b, "client_order_id");
        if (clientId is { Length: > 128 }) return (null, Invalid("client_order_id must be no more than 128 characters"));
        if (!string.IsNullOrEmpty(clientId) && _orders.Any(o => o.ClientOrderId == clientId))
            return (null, Invalid("client_order_id must be unique"));
        var orderClass = (Str(b, "order_class") ?? "simple").ToLowerInvariant();
        if (orderClass == "") orderClass = "simple";
        if (orderClass is not ("simple" or "bracket" or "oto" or "oco")) return (null, Invalid($"invalid order_class '{orderClass}'"));

        var buy = side == "buy";
        var now = DateTime.UtcNow;
        var order = new StubOrder
        {
            Id = Guid.NewGuid().ToString("D"),
            ClientOrderId = string.IsNullOrEmpty(clientId) ? Guid.NewGuid().ToString("D") : clientId,
            Instrument = instrument,
            Buy = buy,
            Type = type,
            TimeInForce = tif,
            OrderClass = orderClass,
            Qty = qty,
            Limit = limit,
            Stop = stop,
            ExtendedHours = Bool(b, "extended_hours") == true,
            Created = now,
            Updated = now,
        };

        if (orderClass != "simple")
        {
            if (instrument.IsCrypto) return (null, Invalid("crypto orders must be simple"));
            var tp = b.TryGetProperty("take_profit", out var t) ? Num(t, "limit_price") : null;
            var sl = b.TryGetProperty("stop_loss", out var s) ? Num(s, "stop_price") : null;
            var slLimit = b.TryGetProperty("stop_loss", out var s2) ? Num(s2, "limit_price") : null;
            if (orderClass is "bracket" or "oco" && (tp is null || sl is null))
                return (null, Invalid($"{orderClass} orders require take_profit and stop_loss"));
            if (orderClass == "oto" && tp is null == sl is null)
                return (null, Invalid("oto orders require exactly one of take_profit and stop_loss"));
            if (tif is not ("day" or "gtc")) return (null, Invalid("bracket orders must be day or gtc"));
            if (SubPenny(tp ?? double.NaN) || SubPenny(sl ?? double.NaN) || SubPenny(slLimit ?? double.NaN))
                return (null, Invalid("sub-penny increment does not fulfill minimum pricing criteria"));
            // The legs must sit at least a cent away from the base price, on their own side of it.
            var (bid, ask) = _market.Quote(instrument, _market.Clock.Now);
            var basePrice = limit > 0 ? limit : buy ? ask : bid;
            if (tp is { } tpv && (buy ? tpv < basePrice + 0.01 - 1e-9 : tpv > basePrice - 0.01 + 1e-9))
                return (null, Invalid(string.Create(CultureInfo.InvariantCulture,
                    $"take_profit.limit_price must be {(buy ? ">=" : "<=")} base_price {(buy ? "+" : "-")} 0.01 (base_price: {basePrice:0.00##})")));
            if (sl is { } slv && (buy ? slv > basePrice - 0.01 + 1e-9 : slv < basePrice + 0.01 - 1e-9))
                return (null, Invalid(string.Create(CultureInfo.InvariantCulture,
                    $"stop_loss.stop_price must be {(buy ? "<=" : ">=")} base_price {(buy ? "-" : "+")} 0.01 (base_price: {basePrice:0.00##})")));

            // oco: the order itself is the take-profit limit and its one leg the stop; otherwise legs close the entry.
            var legSide = orderClass == "oco" ? buy : !buy;
            if (orderClass == "oco")
            {
                order.Type = "limit";
                order.Limit = tp!.Value;
            }
            else if (tp is { } takeProfit)
                order.Legs.Add(Leg(order, legSide, "limit", takeProfit, double.NaN, now));
            if (sl is { } stopLoss)
                order.Legs.Add(Leg(order, legSide, slLimit is { } l ? "stop_limit" : "stop", slLimit ?? double.NaN, stopLoss, now));
        }

        return HeldCheck(order) is { } error ? (null, error) : (order, null);
    }

    private static StubOrder Leg(StubOrder parent, bool buy, string type, double limit, double stop, DateTime now) => new()
    {
        Id = Guid.NewGuid().ToString("D"),
        ClientOrderId = Guid.NewGuid().ToString("D"),
        Instrument = parent.Instrument,
        Buy = buy,
        Type = type,
        TimeInForce = parent.TimeInForce,
        OrderClass = parent.OrderClass,
        Qty = parent.Qty,
        Limit = limit,
        Stop = stop,
        Parent = parent,
        Status = parent.OrderClass == "oco" ? "new" : "held",
        Created = now,
        Updated = now,
    };

    /// <summary>
    /// What an order may take from the position: a closing order cannot exceed what open orders leave free, an
    /// order may not go through zero, crypto cannot be shorted, and opening exposure needs buying power.
    /// </summary>
    private StubError? HeldCheck(StubOrder order)
    {
        var held = _positions.TryGetValue(order.Instrument.PositionSymbol, out var p) ? p.Qty : 0;
        var closing = held != 0 && (held > 0) != order.Buy;
        if (closing)
        {
            var reserved = _orders.Where(o => o.IsActive && o.Instrument == order.Instrument && o.Buy == order.Buy).Sum(o => o.Remaining);
            var available = Math.Max(0, Math.Abs(held) - reserved);
            if (order.Qty > available + 1e-9)
                return new StubError(403, 40310000, string.Create(CultureInfo.InvariantCulture,
                    $"insufficient qty available for order (requested: {order.Qty:0.#########}, available: {available:0.#########})"));
            return null;
        }

        if (!order.Buy && order.Instrument.IsCrypto)
            return new StubError(403, 40310000, string.Create(CultureInfo.InvariantCulture,
                $"insufficient balance for {order.Instrument.Symbol.Split('/')[0]} (requested: {order.Qty:0.#########}, available: 0)"));
        if (!order.Buy && !Shorting)
            return new StubError(403, 40310000, "account is not allowed to short");
        if (!order.Buy && order.Qty != Math.Floor(order.Qty))
            return new StubError(403, 40310000, "fractional orders cannot be sold short");

        var (bid, ask) = _market.Quote(order.Instrument, _market.Clock.Now);
        var price = order.Limit > 0 ? Math.Max(order.Limit, order.Buy ? ask : bid) : order.Buy ? ask : bid;
        var (equity, longMv, shortMv) = Valuation();
        var available2 = BuyingPower(equity, longMv, shortMv);
        var needed = order.Qty * price;
        if (needed > available2 + 1e-6)
            return new StubError(403, 40310000, string.Create(CultureInfo.InvariantCulture,
                $"insufficient buying power (required: {needed:0.00}, available: {available2:0.00})"));
        return null;
    }

    private void Accept(StubOrder order)
    {
        _orders.Add(order);
        _byId[order.Id] = order;
        foreach (var leg in order.Legs)
        {
            _orders.Add(leg);
            _byId[leg.Id] = leg;
        }
        _log($"order {order.Id} {(order.Buy ? "buy" : "sell")} {order.Qty} {order.Instrument.Symbol} {order.Type} {order.OrderClass}");
        Tell("new", order, order.Created);
    }

    /// <summary>The price an active order fills at against this quote, or null when it does not fill now.</summary>
    private static double? Execution(StubOrder o, double bid, double ask)
    {
        var market = o.Buy ? ask : bid;
        switch (o.Type)
        {
            case "market":
                return market;
            case "limit":
                return o.Buy ? (ask <= o.Limit ? ask : null) : (bid >= o.Limit ? bid : null);
            case "stop":
                return o.Buy ? (ask >= o.Stop ? ask : null) : (bid <= o.Stop ? bid : null);
            case "stop_limit":
                if (o.Buy ? ask >= o.Stop : bid <= o.Stop)
                    o.Type = "limit";   // triggered: rests as a limit from now on
                return o.Type == "limit" ? Execution(o, bid, ask) : null;
            default:
                return null;
        }
    }

    private void Fill(StubOrder o, double price, DateTime now)
    {
        // The whole remaining quantity fills in one step at one price, so no order here ever
        // reaches partially_filled. Alpaca can fill an order in several parts at different prices.
        var qty = o.Remaining;
        o.FilledAvg = price;
        o.FilledQty = o.Qty;
        o.Status = "filled";
        o.FilledAt = now;
        o.Updated = now;

        var key = o.Instrument.PositionSymbol;
        if (!_positions.TryGetValue(key, out var p))
            _positions[key] = p = new StubPosition(o.Instrument) { OpenedAt = now };
        var signed = o.Buy ? qty : -qty;
        var before = p.Qty;
        var after = before + signed;
        _cash -= signed * price;
        if (before == 0 || Math.Sign(before) == Math.Sign(signed))
            p.AvgEntry = (p.AvgEntry * Math.Abs(before) + price * qty) / (Math.Abs(before) + qty);
        else if (Math.Abs(after) > 1e-9 && Math.Sign(after) != Math.Sign(before))
        {
            p.AvgEntry = price;
            p.OpenedAt = now;
        }
        p.Qty = Math.Abs(after) < 1e-9 ? 0 : Math.Round(after, 9);
        if (p.Qty == 0) _positions.Remove(key);

        _log(string.Create(CultureInfo.InvariantCulture,
            $"fill {o.Id} {(o.Buy ? "buy" : "sell")} {qty} {o.Instrument.Symbol} @ {price} -> position {p.Qty}"));
        Tell("fill", o, now, price, qty);

        // An entry's legs start resting; a leg's fill cancels its siblings.
        foreach (var leg in o.Legs.Where(l => l.Status == "held"))
        {
            leg.Status = "new";
            leg.Updated = now;
        }
        if (o.Parent is { } parent)
            foreach (var sibling in (parent.OrderClass == "oco" ? parent.Legs.Prepend(parent) : parent.Legs).Where(l => l != o && l.IsOpen))
                CancelOne(sibling, now);
        else if (o.OrderClass == "oco")
            foreach (var leg in o.Legs.Where(l => l.IsOpen))
                CancelOne(leg, now);
    }

    private void CancelTree(StubOrder o, DateTime now)
    {
        if (o.IsOpen) CancelOne(o, now);
        foreach (var leg in o.Legs.Where(l => l.IsOpen))
            CancelOne(leg, now);
    }

    private void CancelOne(StubOrder o, DateTime now)
    {
        o.Status = "canceled";
        o.CanceledAt = now;
        o.Updated = now;
        Tell("canceled", o, now);
    }

    /// <summary>Equity, long market value and short market value (negative) at the mids of now.</summary>
    private (double Equity, double Long, double Short) Valuation()
    {
        var sim = _market.Clock.Now;
        double longMv = 0, shortMv = 0;
        foreach (var p in _positions.Values)
        {
            var mv = p.Qty * _market.Mid(p.Instrument, sim);
            if (mv >= 0) longMv += mv; else shortMv += mv;
        }
        return (_cash + longMv + shortMv, longMv, shortMv);
    }

    /// <summary>
    /// Multiplier × equity less the gross exposure held and the notional of the open orders that would open more.
    /// </summary>
    private double BuyingPower(double equity, double longMv, double shortMv)
    {
        var sim = _market.Clock.Now;
        var reserved = 0.0;
        foreach (var o in _orders.Where(o => o.IsActive))
        {
            var held = _positions.TryGetValue(o.Instrument.PositionSymbol, out var p) ? p.Qty : 0;
            if (held != 0 && (held > 0) != o.Buy) continue;   // closing orders reserve nothing
            var price = o.Limit > 0 ? o.Limit : _market.Mid(o.Instrument, sim);
            reserved += o.Remaining * price;
        }
        return Math.Max(0, Multiplier * equity - (longMv - shortMv) - reserved);
    }

    private object PositionJson(StubPosition p)
    {
        var sim = _market.Clock.Now;
        var current = p.Instrument.Round(_market.Mid(p.Instrument, sim));
        var lastDay = p.Instrument.Round(_market.Mid(p.Instrument, sim.AddDays(-1)));
        var cost = p.Qty * p.AvgEntry;
        var value = p.Qty * current;
        var pl = value - cost;
        // Three fields differ from Alpaca here. exchange is NASDAQ for every non-crypto position,
        // where Alpaca gives the asset's own listing exchange. lastday_price is the mid 24
        // simulated hours earlier, where Alpaca uses the previous close. unrealized_intraday_pl
        // repeats the total unrealized P&L, where Alpaca counts it from the previous close.
        return new
        {
            asset_id = AssetId(p.Instrument),
            symbol = p.Instrument.PositionSymbol,
            exchange = p.Instrument.IsCrypto ? "CRYPTO" : "NASDAQ",
            asset_class = p.Instrument.AssetClass,
            asset_marginable = !p.Instrument.IsCrypto,
            qty = Num(Math.Abs(p.Qty)),
            qty_available = Num(Math.Abs(p.Qty)),
            side = p.Qty < 0 ? "short" : "long",
            avg_entry_price = Num(p.AvgEntry),
            current_price = Num(current),
            lastday_price = Num(lastDay),
            change_today = Num(lastDay > 0 ? current / lastDay - 1 : 0),
            market_value = Money(value),
            cost_basis = Money(cost),
            unrealized_pl = Money(pl),
            unrealized_plpc = Num(cost != 0 ? pl / Math.Abs(cost) : 0),
            unrealized_intraday_pl = Money(pl),
            unrealized_intraday_plpc = Num(cost != 0 ? pl / Math.Abs(cost) : 0),
        };
    }

    /// <summary>
    /// expired_at, failed_at and replaced_at are always null here. Nothing in this class sets an
    /// order to expired, so day orders stay open past the close. Alpaca expires unfilled day orders
    /// at the end of the session and fills in expired_at.
    /// </summary>
    private object OrderJson(StubOrder o, bool nested) => new
    {
        id = o.Id,
        client_order_id = o.ClientOrderId,
        created_at = o.Created,
        updated_at = o.Updated,
        submitted_at = o.Created,
        filled_at = o.FilledAt,
        expired_at = (DateTime?)null,
        canceled_at = o.CanceledAt,
        failed_at = (DateTime?)null,
        replaced_at = (DateTime?)null,
        asset_id = AssetId(o.Instrument),
        symbol = o.Instrument.Symbol,
        asset_class = o.Instrument.AssetClass,
        notional = (string?)null,
        qty = Num(o.Qty),
        filled_qty = Num(o.FilledQty),
        filled_avg_price = o.FilledQty > 0 ? Num(o.FilledAvg) : null,
        order_class = o.OrderClass == "simple" ? "" : o.OrderClass,
        order_type = o.Type,
        type = o.Type,
        side = o.Buy ? "buy" : "sell",
        time_in_force = o.TimeInForce,
        limit_price = o.Limit > 0 ? Num(o.Limit) : null,
        stop_price = o.Stop > 0 ? Num(o.Stop) : null,
        status = o.Status,
        extended_hours = o.ExtendedHours,
        legs = nested && o.Legs.Count > 0 ? o.Legs.Select(l => OrderJson(l, nested: false)).ToList() : null,
    };

    private static string AssetId(Instrument i) =>
        new Guid(BitConverter.GetBytes(Market.Hash(i.Symbol)).Concat(BitConverter.GetBytes(Market.Hash(i.Symbol + "#"))).ToArray()).ToString("D");

    private static bool SubPenny(double price) =>
        price >= 1 && Math.Abs(price * 100 - Math.Round(price * 100)) > 1e-6;

    private static StubError Invalid(string message) => new(422, 40010001, message);

    private static StubError NotFound(string message) => new(404, 40410000, message);

    // Alpaca sends money and quantities as strings.
    internal static string Num(double value) => value.ToString("0.#########", CultureInfo.InvariantCulture);

    private static string Money(double value) => Math.Round(value, 2).ToString("0.##", CultureInfo.InvariantCulture);

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static double? Num(JsonElement e, string name) =>
        !e.TryGetProperty(name, out var v) ? null
        : v.ValueKind == JsonValueKind.Number ? v.GetDouble()
        : v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d
        : null;

    private static bool? Bool(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) ? v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.String && v.GetString() == "true" : null;
}
