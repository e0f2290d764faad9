/*
 * Connects to the Alpaca market data feed, authenticates, subscribes, and turns incoming JSON
 * messages into trade, quote and bar callbacks keyed by a dense symbol id. The auth and subscribe
 * frames are built once in the constructor and reused each time OnOpenAsync runs. The auth frame
 * goes out on open, a success message saying "authenticated" triggers the subscribe, and the
 * subscription acknowledgement sets the channel Live. Every text frame is parsed, split into its
 * messages and dispatched on the "T" field, while error messages reject the channel.
 */
using System.Buffers;
using System.Text.Json;
using Selvedex.Alpaca.Internal;
using Selvedex.Alpaca.Rest;
using Selvedex.Core.Market;

namespace Selvedex.Alpaca.Streaming;

/// <summary>Receives one closed minute bar.</summary>
public delegate void BarHandler(int symbolId, string symbol, in Bar bar);

/// <summary>Receives one top-of-book update.</summary>
public delegate void QuoteHandler(int symbolId, string symbol, in Quote quote);

/// <summary>Receives one print, with the side that crossed the spread when the feed says.</summary>
public delegate void TradeHandler(int symbolId, string symbol, in Tick tick, Aggressor aggressor);

/// <summary>
/// Alpaca's real-time market data: trades, quotes and minute bars for a fixed symbol list, on
/// the equity feed (<c>/v2/{feed}</c>) or the crypto feed (<c>/v1beta3/crypto/us</c>).
/// <para>
/// Handshake: on open we send <c>{"action":"auth","key","secret"}</c>; the server answers
/// <c>[{"T":"success","msg":"authenticated"}]</c>, we subscribe, and the
/// <c>[{"T":"subscription",…}]</c> acknowledgement makes the channel Live. Data arrives as
/// arrays of <c>{"T":"t"|"q"|"b",…}</c> objects. An <c>{"T":"error"}</c> is a refusal.
/// </para>
/// </summary>
public sealed class MarketDataStream : WebSocketChannel
{
    private readonly byte[] _auth;
    private readonly byte[] _subscribe;
    /// <summary>
    /// Set by OnOpenAsync for the current connection, because the subscribe is sent later from a
    /// message handler that has no token of its own.
    /// </summary>
    private CancellationToken _channelToken;

    public MarketDataStream(AlpacaOptions options, IReadOnlyList<string> symbols, AssetClass assetClass,
                            bool trades, bool quotes, bool bars)
        : base(options.MarketDataStreamUri(assetClass), "market-data")
    {
        ArgumentNullException.ThrowIfNull(options);
        // The table drops blank and repeated symbols, so the subscribe frame lists each distinct
        // name once and the ids are positions in that list.
        Symbols = new SymbolTable(symbols);
        _auth = BuildAuth(options.KeyId, options.SecretKey);
        // With all three flags false the frame carries only the action, as {"action":"subscribe"}.
        _subscribe = BuildSubscribe(Symbols.Names, trades, quotes, bars);
    }

    /// <summary>The subscribed symbols; the ids passed to the handlers index this table.</summary>
    public SymbolTable Symbols { get; }

    public BarHandler? OnBar { get; set; }

    public QuoteHandler? OnQuote { get; set; }

    public TradeHandler? OnTrade { get; set; }

    protected override async ValueTask OnOpenAsync(CancellationToken ct)
    {
        _channelToken = ct;
        await SendAsync(_auth, ct).ConfigureAwait(false);
    }

    protected override void OnMessage(ReadOnlySpan<byte> payload, bool isText)
    {
        if (!isText)
        {
            // Only JSON is requested; msgpack would need a decoder we do not have.
            return;
        }

        // A null result drops the frame without any further handling here.
        using var doc = ParseFrame(payload);
        if (doc is null)
        {
            return;
        }

        var root = doc.RootElement;
        // The server batches messages in arrays; a single bare object is handled the same way.
        if (root.ValueKind == JsonValueKind.Array)
        {
            foreach (var message in root.EnumerateArray())
            {
                Handle(message);
            }
        }
        else
        {
            Handle(root);
        }
    }

    private void Handle(JsonElement m)
    {
        // Array elements that are not objects are skipped.
        if (m.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        // A missing "T" reads as an empty string and, like any type not listed, matches no case
        // and is ignored.
        switch (JsonRead.StringOrEmpty(m, "T"))
        {
            case "t":
                HandleTrade(m);
                break;
            case "q":
                HandleQuote(m);
                break;
            case "b":
                HandleBar(m);
                break;
            case "success":
                var msg = JsonRead.StringOrEmpty(m, "msg");
                Log($"[{Name}] {msg}");
                if (msg == "authenticated")
                {
                    // OnMessage is synchronous, so the send is started and discarded;
                    // SendSubscribeAsync logs its own failures.
                    _ = SendSubscribeAsync();
                }
                break;
            case "subscription":
                // Live is set only on the subscription acknowledgement, not on authentication, so
                // the channel is never Live before subscribing.
                SetState(ChannelState.Live);
                Log($"[{Name}] subscribed to {Symbols.Count} symbol(s)");
                break;
            case "error":
                // A code of 402 with msg "auth failed" gives the reason "402 auth failed".
                var reason = $"{JsonRead.Int32(m, "code")} {JsonRead.StringOrEmpty(m, "msg")}";
                Log($"[{Name}] server error: {reason}");
                Reject(reason);
                break;
        }
    }

    private void HandleTrade(JsonElement m)
    {
        var symbol = JsonRead.StringOrEmpty(m, "S");
        var id = Symbols.Resolve(symbol);
        // Messages for symbols outside the table resolve to -1 and are dropped before any handler
        // runs.
        if (id < 0)
        {
            return;
        }

        // Only the crypto feed names the taker side ("tks": B or S).
        var aggressor = JsonRead.StringOrNull(m, "tks") switch
        {
            "B" => Aggressor.Buyer,
            "S" => Aggressor.Seller,
            _ => Aggressor.Unknown,
        };
        var tick = new Tick(JsonRead.Timestamp(m, "t"), JsonRead.Double(m, "p"), JsonRead.Double(m, "s"));
        // The handler runs synchronously on the receive path; with no handler set the tick is
        // still parsed, then discarded.
        OnTrade?.Invoke(id, symbol, in tick, aggressor);
    }

    private void HandleQuote(JsonElement m)
    {
        var symbol = JsonRead.StringOrEmpty(m, "S");
        var id = Symbols.Resolve(symbol);
        if (id < 0)
        {
            return;
        }

        var quote = new Quote(JsonRead.Timestamp(m, "t"), JsonRead.Double(m, "bp"), JsonRead.Double(m, "ap"));
        OnQuote?.Invoke(id, symbol, in quote);
    }

    private void HandleBar(JsonElement m)
    {
        var symbol = JsonRead.StringOrEmpty(m, "S");
        var id = Symbols.Resolve(symbol);
        if (id < 0)
        {
            return;
        }

        // Bar fields are decoded by the same reader the REST client uses for historical bars.
        var bar = AlpacaDataClient.ReadBar(m);
        OnBar?.Invoke(id, symbol, in bar);
    }

    private async Task SendSubscribeAsync()
    {
        try
        {
            await SendAsync(_subscribe, _channelToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log($"[{Name}] subscribe failed: {ex.Message}", ex);
        }
    }

    // ---- frame builders ------------------------------------------------

    internal static byte[] BuildAuth(string key, string secret)
    {
        var buffer = new ArrayBufferWriter<byte>(160);
        using var writer = new Utf8JsonWriter(buffer);
        writer.WriteStartObject();
        writer.WriteString("action", "auth");
        writer.WriteString("key", key);
        writer.WriteString("secret", secret);
        writer.WriteEndObject();
        writer.Flush();
        // The written bytes are copied out so the finished frame does not depend on the buffer
        // writer.
        return buffer.WrittenSpan.ToArray();
    }

    private static byte[] BuildSubscribe(IReadOnlyList<string> symbols, bool trades, bool quotes, bool bars)
    {
        var buffer = new ArrayBufferWriter<byte>(256);
        using var writer = new Utf8JsonWriter(buffer);
        writer.WriteStartObject();
        writer.WriteString("action", "subscribe");
        // For AAPL and MSFT with trades and bars on, this yields
        // {"action":"subscribe","trades":["AAPL","MSFT"],"bars":["AAPL","MSFT"]}.
        if (trades) WriteList(writer, "trades", symbols);
        if (quotes) WriteList(writer, "quotes", symbols);
        if (bars) WriteList(writer, "bars", symbols);
        writer.WriteEndObject();
        writer.Flush();
        return buffer.WrittenSpan.ToArray();
    }

    private static void WriteList(Utf8JsonWriter writer, string name, IReadOnlyList<string> symbols)
    {
        // Writes the property name and the opening bracket together.
        writer.WriteStartArray(name);
        foreach (var symbol in symbols)
        {
            writer.WriteStringValue(symbol);
        }
        writer.WriteEndArray();
    }
}
