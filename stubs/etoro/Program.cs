/*
 * Local stand-in for the eToro Public API, used for tests and local runs: the HTTPS host and the
 * routes. It answers the requests the Selvedex eToro client makes (demo and real variants) from the
 * Market price path and the Venue accounts, plus a few /stub/* hooks with which a test acts "from
 * outside" (a position opened or closed in the eToro app, the state, a price drift).
 *
 * Options (command line --name value, or environment ETORO_STUB_NAME):
 *   --urls https://127.0.0.1:5443   listening address (also ASPNETCORE_URLS)
 *   --balance 10000                 starting credit in USD of each account (demo and real)
 *   --seed 1                        seed of the price path
 *   --time-scale 1                  simulated seconds per real second (60: a 15-minute bar every 15 s)
 *   --cert stubs/certs/server.pfx   server certificate (PKCS#12) made by stubs/cert.sh; --cert-password
 *   --api-key, --user-key           if set, the keys every account request must carry (else any non-empty pair)
 *   --username stub-user            the name /api/v1/me returns
 */
using System.Globalization;
using System.Text.Json;
using Selvedex.Stubs;
using Selvedex.Stubs.Etoro;

var builder = WebApplication.CreateBuilder(args);
builder.Configuration.AddEnvironmentVariables("ETORO_STUB_");
string? Opt(string name) => builder.Configuration[name] ?? builder.Configuration[name.Replace("-", "_")];
double Num(string name, double fallback) =>
    double.TryParse(Opt(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

var balance = Num("balance", 10_000);
var seed = (ulong)Num("seed", 1);
var scale = Num("time-scale", 1);
if (!(scale > 0)) throw new ArgumentException("--time-scale must be positive");
var apiKey = Opt("api-key") ?? "";
var userKey = Opt("user-key") ?? "";
var username = Opt("username") ?? "stub-user";
var certPath = Certificates.Use(builder, Opt("cert"), Opt("cert-password"));

if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("https://127.0.0.1:5443");
builder.Logging.AddFilter("Microsoft", LogLevel.Warning);

var app = builder.Build();
var logger = app.Logger;
var clock = new SimClock(scale);
var market = new Market(seed, clock);
var venue = new Venue(market, balance, m => logger.LogInformation("{Message}", m));
var json = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
logger.LogInformation("eToro stand-in: balance {Balance} USD, seed {Seed}, time scale {Scale}, certificate {Cert}", balance, seed, scale, certPath);

// Stops are also checked every second, so a position can close with no request arriving.
_ = Task.Run(async () =>
{
    using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
    while (await timer.WaitForNextTickAsync(app.Lifetime.ApplicationStopping).ConfigureAwait(false))
        try { venue.CheckStops(); }
        catch (Exception ex) { logger.LogError(ex, "stop check failed"); }
});

// Account and trading calls need both keys; market data and the hooks do not.
app.Use(async (ctx, next) =>
{
    var path = ctx.Request.Path.Value ?? "";
    if (path.StartsWith("/api/", StringComparison.Ordinal) && !path.Contains("/market-data/", StringComparison.Ordinal))
    {
        var k = ctx.Request.Headers["x-api-key"].ToString();
        var u = ctx.Request.Headers["x-user-key"].ToString();
        // With no --api-key or --user-key set, any non-empty pair of headers passes here, unlike
        // eToro, which checks the keys against a real account.
        if (k.Length == 0 || u.Length == 0 || apiKey.Length > 0 && k != apiKey || userKey.Length > 0 && u != userKey)
        {
            await Fail(new Problem(401, "Unauthorized", 401, "missing or wrong x-api-key / x-user-key")).ExecuteAsync(ctx);
            return;
        }
    }
    venue.CheckStops();
    await next(ctx);
});

// ---------------------------------------------------------------- market data and identity

app.MapGet("/api/v1/me", () => Ok(new { username, realCid = 1, demoCid = 2 }));

app.MapGet("/api/v2/market-data/instruments", (string? symbols, int? pageSize, int? pageNumber) =>
{
    var wanted = (symbols ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    // The catalogue holds only the currency pairs of the Market table, far fewer instruments than
    // eToro lists.
    var found = wanted.Length == 0 ? market.Instruments
              : wanted.Select(s => market.BySymbol.GetValueOrDefault(s)).OfType<StubInstrument>().Distinct().ToList();
    int size = Math.Clamp(pageSize ?? 100, 1, 1000), page = Math.Max(1, pageNumber ?? 1);
    return Ok(new
    {
        results = found.Skip((page - 1) * size).Take(size)
                       .Select(i => new { instrumentId = i.Id, symbol = i.Symbol, displayName = i.DisplayName, type = "currency" }),
        totalCount = found.Count,
        pageNumber = page,
        pageSize = size,
    });
});

app.MapGet("/api/v2/market-data/rates", (string? instrumentIds) =>
{
    var now = clock.Now;
    var results = new List<object>();
    foreach (var s in (instrumentIds ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        if (long.TryParse(s, out var id) && market.ById.TryGetValue(id, out var i))
        {
            var (bid, ask) = market.Quote(i, now);
            results.Add(new { instrumentId = i.Id, date = now, bid, ask, quoteType = "realtime" });
        }
    return Ok(new { results });
});

app.MapGet("/api/v1/market-data/instruments/{id:long}/history/candles/{direction}/{interval}/{count:int}",
    (long id, string direction, string interval, int count) =>
{
    if (!market.ById.TryGetValue(id, out var i))
        return Fail(new Problem(404, "Instrument not found", 601, $"unknown instrument {id}"));
    int? minutes = interval.ToLowerInvariant() switch
    {
        "oneminute" => 1, "fiveminutes" => 5, "tenminutes" => 10, "fifteenminutes" => 15, "thirtyminutes" => 30,
        "onehour" => 60, "fourhours" => 240, "oneday" => 1440, "oneweek" => 10080, _ => null,
    };
    if (minutes is null || count is < 1 or > 1000)
        return Fail(new Problem(400, "Bad request", 400, $"unsupported interval '{interval}' or count {count} outside 1..1000"));
    var candles = market.Candles(i, minutes.Value, count, clock.Now)
                        .Select(c => new { instrumentID = id, fromDate = c.From, open = c.Open, high = c.High, low = c.Low, close = c.Close, volume = 0 });
    if (direction.Equals("desc", StringComparison.OrdinalIgnoreCase))
        candles = candles.Reverse();
    return Ok(new { interval, candles = new[] { new { instrumentId = id, rangeOpen = 0, candles } } });
});

// ---------------------------------------------------------------- account and trading, demo and real

foreach (var (env, d) in new[] { ("demo", "demo/"), ("real", "") })
{
    app.MapPost($"/api/v2/trading/info/{d}eligibility", async (HttpRequest req) =>
    {
        var body = await ReadBody(req);
        var symbols = body is { } b && Req.Get(b, "symbols") is { ValueKind: JsonValueKind.Array } a
            ? a.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : market.Instruments.Select(i => i.Symbol).ToList();
        return Ok(new
        {
            eligibilities = symbols.Select(s => market.BySymbol.GetValueOrDefault(s)).OfType<StubInstrument>().Select(i => new
            {
                instrumentId = i.Id,
                symbol = i.Symbol,
                minPositionExposure = Venue.MinExposureUsd,
                maxUnitsPerOrder = Venue.MaxUnitsPerOrder,
                allowOpenPosition = true,
                leverageConfigs = new[] { "LONG", "SHORT" }.Select(dir => new
                {
                    direction = dir, leverageValues = Venue.Leverages, minStopLossPercentage = 0.0, maxStopLossPercentage = Venue.MaxStopLossPct,
                }),
            }),
        });
    });

    app.MapPost($"/api/v2/trading/info/{d}costs", async (HttpRequest req) =>
    {
        if (await ReadOrder(req) is not { } o)
            return Fail(new Problem(400, "Bad request", 400, "body must be an open order"));
        if (!market.ById.TryGetValue(o.InstrumentId, out var i))
            return Fail(new Problem(404, "Instrument not found", 601, $"unknown instrument {o.InstrumentId}"));
        var now = clock.Now;
        var conv = market.ToUsd(i.Quote, now);
        var notional = o.Units * market.Mid(i, now) * conv;
        var overnight = Math.Round(notional * Venue.OvernightRate, 4);
        return Ok(new
        {
            costs = new object[]
            {
                new { costType = "markup", value = 0.0 },
                new { costType = "marketSpread", value = Math.Round(o.Units * i.Spread * conv, 4) },
                new { costType = "transactionFee", value = 0.0 },
                new { costType = "overnightFee", value = overnight },
                new { costType = "overWeekendFee", value = 3 * overnight },
            },
            currency = "USD",
            lastUpdated = DateTime.UtcNow,
        });
    });

    app.MapGet($"/api/v1/trading/info/{env}/pnl", () => venue.With(env, acc =>
    {
        var now = clock.Now;
        var positions = acc.Positions.Values.OrderBy(p => p.Id).Select(p => PositionJson(p, now)).ToList();
        return Ok(new
        {
            clientPortfolio = new
            {
                credit = acc.Credit,
                bonusCredit = acc.Bonus,
                unrealizedPnL = Math.Round(positions.Sum(p => p.unrealizedPnL.pnL), 2),
                positions,
                orders = Array.Empty<object>(),
            },
        });
    }));

    app.MapPost($"/api/v2/trading/execution/{d}orders", async (HttpRequest req) =>
    {
        if (await ReadOrder(req) is not { } o)
            return Fail(new Problem(400, "Bad request", 400, "body must be {action:'open', transaction:'buy'|'sellShort', instrumentId, orderType:'mkt', leverage, units}"));
        var reference = req.Headers["x-request-id"].ToString();
        var (order, problem) = venue.Open(env, o, reference.Length > 0 ? reference : null);
        return problem is not null ? Fail(problem, order.Id) : Ok(new { orderId = order.Id, token = reference });
    });

    app.MapGet($"/api/v2/trading/info/{d}orders:lookup", (long? orderId, string? referenceId) => venue.With(env, acc =>
    {
        var id = orderId ?? (referenceId is not null && acc.OrdersByRef.TryGetValue(referenceId, out var r) ? r : 0);
        if (!acc.Orders.TryGetValue(id, out var o))
            return Fail(new Problem(404, "Order not found", 404, "no order with that id or reference"));
        var p = acc.Positions.GetValueOrDefault(o.PositionId);
        return Ok(new
        {
            orderId = o.Id,
            referenceId = o.Reference,
            instrumentId = o.InstrumentId,
            status = new { id = o.StatusId, name = o.StatusId == 3 ? "Filled" : "Rejected", errorCode = o.ErrorCode, errorMessage = o.ErrorMessage },
            requestedUnits = o.Units,
            lastUpdate = o.ExecutedUtc,
            positionExecutions = o.StatusId != 3 ? [] : new[]
            {
                new
                {
                    positionId = o.PositionId,
                    remainingUnits = p?.Units ?? 0,
                    openingData = new { avgPrice = o.Rate, fees = 0.0, executionTime = o.ExecutedUtc, units = o.Units },
                },
            },
        });
    }));

    app.MapGet($"/api/v1/trading/info/{env}/orders/{{orderId:long}}", (long orderId) => venue.With(env, acc =>
        !acc.Orders.TryGetValue(orderId, out var o)
            ? Fail(new Problem(404, "Order not found", 404, $"order {orderId} not found"))
            : Ok(new
            {
                orderID = o.Id,
                instrumentID = o.InstrumentId,
                isBuy = o.IsBuy,
                statusID = o.StatusId,
                errorCode = o.ErrorCode,
                errorMessage = o.ErrorMessage,
                units = o.Units,
                requestOccurred = o.RequestedUtc,
                positions = o.StatusId != 3 ? [] : new[] { new { positionID = o.PositionId, rate = o.Rate, units = o.Units, occurred = o.ExecutedUtc } },
            })));

    // Market orders never rest, so there is nothing to cancel.
    app.MapDelete($"/api/v2/trading/execution/{d}orders/{{orderId:long}}", (long orderId) =>
        Fail(new Problem(404, "Order not found", 404, $"no pending order {orderId}: market orders fill at once")));

    app.MapPost($"/api/v1/trading/execution/{d}market-close-orders/positions/{{positionId:long}}", (long positionId) =>
    {
        var (close, problem) = venue.Close(env, positionId, "api");
        return problem is not null ? Fail(problem) : Ok(new { token = Guid.NewGuid().ToString("D"), orderForClose = new { orderID = close!.Id, positionID = positionId } });
    });

    app.MapGet($"/api/v1/trading/info/{env}/close-orders/{{orderId:long}}", (long orderId) => venue.With(env, acc =>
        !acc.CloseOrders.TryGetValue(orderId, out var c)
            ? Fail(new Problem(404, "Order not found", 404, $"close order {orderId} not found"))
            : Ok(new
            {
                orderID = c.Id,
                statusID = 3,
                errorCode = 0,
                errorMessage = "",
                proceeds = c.Proceeds,
                positions = new[] { new { positionID = c.PositionId, rate = c.Rate, units = c.Units, occurred = c.OccurredUtc, conversionRate = c.ConversionRate } },
            })));

    app.MapMethods($"/api/v2/trading/{d}positions/{{positionId:long}}", ["PATCH"], async (long positionId, HttpRequest req) =>
    {
        if (await ReadBody(req) is not { } b)
            return Fail(new Problem(400, "Bad request", 400, "body must be JSON"));
        var sl = Req.Num(b, "stopLossRate");
        var tp = Req.Num(b, "takeProfitRate");
        var problem = venue.UpdateStops(env, positionId, sl > 0 ? sl : null, tp > 0 ? tp : null, sl == 0, tp == 0);
        return problem is not null ? Fail(problem) : Ok(new { positionId });
    });

    app.MapGet(env == "demo" ? "/api/v1/trading/info/trade/demo/history" : "/api/v1/trading/info/trade/history",
        (string? minDate, int? page, int? pageSize) => venue.With(env, acc =>
    {
        var from = DateTime.TryParse(minDate, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var m)
            ? m : DateTime.MinValue;
        int size = Math.Clamp(pageSize ?? 100, 1, 1000), pg = Math.Max(1, page ?? 1);
        return Ok(acc.Trades.Where(t => t.CloseTimestamp >= from).OrderBy(t => t.CloseTimestamp).Skip((pg - 1) * size).Take(size).Select(t => new
        {
            positionId = t.PositionId,
            instrumentId = t.InstrumentId,
            isBuy = t.IsBuy,
            units = t.Units,
            openRate = t.OpenRate,
            closeRate = t.CloseRate,
            openTimestamp = t.OpenTimestamp,
            closeTimestamp = t.CloseTimestamp,
            netProfit = t.NetProfit,
            fees = t.Fees,
        }).ToList());
    }));
}

// ---------------------------------------------------------------- test hooks (not part of the eToro API)

app.MapGet("/stub/state", (string? env) => venue.With(Env(env), acc =>
{
    var now = clock.Now;
    var positions = acc.Positions.Values.OrderBy(p => p.Id).Select(p => PositionJson(p, now)).ToList();
    var margin = positions.Sum(p => p.amount);
    var pnl = positions.Sum(p => p.unrealizedPnL.pnL);
    return Ok(new
    {
        env = acc.Env,
        realTime = DateTime.UtcNow,
        simTime = now,
        timeScale = clock.Scale,
        seed,
        credit = acc.Credit,
        bonusCredit = acc.Bonus,
        usedMargin = Math.Round(margin, 2),
        unrealizedPnL = Math.Round(pnl, 2),
        equity = Math.Round(acc.Credit + acc.Bonus + margin + pnl, 2),
        positions,
        trades = acc.Trades,
        orders = acc.Orders.Values.OrderBy(o => o.Id).Select(o => new
        {
            orderId = o.Id, referenceId = o.Reference, instrumentId = o.InstrumentId, isBuy = o.IsBuy, units = o.Units,
            statusId = o.StatusId, errorMessage = o.ErrorMessage, positionId = o.PositionId, rate = o.Rate, executed = o.ExecutedUtc,
        }),
        drifts = market.Drifts(),
    });
}));

app.MapPost("/stub/positions", async (HttpRequest req, string? env) =>
{
    if (await ReadBody(req) is not { } b)
        return Fail(new Problem(400, "Bad request", 400, "body must be JSON"));
    var id = Req.Num(b, "instrumentId") is { } n ? (long)n
           : market.BySymbol.TryGetValue(Req.Str(b, "symbol") ?? "", out var i) ? i.Id : 0;
    var open = new OpenRequest(id, Req.Bool(b, "isBuy") ?? true, Req.Num(b, "units") ?? 0, (int)(Req.Num(b, "leverage") ?? 1),
                               Req.Num(b, "stopLossRate"), Req.Num(b, "takeProfitRate"));
    var (order, problem) = venue.Open(Env(env), open, null);
    return problem is not null ? Fail(problem, order.Id) : Ok(new { orderId = order.Id, positionId = order.PositionId, openRate = order.Rate });
});

app.MapPost("/stub/positions/{positionId:long}/close", (long positionId, string? env) =>
{
    var (close, problem) = venue.Close(Env(env), positionId, "app");
    return problem is not null ? Fail(problem) : Ok(close!);
});

app.MapPost("/stub/drift", async (HttpRequest req) =>
{
    if (await ReadBody(req) is not { } b || !market.BySymbol.TryGetValue(Req.Str(b, "symbol") ?? "", out var i) || Req.Num(b, "pipsPerMinute") is not { } ppm)
        return Fail(new Problem(400, "Bad request", 400, "body must be {symbol, pipsPerMinute}"));
    market.SetDrift(i, ppm);
    logger.LogInformation("drift {Symbol}: {Pips} pips per simulated minute", i.Symbol, ppm);
    return Ok(new { drifts = market.Drifts() });
});

app.Run();

// ---------------------------------------------------------------- helpers

IResult Ok(object value) => Results.Json(value, json);

IResult Fail(Problem p, long? orderId = null) => Results.Json(
    new { type = "about:blank", title = p.Title, status = p.Status, detail = (string?)null, errorCode = p.ErrorCode, errorMessage = p.Message, orderId },
    json, "application/problem+json", p.Status);

string Env(string? env) => string.Equals(env, "real", StringComparison.OrdinalIgnoreCase) ? "real" : "demo";

PositionDto PositionJson(Position p, DateTime now)
{
    var pnl = venue.UnrealizedPnl(p, now, out var closeRate);
    return new PositionDto(p.Id, p.InstrumentId, p.Instrument.Symbol, p.OrderId, p.IsBuy, p.Units, p.OpenRate, p.OpenedUtc,
                           p.StopLoss is null, p.StopLoss ?? 0, p.TakeProfit is null, p.TakeProfit ?? 0, p.Leverage, p.Amount,
                           Venue.Fees(p, now), 0, new PnlDto(pnl, closeRate));
}

static async Task<JsonElement?> ReadBody(HttpRequest req)
{
    try
    {
        using var doc = await JsonDocument.ParseAsync(req.Body);
        return doc.RootElement.Clone();
    }
    catch (JsonException) { return null; }
}

static async Task<OpenRequest?> ReadOrder(HttpRequest req)
{
    if (await ReadBody(req) is not { } b) return null;
    var tx = (Req.Str(b, "transaction") ?? "").ToLowerInvariant();
    if ((Req.Str(b, "action") ?? "open") != "open" || tx is not ("buy" or "sellshort") || (Req.Str(b, "orderType") ?? "mkt") != "mkt")
        return null;
    if (Req.Num(b, "instrumentId") is not { } id || Req.Num(b, "units") is not { } units)
        return null;
    return new OpenRequest((long)id, tx == "buy", units, (int)(Req.Num(b, "leverage") ?? 1), Req.Num(b, "stopLossRate"), Req.Num(b, "takeProfitRate"));
}

/// <summary>A position as the portfolio reply spells it.</summary>
sealed record PositionDto(long positionID, long instrumentID, string symbol, long orderID, bool isBuy, double units, double openRate,
                          DateTime openDateTime, bool isNoStopLoss, double stopLossRate, bool isNoTakeProfit, double takeProfitRate,
                          int leverage, double amount, double totalFees, double totalExternalFees, PnlDto unrealizedPnL);

sealed record PnlDto(double pnL, double closeRate);

/// <summary>Lenient reading of request bodies: names ignore case, numbers may come as strings.</summary>
static class Req
{
    public static JsonElement? Get(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        foreach (var p in e.EnumerateObject())
            if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                return p.Value;
        return null;
    }

    public static double? Num(JsonElement e, string name) => Get(e, name) switch
    {
        { ValueKind: JsonValueKind.Number } v => v.GetDouble(),
        { ValueKind: JsonValueKind.String } v when double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => d,
        _ => null,
    };

    public static string? Str(JsonElement e, string name) => Get(e, name) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;

    public static bool? Bool(JsonElement e, string name) => Get(e, name) switch
    {
        { ValueKind: JsonValueKind.True } => true,
        { ValueKind: JsonValueKind.False } => false,
        _ => null,
    };
}
