/*
 * Opens the account's order-event WebSocket through the base channel, authenticates, subscribes,
 * and turns each order event into a TradeUpdate passed to OnTradeUpdate. On each open, OnOpenAsync
 * sends the primary auth frame and starts a three-second timer that sends the alternate frame
 * unless an authorization reply has already set _authorized. OnMessage parses text frames and
 * routes them by their "stream" value. An "authorized" status sends the listen frame, and any
 * other status rejects the connection. "listening" marks the channel Live. _channelToken and
 * _authorized are shared between the open handler, the fallback timer task and the receive thread.
 */
using System.Buffers;
using System.Text.Json;
using Selvedex.Alpaca.Internal;
using Selvedex.Alpaca.Rest;
using Selvedex.Core.Market;

namespace Selvedex.Alpaca.Streaming;

/// <summary>
/// The <c>trade_updates</c> stream: order lifecycle events (<c>new</c>, <c>fill</c>,
/// <c>partial_fill</c>, <c>canceled</c>, …) for every order on the account.
/// <para>
/// This is how an engine finds out that an order <i>filled</i>.
/// </para>
/// </summary>
public sealed class TradeUpdateStream : WebSocketChannel
{
    // Auth envelope variants. We send the envelope form first and, if no acknowledgement
    // arrives, fall back to the flat form; the log shows when the fallback was needed.
    private readonly byte[] _authPrimary;
    private readonly byte[] _authAlternate;
    private readonly byte[] _listenPayload;

    /// <summary>
    /// Token of the current connection, captured in OnOpenAsync so the detached fallback and listen
    /// sends stop when the channel is cancelled.
    /// </summary>
    private CancellationToken _channelToken;
    /// <summary>
    /// Volatile because the receive thread writes it while the fallback timer task reads it.
    /// </summary>
    private volatile bool _authorized;
    /// <summary>
    /// Never reset, so the binary-frame warning appears once per instance, not once per connection.
    /// </summary>
    private bool _warnedBinary;

    public TradeUpdateStream(AlpacaOptions options)
        : base(options.TradeUpdatesStreamUri, "trade-updates")
    {
        ArgumentNullException.ThrowIfNull(options);
        // All three frames are built once here and resent unchanged on every reconnect.
        _authPrimary = BuildEnvelopeAuth(options.KeyId, options.SecretKey);
        _authAlternate = MarketDataStream.BuildAuth(options.KeyId, options.SecretKey);
        _listenPayload = BuildListen();
    }

    /// <summary>Invoked once per trade update, on the receive thread.</summary>
    public Action<TradeUpdate>? OnTradeUpdate { get; set; }

    /// <summary>Count of update messages received. Useful for a heartbeat in the dashboard.</summary>
    public long UpdatesReceived { get; private set; }

    protected override async ValueTask OnOpenAsync(CancellationToken ct)
    {
        _channelToken = ct;
        // Cleared on each open so an earlier connection's authorization cannot suppress the
        // fallback on this one.
        _authorized = false;
        await SendAsync(_authPrimary, ct).ConfigureAwait(false);
        // Not awaited, so the base can start its receive loop; the authorization reply must be
        // read there before _authorized can become true.
        _ = FallbackAuthAsync();
    }

    private async Task FallbackAuthAsync()
    {
        try
        {
            // Cancelling the channel ends this wait with OperationCanceledException, which is
            // swallowed below.
            await Task.Delay(TimeSpan.FromSeconds(3), _channelToken).ConfigureAwait(false);
            if (_authorized)
            {
                return;
            }
            Log($"[{Name}] no auth acknowledgement yet; retrying with the alternate handshake");
            await SendAsync(_authAlternate, _channelToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (InvalidOperationException) { }
        catch (Exception ex)
        {
            Log($"[{Name}] fallback auth failed: {ex.Message}", ex);
        }
    }

    protected override void OnMessage(ReadOnlySpan<byte> payload, bool isText)
    {
        if (!isText)
        {
            // We do not request binary frames, so this is unexpected. Losing fill visibility
            // would be a correctness problem, so say so and let the REST reconciliation carry it.
            if (!_warnedBinary)
            {
                _warnedBinary = true;
                Log($"[{Name}] received a binary (msgpack) frame; falling back to REST reconciliation for fills.");
            }
            return;
        }

        // ParseFrame has already logged the error when it returns null.
        using var doc = ParseFrame(payload);
        if (doc is null)
        {
            return;
        }

        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        var stream = JsonRead.StringOrEmpty(root, "stream");
        // A frame without "data" is ignored even when its stream name is known.
        if (!root.TryGetProperty("data", out var data))
        {
            return;
        }

        // Stream names other than these three are ignored silently.
        switch (stream)
        {
            case "authorization":
                HandleAuthorization(data);
                break;
            case "listening":
                // Going Live also clears the base's refusal and failure count, so the next
                // reconnect backoff starts small again.
                SetState(ChannelState.Live);
                Log($"[{Name}] listening for trade updates");
                break;
            case "trade_updates":
                HandleTradeUpdate(data);
                break;
        }
    }

    private void HandleAuthorization(JsonElement data)
    {
        // The result lives under data.status.
        var status = JsonRead.StringOrEmpty(data, "status");
        // Anything other than "authorized" counts as a refusal, including an empty status.
        if (string.Equals(status, "authorized", StringComparison.OrdinalIgnoreCase))
        {
            _authorized = true;
            Log($"[{Name}] authorized");
            _ = SendListenAsync();
        }
        else
        {
            Log($"[{Name}] authorization refused: {status}");
            // Reject aborts the socket, so the receive loop ends and the base reconnects with a
            // backoff of at least 15 seconds.
            Reject("authorization " + status);
        }
    }

    private void HandleTradeUpdate(JsonElement data)
    {
        // Counts every trade_updates message, including ones that have no order object or whose
        // handler throws.
        UpdatesReceived++;

        // A missing or non-object order becomes a placeholder with an empty symbol, Buy side and
        // NaN prices.
        var order = data.TryGetProperty("order", out var orderEl) && orderEl.ValueKind == JsonValueKind.Object
            ? AlpacaOrder.FromJson(orderEl)
            : new AlpacaOrder(string.Empty, string.Empty, string.Empty, Side.Buy, string.Empty, string.Empty,
                              OrderStatus.New, 0, 0, 0, double.NaN, double.NaN, DateTime.MinValue, null,
                              Array.Empty<AlpacaOrder>());

        var at = JsonRead.Timestamp(data, "timestamp");
        var update = new TradeUpdate(
            Event: JsonRead.StringOrEmpty(data, "event"),
            TimestampUtc: at == DateTime.MinValue ? DateTime.UtcNow : at,
            Symbol: order.Symbol,
            Side: order.Side,
            Price: JsonRead.Double(data, "price", order.FilledAveragePrice),
            Quantity: JsonRead.Double(data, "qty", 0),
            PositionQuantity: JsonRead.Double(data, "position_qty", 0),
            Order: order);

        try
        {
            // Handler exceptions are logged here and do not stop the receive loop.
            OnTradeUpdate?.Invoke(update);
        }
        catch (Exception ex)
        {
            Log($"[{Name}] trade-update handler threw: {ex.Message}", ex);
        }
    }

    private async Task SendListenAsync()
    {
        try
        {
            await SendAsync(_listenPayload, _channelToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log($"[{Name}] listen failed: {ex.Message}", ex);
        }
    }

    // ---- frame builders ------------------------------------------------

    private static byte[] BuildEnvelopeAuth(string key, string secret)
    {
        // 192 is only the starting capacity; the writer grows to fit longer keys.
        var buffer = new ArrayBufferWriter<byte>(192);
        using var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { SkipValidation = false });
        writer.WriteStartObject();
        writer.WriteString("action", "authenticate");
        writer.WriteStartObject("data");
        writer.WriteString("key_id", key);
        writer.WriteString("secret_key", secret);
        writer.WriteEndObject();
        writer.WriteEndObject();
        writer.Flush();
        // Copies just the written bytes into an exact-size array that is kept for the instance's
        // lifetime.
        return buffer.WrittenSpan.ToArray();
    }

    private static byte[] BuildListen()
    {
        var buffer = new ArrayBufferWriter<byte>(96);
        using var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { SkipValidation = false });
        writer.WriteStartObject();
        writer.WriteString("action", "listen");
        writer.WriteStartObject("data");
        writer.WriteStartArray("streams");
        // Subscribes to the trade_updates stream only.
        writer.WriteStringValue("trade_updates");
        writer.WriteEndArray();
        writer.WriteEndObject();
        writer.WriteEndObject();
        writer.Flush();
        return buffer.WrittenSpan.ToArray();
    }
}
