using System.Buffers;
using System.Globalization;
using System.Text.Json;
using Selvedex.Alpaca.Internal;
using Selvedex.Core.Market;

namespace Selvedex.Alpaca.Rest;

/// <summary>
/// Alpaca Trading API v2: account, clock, orders and positions on the paper or live host
/// (<see cref="AlpacaOptions.TradingBaseUrl"/>).
/// </summary>
public sealed class AlpacaTradingClient : IDisposable
{
    private readonly AlpacaHttp _http;

    public AlpacaTradingClient(AlpacaOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        BaseUrl = options.TradingBaseUrl;
        _http = new AlpacaHttp(options, BaseUrl);
    }

    /// <summary>The trading host this client talks to.</summary>
    public string BaseUrl { get; }

    /// <summary>Opens the connection (DNS, TLS) and checks the keys with a cheap authenticated call.</summary>
    public async Task WarmupAsync(CancellationToken ct) =>
        await GetClockAsync(ct).ConfigureAwait(false);

    /// <summary>GET /v2/account.</summary>
    public async Task<AlpacaAccount> GetAccountAsync(CancellationToken ct)
    {
        using var doc = await GetAsync("v2/account", ct).ConfigureAwait(false);
        return AlpacaAccount.FromJson(doc.RootElement);
    }

    /// <summary>GET /v2/clock.</summary>
    public async Task<AlpacaClock> GetClockAsync(CancellationToken ct)
    {
        using var doc = await GetAsync("v2/clock", ct).ConfigureAwait(false);
        return AlpacaClock.FromJson(doc.RootElement);
    }

    /// <summary>
    /// GET /v2/orders. <paramref name="status"/> is <c>open</c>, <c>closed</c> or <c>all</c>;
    /// <paramref name="symbols"/> is an optional comma-separated filter. Bracket legs come nested
    /// in their parent.
    /// </summary>
    public async Task<IReadOnlyList<AlpacaOrder>> ListOrdersAsync(string status, int limit, string? symbols, CancellationToken ct)
    {
        var query = string.Create(CultureInfo.InvariantCulture,
            $"v2/orders?status={Uri.EscapeDataString(status)}&limit={Math.Clamp(limit, 1, 500)}&nested=true");
        if (!string.IsNullOrWhiteSpace(symbols))
        {
            query += "&symbols=" + Uri.EscapeDataString(symbols.Trim());
        }

        using var doc = await GetAsync(query, ct).ConfigureAwait(false);
        return ReadArray(doc.RootElement, AlpacaOrder.FromJson);
    }

    /// <summary>Every order still open on the account.</summary>
    public Task<IReadOnlyList<AlpacaOrder>> ListOpenOrdersAsync(CancellationToken ct) =>
        ListOrdersAsync("open", 500, null, ct);

    /// <summary>GET /v2/positions.</summary>
    public async Task<IReadOnlyList<AlpacaPosition>> ListPositionsAsync(CancellationToken ct)
    {
        using var doc = await GetAsync("v2/positions", ct).ConfigureAwait(false);
        return ReadArray(doc.RootElement, AlpacaPosition.FromJson);
    }

    /// <summary>
    /// GET /v2/account/portfolio/history. <paramref name="period"/> is Alpaca's number+unit
    /// ("1M", "1A"); "all" asks for everything since the account opened, which Alpaca expresses
    /// as an early <c>start</c> with no period.
    /// </summary>
    public async Task<AlpacaPortfolioHistory> GetPortfolioHistoryAsync(string period, string timeframe, CancellationToken ct)
    {
        var query = string.Equals(period, "all", StringComparison.OrdinalIgnoreCase)
            ? "v2/account/portfolio/history?start=" + Uri.EscapeDataString("2015-01-01T00:00:00Z")
            : "v2/account/portfolio/history?period=" + Uri.EscapeDataString(period);
        query += "&timeframe=" + Uri.EscapeDataString(timeframe);

        using var doc = await _http.SendAsync(HttpMethod.Get, query, null, ct).ConfigureAwait(false);
        return doc is null ? AlpacaPortfolioHistory.Empty : AlpacaPortfolioHistory.FromJson(doc.RootElement);
    }

    /// <summary>POST /v2/orders. Never retried, so a timeout cannot place the order twice.</summary>
    public async Task<AlpacaOrder> SubmitOrderAsync(NewOrder order, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(order);
        using var doc = await _http.SendAsync(HttpMethod.Post, "v2/orders", BuildOrderBody(order), ct).ConfigureAwait(false)
            ?? throw new AlpacaApiException(0, $"Alpaca accepted the order for {order.Symbol} without returning it.");
        return AlpacaOrder.FromJson(doc.RootElement);
    }

    /// <summary>DELETE /v2/orders/{id}.</summary>
    public async Task CancelOrderAsync(string id, CancellationToken ct)
    {
        using var _ = await _http.SendAsync(HttpMethod.Delete, "v2/orders/" + Uri.EscapeDataString(id), null, ct)
                                 .ConfigureAwait(false);
    }

    /// <summary>DELETE /v2/orders: cancels every open order.</summary>
    public async Task CancelAllOrdersAsync(CancellationToken ct)
    {
        using var _ = await _http.SendAsync(HttpMethod.Delete, "v2/orders", null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// DELETE /v2/positions/{symbol}: closes the whole position, or <paramref name="quantity"/> of
    /// it. Returns the closing order, or null when there was no position to close.
    /// </summary>
    public async Task<AlpacaOrder?> ClosePositionAsync(string symbol, double? quantity, CancellationToken ct)
    {
        // Position paths take the symbol without the crypto slash (BTC/USD → BTCUSD).
        var path = "v2/positions/" + Uri.EscapeDataString(symbol.Trim().Replace("/", string.Empty, StringComparison.Ordinal));
        if (quantity is { } qty)
        {
            path += "?qty=" + Number(Math.Abs(qty));
        }

        using var doc = await _http.SendAsync(HttpMethod.Delete, path, null, ct, notFoundIsNull: true).ConfigureAwait(false);
        return doc is { RootElement.ValueKind: JsonValueKind.Object } ? AlpacaOrder.FromJson(doc.RootElement) : null;
    }

    /// <summary>DELETE /v2/positions: closes every position, cancelling open orders first when asked.</summary>
    public async Task CloseAllPositionsAsync(bool cancelOpenOrders, CancellationToken ct)
    {
        var path = "v2/positions?cancel_orders=" + (cancelOpenOrders ? "true" : "false");
        using var _ = await _http.SendAsync(HttpMethod.Delete, path, null, ct).ConfigureAwait(false);
    }

    public void Dispose() => _http.Dispose();

    // ---- helpers --------------------------------------------------------------------------------

    private async Task<JsonDocument> GetAsync(string path, CancellationToken ct) =>
        await _http.SendAsync(HttpMethod.Get, path, null, ct).ConfigureAwait(false)
        ?? throw new AlpacaApiException(0, $"Alpaca GET {path} returned an empty body.");

    private static IReadOnlyList<T> ReadArray<T>(JsonElement root, Func<JsonElement, T> parse)
    {
        if (root.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var list = new List<T>(root.GetArrayLength());
        foreach (var item in root.EnumerateArray())
        {
            list.Add(parse(item));
        }

        return list;
    }

    private static byte[] BuildOrderBody(NewOrder order)
    {
        // Equities price in cents (tenths of a cent below $1); crypto symbols carry a slash and
        // keep finer prices.
        var isCrypto = order.Symbol.Contains('/');

        var buffer = new ArrayBufferWriter<byte>(384);
        using (var w = new Utf8JsonWriter(buffer))
        {
            w.WriteStartObject();
            w.WriteString("symbol", order.Symbol);
            w.WriteString("qty", Number(order.Quantity));
            w.WriteString("side", order.Side == Side.Sell ? "sell" : "buy");
            w.WriteString("type", order.Type switch
            {
                OrderType.Limit => "limit",
                OrderType.Stop => "stop",
                OrderType.StopLimit => "stop_limit",
                OrderType.TrailingStop => "trailing_stop",
                _ => "market",
            });
            w.WriteString("time_in_force", order.TimeInForce switch
            {
                TimeInForce.GoodTillCanceled => "gtc",
                TimeInForce.ImmediateOrCancel => "ioc",
                TimeInForce.FillOrKill => "fok",
                TimeInForce.Opening => "opg",
                TimeInForce.Closing => "cls",
                _ => "day",
            });
            if (!double.IsNaN(order.LimitPrice))
            {
                w.WriteString("limit_price", Price(order.LimitPrice, isCrypto));
            }

            if (!double.IsNaN(order.StopPrice))
            {
                w.WriteString("stop_price", Price(order.StopPrice, isCrypto));
            }

            if (!string.IsNullOrEmpty(order.ClientOrderId))
            {
                w.WriteString("client_order_id", order.ClientOrderId);
            }

            if (order.ExtendedHours)
            {
                w.WriteBoolean("extended_hours", true);
            }

            w.WriteString("order_class", order.OrderClass);
            if (!double.IsNaN(order.TakeProfitLimitPrice))
            {
                w.WriteStartObject("take_profit");
                w.WriteString("limit_price", Price(order.TakeProfitLimitPrice, isCrypto));
                w.WriteEndObject();
            }

            if (!double.IsNaN(order.StopLossStopPrice))
            {
                w.WriteStartObject("stop_loss");
                w.WriteString("stop_price", Price(order.StopLossStopPrice, isCrypto));
                if (!double.IsNaN(order.StopLossLimitPrice))
                {
                    w.WriteString("limit_price", Price(order.StopLossLimitPrice, isCrypto));
                }

                w.WriteEndObject();
            }

            w.WriteEndObject();
        }

        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>Alpaca refuses sub-penny equity prices: 2 decimals from $1 up, 4 below.</summary>
    private static string Price(double value, bool isCrypto) =>
        isCrypto ? Number(value)
        : Math.Round(value, value >= 1.0 ? 2 : 4, MidpointRounding.AwayFromZero).ToString("0.####", CultureInfo.InvariantCulture);

    private static string Number(double value) => value.ToString("0.#########", CultureInfo.InvariantCulture);
}
