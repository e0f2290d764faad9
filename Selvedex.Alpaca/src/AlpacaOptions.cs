using Selvedex.Core.Market;

namespace Selvedex.Alpaca;

/// <summary>
/// Connection settings for Alpaca: keys, paper or live, market-data feed, and HTTP behaviour.
/// <para>
/// The REST hosts can be redirected (<see cref="TradingBaseUrlOverride"/>,
/// <see cref="DataBaseUrlOverride"/>); the WebSocket addresses follow them, so pointing the
/// overrides at a stand-in server moves the streams there too.
/// </para>
/// </summary>
public sealed class AlpacaOptions
{
    private const string PaperTradingUrl = "https://paper-api.alpaca.markets";
    private const string LiveTradingUrl = "https://api.alpaca.markets";
    private const string DefaultDataUrl = "https://data.alpaca.markets";
    private const string DefaultDataStreamUrl = "wss://stream.data.alpaca.markets";

    public string KeyId { get; set; } = string.Empty;

    public string SecretKey { get; set; } = string.Empty;

    /// <summary>True for the paper-trading host; false trades real money.</summary>
    public bool Paper { get; set; } = true;

    /// <summary>Equity data feed: <c>iex</c> (free) or <c>sip</c> (paid, all exchanges).</summary>
    public string DataFeed { get; set; } = "iex";

    /// <summary>Trading REST host replacing the paper/live default; blank for none.</summary>
    public string? TradingBaseUrlOverride { get; set; }

    /// <summary>Market-data REST host replacing the default; blank for none.</summary>
    public string? DataBaseUrlOverride { get; set; }

    /// <summary>Client-side request budget per rolling minute (Alpaca allows 200).</summary>
    public int RequestsPerMinute { get; set; } = 200;

    /// <summary>Timeout of one HTTP attempt.</summary>
    public TimeSpan HttpTimeout { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>Extra attempts for a read that failed on the network, timed out, or got 429/5xx.</summary>
    public int MaxRetries { get; set; } = 3;

    /// <summary>The trading REST host in use, without a trailing slash.</summary>
    public string TradingBaseUrl => Trimmed(TradingBaseUrlOverride) ?? (Paper ? PaperTradingUrl : LiveTradingUrl);

    /// <summary>The market-data REST host in use, without a trailing slash.</summary>
    public string DataBaseUrl => Trimmed(DataBaseUrlOverride) ?? DefaultDataUrl;

    /// <summary>The <c>trade_updates</c> stream: <c>/stream</c> on the trading host.</summary>
    public Uri TradeUpdatesStreamUri => new(ToWebSocket(TradingBaseUrl) + "/stream");

    /// <summary>
    /// The real-time market-data stream for an asset class: <c>/v2/{feed}</c> for equities,
    /// <c>/v1beta3/crypto/us</c> for crypto, on the data stream host (the data host itself when
    /// <see cref="DataBaseUrlOverride"/> is set).
    /// </summary>
    public Uri MarketDataStreamUri(AssetClass assetClass)
    {
        var root = Trimmed(DataBaseUrlOverride) is { } data ? ToWebSocket(data) : DefaultDataStreamUrl;
        return new Uri(assetClass == AssetClass.Crypto
            ? root + "/v1beta3/crypto/us"
            : root + "/v2/" + DataFeed.Trim().ToLowerInvariant());
    }

    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(KeyId) || string.IsNullOrWhiteSpace(SecretKey))
        {
            throw new InvalidOperationException(
                "Alpaca API keys are missing: set alpaca.keyId/alpaca.secretKey or APCA_API_KEY_ID/APCA_API_SECRET_KEY.");
        }

        if (DataFeed.Trim().ToLowerInvariant() is not ("iex" or "sip"))
        {
            throw new InvalidOperationException($"alpaca.dataFeed '{DataFeed}' must be 'iex' or 'sip'.");
        }

        CheckUrl(TradingBaseUrlOverride, "alpaca.tradingBaseUrl");
        CheckUrl(DataBaseUrlOverride, "alpaca.dataBaseUrl");

        if (RequestsPerMinute < 1)
        {
            throw new InvalidOperationException("alpaca.requestsPerMinute must be at least 1.");
        }

        if (HttpTimeout <= TimeSpan.Zero)
        {
            throw new InvalidOperationException("alpaca.httpTimeoutSeconds must be positive.");
        }

        if (MaxRetries < 0)
        {
            throw new InvalidOperationException("alpaca.maxRetries cannot be negative.");
        }
    }

    private static void CheckUrl(string? url, string key)
    {
        if (Trimmed(url) is { } value
            && (!Uri.TryCreate(value, UriKind.Absolute, out var parsed)
                || (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps)))
        {
            throw new InvalidOperationException($"{key} '{url}' is not an absolute http(s) URL.");
        }
    }

    private static string? Trimmed(string? url) =>
        string.IsNullOrWhiteSpace(url) ? null : url.Trim().TrimEnd('/');

    /// <summary>https → wss and http → ws, keeping host, port and path.</summary>
    private static string ToWebSocket(string httpUrl) =>
        httpUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "wss://" + httpUrl[8..]
        : httpUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? "ws://" + httpUrl[7..]
        : httpUrl;
}
