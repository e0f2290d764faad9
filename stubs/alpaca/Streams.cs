/*
 * Local stand-in for the Alpaca APIs, used for tests and local runs: the two WebSocket streams, on ASP.NET Core's
 * own WebSockets. trade_updates (/stream): authenticate (either handshake form), listen, then one text frame per
 * order event from the Broker. Market data (/v2/{iex|sip} for equities, /v1beta3/crypto/us for crypto): connected,
 * auth, subscribe; then every 250 ms one array of quotes and prints per subscribed symbol, and the one-minute
 * bar of every simulated minute that closed, all read from the Market price path (the same as REST bars and fills).
 */
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace Selvedex.Stubs.Alpaca;

public sealed class Streams(Market market, Broker broker, Func<string?, string?, bool> keysOk, ILogger log)
{
    private static readonly JsonSerializerOptions Json = new();

    /// <summary>The trade_updates stream of the trading host.</summary>
    public async Task TradeUpdatesAsync(WebSocket socket, CancellationToken ct)
    {
        var outbox = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
        var writer = WriteLoopAsync(socket, outbox.Reader, ct);
        Action? stopListening = null;
        var authorized = false;
        try
        {
            await foreach (var message in ReadAsync(socket, ct))
            {
                using var doc = TryParse(message);
                if (doc?.RootElement is not { ValueKind: JsonValueKind.Object } m) continue;
                var action = Str(m, "action");
                var data = m.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object ? d : default;
                switch (action)
                {
                    case "authenticate":
                    case "auth":
                        var key = action == "auth" ? Str(m, "key") : Str(data, "key_id");
                        var secret = action == "auth" ? Str(m, "secret") : Str(data, "secret_key");
                        authorized = keysOk(key, secret);
                        outbox.Writer.TryWrite(Serialize(new
                        {
                            stream = "authorization",
                            data = new { status = authorized ? "authorized" : "unauthorized", action = "authenticate" },
                        }));
                        log.LogInformation("trade_updates: {Result}", authorized ? "authorized" : "unauthorized");
                        break;
                    case "listen":
                        if (!authorized)
                        {
                            outbox.Writer.TryWrite(Serialize(new { stream = "listening", data = new { error = "not authorized" } }));
                            break;
                        }
                        var streams = data.ValueKind == JsonValueKind.Object && data.TryGetProperty("streams", out var s) && s.ValueKind == JsonValueKind.Array
                            ? s.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x == "trade_updates").ToArray()
                            : [];
                        stopListening?.Invoke();
                        stopListening = streams.Length > 0 ? broker.Listen(text => outbox.Writer.TryWrite(text)) : null;
                        outbox.Writer.TryWrite(Serialize(new { stream = "listening", data = new { streams } }));
                        break;
                }
            }
        }
        finally
        {
            stopListening?.Invoke();
            outbox.Writer.TryComplete();
            await writer;
        }
    }

    /// <summary>The market-data stream (equities on <paramref name="crypto"/> false, crypto otherwise).</summary>
    public async Task MarketDataAsync(WebSocket socket, bool crypto, CancellationToken ct)
    {
        var outbox = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
        var writer = WriteLoopAsync(socket, outbox.Reader, ct);
        var gate = new Lock();
        var trades = new HashSet<string>(StringComparer.Ordinal);
        var quotes = new HashSet<string>(StringComparer.Ordinal);
        var bars = new HashSet<string>(StringComparer.Ordinal);
        var authenticated = false;
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Any number of connections is accepted and a socket that never authenticates stays open,
        // so this stub never sends the 406 connection limit exceeded or 404 auth timeout errors
        // that Alpaca's market-data stream sends.
        outbox.Writer.TryWrite("[{\"T\":\"success\",\"msg\":\"connected\"}]");
        var publisher = PublishAsync();
        try
        {
            await foreach (var message in ReadAsync(socket, ct))
            {
                using var doc = TryParse(message);
                if (doc?.RootElement is not { ValueKind: JsonValueKind.Object } m)
                {
                    outbox.Writer.TryWrite(Error(400, "invalid syntax"));
                    continue;
                }
                switch (Str(m, "action"))
                {
                    case "auth":
                        if (authenticated)
                        {
                            outbox.Writer.TryWrite(Error(403, "already authenticated"));
                        }
                        else if (keysOk(Str(m, "key"), Str(m, "secret")))
                        {
                            authenticated = true;
                            outbox.Writer.TryWrite("[{\"T\":\"success\",\"msg\":\"authenticated\"}]");
                        }
                        else
                        {
                            outbox.Writer.TryWrite(Error(402, "auth failed"));
                        }
                        break;
                    case "subscribe":
                    case "unsubscribe":
                        if (!authenticated)
                        {
                            outbox.Writer.TryWrite(Error(401, "not authenticated"));
                            break;
                        }
                        var add = Str(m, "action") == "subscribe";
                        var invalid = false;
                        lock (gate)
                        {
                            foreach (var (name, set) in new[] { ("trades", trades), ("quotes", quotes), ("bars", bars) })
                            {
                                if (!m.TryGetProperty(name, out var list) || list.ValueKind != JsonValueKind.Array) continue;
                                foreach (var item in list.EnumerateArray())
                                {
                                    var symbol = item.GetString()?.Trim().ToUpperInvariant() ?? "";
                                    // The equity feed has no crypto and the crypto feed no equities.
                                    if (symbol.Length == 0 || symbol != "*" && symbol.Contains('/') != crypto)
                                    {
                                        invalid = true;
                                        continue;
                                    }
                                    if (add) set.Add(symbol); else set.Remove(symbol);
                                }
                            }
                            outbox.Writer.TryWrite(invalid
                                ? Error(410, "invalid subscribe action for this feed")
                                : Serialize(new object[] { new { T = "subscription", trades, quotes, bars } }));
                        }
                        break;
                    default:
                        outbox.Writer.TryWrite(Error(400, "invalid syntax"));
                        break;
                }
            }
        }
        finally
        {
            await stop.CancelAsync();
            try { await publisher; } catch (OperationCanceledException) { }
            outbox.Writer.TryComplete();
            await writer;
        }

        async Task PublishAsync()
        {
            var nextBar = Floor(market.Clock.Now);
            var lastPrint = new Dictionary<string, double>(StringComparer.Ordinal);
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(250));
            while (await timer.WaitForNextTickAsync(stop.Token))
            {
                var sim = market.Clock.Now;
                var batch = new List<object>();
                string[] t, q, b;
                lock (gate)
                {
                    t = [.. trades];
                    q = [.. quotes];
                    b = [.. bars];
                }
                // Each subscribed symbol gets a quote and a print on every 250 ms tick, even when
                // nothing moved, unlike Alpaca, which sends quotes and trades only as they happen.
                foreach (var symbol in q)
                {
                    var i = market.Get(symbol);
                    var (bid, ask) = market.Quote(i, sim);
                    var size = market.PrintSize(i, sim.AddTicks(1));
                    batch.Add(crypto
                        ? new { T = "q", S = symbol, bp = bid, bs = size, ap = ask, @as = size, t = sim }
                        : (object)new { T = "q", S = symbol, bx = "V", bp = bid, bs = size, ax = "V", ap = ask, @as = size, c = new[] { "R" }, z = "C", t = sim });
                }
                foreach (var symbol in t)
                {
                    var i = market.Get(symbol);
                    var price = i.Round(market.Mid(i, sim));
                    var size = market.PrintSize(i, sim);
                    // Crypto prints name the taker side: a print above the previous one was bought.
                    var taker = lastPrint.TryGetValue(symbol, out var previous) && price < previous ? "S" : "B";
                    lastPrint[symbol] = price;
                    var id = sim.Ticks / TimeSpan.TicksPerMillisecond;
                    batch.Add(crypto
                        ? new { T = "t", S = symbol, p = price, s = size, t = sim, i = id, tks = taker }
                        : (object)new { T = "t", S = symbol, i = id, x = "V", p = price, s = size, c = new[] { "@" }, z = "C", t = sim });
                }
                // Every simulated minute that closed since the last pass, oldest first (at most 120 at once).
                for (var n = 0; nextBar.AddMinutes(1) <= sim && n < 120; n++, nextBar = nextBar.AddMinutes(1))
                    foreach (var symbol in b)
                    {
                        var bar = market.MinuteBar(market.Get(symbol), nextBar);
                        var i = market.Get(symbol);
                        batch.Add(new { T = "b", S = symbol, o = bar.O, h = bar.H, l = bar.L, c = bar.C, v = bar.V, t = bar.T, n = bar.N, vw = i.Round(bar.Vw) });
                    }
                if (nextBar.AddMinutes(1) <= sim && sim - nextBar > TimeSpan.FromMinutes(120))
                    nextBar = Floor(sim);
                if (batch.Count > 0)
                    outbox.Writer.TryWrite(JsonSerializer.Serialize(batch, Json));
            }
        }
    }

    private static DateTime Floor(DateTime t) => new(t.Ticks / TimeSpan.TicksPerMinute * TimeSpan.TicksPerMinute, DateTimeKind.Utc);

    private static string Error(int code, string msg) => Serialize(new object[] { new { T = "error", code, msg } });

    private static string Serialize(object value) => JsonSerializer.Serialize(value, Json);

    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static JsonDocument? TryParse(string text)
    {
        try { return JsonDocument.Parse(text); }
        catch (JsonException) { return null; }
    }

    /// <summary>Whole text messages until the client closes (or the stand-in stops).</summary>
    private static async IAsyncEnumerable<string> ReadAsync(WebSocket socket, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            WebSocketReceiveResult result;
            try
            {
                result = await socket.ReceiveAsync(buffer, ct);
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException)
            {
                yield break;
            }
            if (result.MessageType == WebSocketMessageType.Close)
            {
                try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); }
                catch (WebSocketException) { }
                yield break;
            }
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            yield return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            message.SetLength(0);
        }
    }

    /// <summary>Sends queued frames one at a time, as text.</summary>
    private static async Task WriteLoopAsync(WebSocket socket, ChannelReader<string> outbox, CancellationToken ct)
    {
        try
        {
            await foreach (var text in outbox.ReadAllAsync(ct))
            {
                if (socket.State != WebSocketState.Open) break;
                await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, endOfMessage: true, ct);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException)
        {
        }
    }
}
