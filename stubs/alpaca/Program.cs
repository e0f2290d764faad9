/*
 * Local stand-in for the Alpaca Trading and Market Data APIs, used for tests and local runs: one host serves
 * both. It answers the REST calls the Selvedex Alpaca client makes (account, clock, orders, positions, portfolio
 * history, bars) and the two WebSocket streams (trade_updates on /stream, market data on /v2/{feed} and
 * /v1beta3/crypto/us) from the Market price path and the Broker account, plus a few /stub/* hooks with which a
 * test acts "from outside" (the state, a price drift). Point the bot at it with alpaca.tradingBaseUrl and
 * alpaca.dataBaseUrl set to the same address: the streams follow the REST hosts.
 *
 * Options (command line --name value, or environment ALPACA_STUB_NAME):
 *   --urls http://127.0.0.1:5490    listening address (http is fine on loopback; https needs --cert)
 *   --cash 100000                   starting cash in USD
 *   --multiplier 2                  buying power multiple of equity (1 = cash account)
 *   --shorting true                 whether equities may be sold short
 *   --seed 1                        seed of the price path
 *   --time-scale 1                  simulated seconds per real second (60: a one-minute bar every second);
 *                                   prices, quotes and bars carry simulated time, orders and positions real time
 *   --key-id, --secret-key          if set, the keys every request and stream must carry (else any non-empty pair)
 *   --cert stubs/certs/server.pfx   server certificate (PKCS#12) for https, made by stubs/cert.sh; --cert-password
 */
using System.Globalization;
using System.Text.Json;
using Selvedex.Stubs;
using Selvedex.Stubs.Alpaca;

var builder = WebApplication.CreateBuilder(args);
builder.Configuration.AddEnvironmentVariables("ALPACA_STUB_");
string? Opt(string name) => builder.Configuration[name] ?? builder.Configuration[name.Replace("-", "_")];
double Num(string name, double fallback) =>
    double.TryParse(Opt(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

var cash = Num("cash", 100_000);
var multiplier = Num("multiplier", 2);
var shorting = !string.Equals(Opt("shorting"), "false", StringComparison.OrdinalIgnoreCase);
var seed = (ulong)Num("seed", 1);
var scale = Num("time-scale", 1);
if (!(scale > 0)) throw new ArgumentException("--time-scale must be positive");
if (!(cash > 0) || !(multiplier >= 1)) throw new ArgumentException("--cash must be positive and --multiplier at least 1");
var keyId = Opt("key-id") ?? "";
var secretKey = Opt("secret-key") ?? "";

if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5490");
var urls = builder.Configuration["urls"] ?? "http://127.0.0.1:5490";
string? certPath = null;
if (urls.Contains("https://", StringComparison.OrdinalIgnoreCase))
{
    certPath = Certificates.Use(builder, Opt("cert"), Opt("cert-password"));
}
builder.Logging.AddFilter("Microsoft", LogLevel.Warning);

var app = builder.Build();
var logger = app.Logger;
var clock = new SimClock(scale);
var market = new Market(seed, clock);
var broker = new Broker(market, cash, multiplier, shorting, m => logger.LogInformation("{Message}", m));
bool KeysOk(string? key, string? secret) =>
    !string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(secret)
    && (keyId.Length == 0 || key == keyId) && (secretKey.Length == 0 || secret == secretKey);
var streams = new Streams(market, broker, KeysOk, logger);
logger.LogInformation("Alpaca stand-in: cash {Cash} USD, multiplier {Multiplier}, seed {Seed}, time scale {Scale}, {Tls}",
                      cash, multiplier, seed, scale, certPath is null ? "plain http/ws" : "certificate " + certPath);

// Resting orders and bracket legs are also matched every 200 ms, so they fill with no request arriving.
_ = Task.Run(async () =>
{
    using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(200));
    while (await timer.WaitForNextTickAsync(app.Lifetime.ApplicationStopping).ConfigureAwait(false))
        try { broker.Match(); }
        catch (Exception ex) { logger.LogError(ex, "order matching failed"); }
});

app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(20) });

// REST calls need both key headers; the streams authenticate inside, the hooks and the root need nothing.
app.Use(async (ctx, next) =>
{
    var path = ctx.Request.Path.Value ?? "";
    if (!ctx.WebSockets.IsWebSocketRequest && (path.StartsWith("/v2/", StringComparison.Ordinal) || path.StartsWith("/v1beta3/", StringComparison.Ordinal)))
    {
        if (!KeysOk(ctx.Request.Headers["APCA-API-KEY-ID"].ToString(), ctx.Request.Headers["APCA-API-SECRET-KEY"].ToString()))
        {
            await Results.Json(new { code = 40110000, message = "request is not authorized" }, statusCode: 401).ExecuteAsync(ctx);
            return;
        }
        broker.Match();
    }
    await next(ctx);
});

app.MapGet("/", () => Results.Json(new { service = "Alpaca stand-in (Selvedex tests and local runs)" }));

// ---------------------------------------------------------------- trading API

app.MapGet("/v2/account", () => Results.Json(broker.Account()));

// The market never closes here: the path runs around the clock. The next close is always a day or more away
// (so no flatten-before-close window opens), and the session date moves at each UTC midnight.
app.MapGet("/v2/clock", () =>
{
    var now = DateTime.UtcNow;
    var close = now.Date.AddDays(2);
    return Results.Json(new
    {
        timestamp = new DateTimeOffset(now),
        is_open = true,
        next_open = new DateTimeOffset(close.AddMinutes(1)),
        next_close = new DateTimeOffset(close),
    });
});

app.MapGet("/v2/orders", (string? status, int? limit, bool? nested, string? symbols, string? direction) =>
{
    var s = (status ?? "open").ToLowerInvariant();
    if (s is not ("open" or "closed" or "all"))
        return Fail(new StubError(422, 40010001, "status must be open, closed or all"));
    return Results.Json(broker.Orders(s, limit ?? 50, nested == true, symbols, string.Equals(direction, "asc", StringComparison.OrdinalIgnoreCase)));
});

app.MapGet("/v2/orders/{id}", (string id) => Reply(broker.Order(id)));

app.MapPost("/v2/orders", async (HttpRequest req) =>
{
    if (await ReadBody(req) is not { } body)
        return Fail(new StubError(400, 40010000, "request body format is invalid"));
    return Reply(broker.Submit(body));
});

app.MapDelete("/v2/orders/{id}", (string id) => broker.Cancel(id) is { } error ? Fail(error) : Results.NoContent());

app.MapDelete("/v2/orders", () => Results.Json(broker.CancelAll(), statusCode: 207));

app.MapGet("/v2/positions", () => Results.Json(broker.Positions()));

app.MapDelete("/v2/positions/{symbol}", (string symbol, double? qty, double? percentage) =>
    Reply(broker.ClosePosition(Uri.UnescapeDataString(symbol), qty, percentage)));

app.MapDelete("/v2/positions", (bool? cancel_orders) => Results.Json(broker.CloseAll(cancel_orders == true), statusCode: 207));

app.MapGet("/v2/account/portfolio/history", (string? timeframe) => Results.Json(broker.PortfolioHistory(timeframe ?? "1D")));

app.Map("/stream", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) return Results.BadRequest("WebSocket only");
    using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
    await streams.TradeUpdatesAsync(socket, ctx.RequestAborted);
    return Results.Empty;
});

// ---------------------------------------------------------------- market data API

app.MapGet("/v2/stocks/bars", (HttpRequest req) => Bars(req, crypto: false));
app.MapGet("/v1beta3/crypto/us/bars", (HttpRequest req) => Bars(req, crypto: true));

app.Map("/v2/{feed}", async (HttpContext ctx, string feed) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest || feed is not ("iex" or "sip" or "test")) return Results.NotFound();
    using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
    await streams.MarketDataAsync(socket, crypto: false, ctx.RequestAborted);
    return Results.Empty;
});

app.Map("/v1beta3/crypto/us", async (HttpContext ctx) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) return Results.BadRequest("WebSocket only");
    using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
    await streams.MarketDataAsync(socket, crypto: true, ctx.RequestAborted);
    return Results.Empty;
});

// ---------------------------------------------------------------- test hooks (not Alpaca API)

app.MapGet("/stub/state", () => Results.Json(new
{
    simNow = clock.Now,
    account = broker.Account(),
    positions = broker.Positions(),
    orders = broker.Orders("all", 500, nested: true, null, ascending: true),
}));

// {symbol, pctPerMinute}: from now on the symbol's price drifts this much per simulated minute (0 stops it).
app.MapPost("/stub/drift", async (HttpRequest req) =>
{
    if (await ReadBody(req) is not { } b || !b.TryGetProperty("symbol", out var s) || s.GetString() is not { Length: > 0 } symbol
        || !b.TryGetProperty("pctPerMinute", out var p) || p.ValueKind != JsonValueKind.Number)
        return Results.BadRequest(new { message = "body must be {symbol, pctPerMinute}" });
    var instrument = market.Get(symbol);
    market.SetDrift(instrument, p.GetDouble());
    var (bid, ask) = market.Quote(instrument, clock.Now);
    return Results.Json(new { symbol = instrument.Symbol, pctPerMinute = p.GetDouble(), bid, ask });
});

app.Run();

// ---------------------------------------------------------------- helpers

IResult Reply((object? Value, StubError? Error) r) => r.Error is { } e ? Fail(e) : Results.Json(r.Value);

static IResult Fail(StubError e) => Results.Json(new { code = e.Code, message = e.Message }, statusCode: e.Status);

/// <summary>
/// Bars of the symbols from <c>start</c> (default: the start of today) to <c>end</c> (default: now), oldest first
/// per symbol, symbols in request order; at most <c>limit</c> bars per page (shared by the symbols, up to 10000),
/// continued with <c>next_page_token</c>.
/// </summary>
IResult Bars(HttpRequest req, bool crypto)
{
    var q = req.Query;
    var symbols = q["symbols"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    if (symbols.Length == 0) return Fail(new StubError(400, 40010001, "symbols is required"));
    if (symbols.Any(s => s.Contains('/') != crypto))
        return Fail(new StubError(400, 40010001, crypto ? "invalid crypto symbol" : "invalid symbol"));
    int? minutes = q["timeframe"].ToString() switch
    {
        "1Min" or "1T" => 1, "5Min" or "5T" => 5, "15Min" or "15T" => 15, "30Min" or "30T" => 30,
        "1Hour" or "1H" => 60, "4Hour" or "4H" => 240, "1Day" or "1D" => 1440, _ => null,
    };
    if (minutes is null) return Fail(new StubError(400, 40010001, $"invalid timeframe '{q["timeframe"]}'"));
    var feed = q["feed"].ToString();
    if (!crypto && feed.Length > 0 && feed is not ("iex" or "sip" or "otc"))
        return Fail(new StubError(400, 40010001, $"invalid feed '{feed}'"));
    DateTime Time(string name, DateTime fallback) =>
        DateTimeOffset.TryParse(q[name].ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) ? t.UtcDateTime : fallback;
    var start = Time("start", clock.Now.Date);
    var end = Time("end", clock.Now);
    var limit = int.TryParse(q["limit"], out var l) ? Math.Clamp(l, 1, 10_000) : 1000;
    var offset = int.TryParse(q["page_token"], out var o) ? Math.Max(0, o) : 0;
    if (end - start > TimeSpan.FromMinutes(minutes.Value * 200_000.0))
        return Fail(new StubError(400, 40010001, "the requested range is too long for the stand-in"));

    var all = symbols.SelectMany(s => market.Bars(market.Get(s), minutes.Value, start, end).Select(b => (Symbol: s.ToUpperInvariant(), Bar: b))).ToList();
    var page = all.Skip(offset).Take(limit).ToList();
    var bars = new Dictionary<string, List<object>>();
    foreach (var (symbol, b) in page)
    {
        if (!bars.TryGetValue(symbol, out var list)) bars[symbol] = list = [];
        list.Add(new { t = b.T, o = b.O, h = b.H, l = b.L, c = b.C, v = b.V, n = b.N, vw = b.Vw });
    }
    return Results.Json(new { bars, next_page_token = offset + limit < all.Count ? (offset + limit).ToString(CultureInfo.InvariantCulture) : null });
}

static async Task<JsonElement?> ReadBody(HttpRequest req)
{
    try
    {
        using var doc = await JsonDocument.ParseAsync(req.Body);
        return doc.RootElement.Clone();
    }
    catch (JsonException)
    {
        return null;
    }
}
