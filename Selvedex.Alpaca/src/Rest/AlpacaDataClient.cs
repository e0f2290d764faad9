using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using Selvedex.Alpaca.Internal;
using Selvedex.Core.Market;

namespace Selvedex.Alpaca.Rest;

/// <summary>
/// Alpaca Market Data API: historical bars for US equities (<c>/v2/stocks/bars</c>, on the
/// configured feed) and crypto (<c>/v1beta3/crypto/us/bars</c>).
/// </summary>
public sealed class AlpacaDataClient : IDisposable
{
    /// <summary>Alpaca's largest page; bars of every requested symbol share it.</summary>
    private const int PageSize = 10_000;

    private readonly AlpacaHttp _http;
    private readonly string _feed;

    public AlpacaDataClient(AlpacaOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _feed = options.DataFeed.Trim().ToLowerInvariant();
        _http = new AlpacaHttp(options, options.DataBaseUrl);
    }

    /// <summary>
    /// Opens the connection to the data host. The host root answers with some status or other;
    /// only failing to reach it at all is an error.
    /// </summary>
    public async Task WarmupAsync(CancellationToken ct)
    {
        try
        {
            using var _ = await _http.SendAsync(HttpMethod.Get, string.Empty, null, ct).ConfigureAwait(false);
        }
        catch (AlpacaApiException)
        {
            // Reached, which is all a warm-up needs.
        }
        catch (JsonException)
        {
            // Reached; the root is not a JSON endpoint.
        }
    }

    /// <summary>
    /// Bars from <paramref name="start"/> (to <paramref name="end"/>, or now) for each symbol,
    /// oldest first, keeping the most recent <paramref name="limit"/> per symbol. Symbols without
    /// bars are absent from the result; keys match case-insensitively.
    /// </summary>
    public async Task<Dictionary<string, List<Bar>>> GetBarsAsync(
        IReadOnlyList<string> symbols, TimeFrame timeFrame, DateTime start, DateTime? end,
        AssetClass assetClass, int limit, CancellationToken ct)
    {
        var result = new Dictionary<string, List<Bar>>(StringComparer.OrdinalIgnoreCase);
        if (symbols.Count == 0)
        {
            return result;
        }

        var path = assetClass == AssetClass.Crypto ? "v1beta3/crypto/us/bars" : "v2/stocks/bars";
        var query = string.Create(CultureInfo.InvariantCulture,
            $"{path}?symbols={Uri.EscapeDataString(string.Join(',', symbols))}&timeframe={timeFrame.ToAlpaca()}"
            + $"&start={Uri.EscapeDataString(Rfc3339(start))}&limit={PageSize}");
        if (end is { } until)
        {
            query += "&end=" + Uri.EscapeDataString(Rfc3339(until));
        }

        if (assetClass != AssetClass.Crypto)
        {
            query += "&feed=" + Uri.EscapeDataString(_feed) + "&adjustment=raw";
        }

        string? pageToken = null;
        do
        {
            var url = pageToken is null ? query : query + "&page_token=" + Uri.EscapeDataString(pageToken);
            using var doc = await _http.SendAsync(HttpMethod.Get, url, null, ct).ConfigureAwait(false);
            if (doc is null)
            {
                break;
            }

            var root = doc.RootElement;
            if (root.TryGetProperty("bars", out var bars) && bars.ValueKind == JsonValueKind.Object)
            {
                foreach (var series in bars.EnumerateObject())
                {
                    if (series.Value.ValueKind != JsonValueKind.Array)
                    {
                        continue;
                    }

                    if (!result.TryGetValue(series.Name, out var list))
                    {
                        list = new List<Bar>(series.Value.GetArrayLength());
                        result[series.Name] = list;
                    }

                    foreach (var b in series.Value.EnumerateArray())
                    {
                        list.Add(ReadBar(b));
                    }
                }
            }

            pageToken = JsonRead.StringOrNull(root, "next_page_token");
        }
        while (!string.IsNullOrEmpty(pageToken));

        // Pages arrive in time order, so the tail of each list is the most recent bars.
        if (limit > 0)
        {
            foreach (var list in result.Values)
            {
                if (list.Count > limit)
                {
                    list.RemoveRange(0, list.Count - limit);
                }
            }
        }

        return result;
    }

    public void Dispose() => _http.Dispose();

    /// <summary>One bar object: t, o, h, l, c, v, n, vw. REST bars carry no taker split.</summary>
    internal static Bar ReadBar(JsonElement b) => new(
        JsonRead.Timestamp(b, "t"),
        JsonRead.Double(b, "o"),
        JsonRead.Double(b, "h"),
        JsonRead.Double(b, "l"),
        JsonRead.Double(b, "c"),
        JsonRead.Double(b, "v"),
        JsonRead.Double(b, "vw"),
        JsonRead.Int32(b, "n"),
        0);

    private static string Rfc3339(DateTime time) =>
        (time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time)
            .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
}
