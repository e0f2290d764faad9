using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Selvedex.Alpaca.Rest;

namespace Selvedex.Alpaca.Internal;

/// <summary>
/// The HTTP plumbing both REST clients share: key headers, a client-side request budget,
/// a per-attempt timeout, retries for reads, and Alpaca's error body turned into
/// <see cref="AlpacaApiException"/>.
/// </summary>
internal sealed class AlpacaHttp : IDisposable
{
    private readonly HttpClient _http;
    private readonly AlpacaOptions _options;
    private readonly SemaphoreSlim _budgetGate = new(1, 1);
    private readonly Queue<DateTime> _sent = new();

    public AlpacaHttp(AlpacaOptions options, string baseUrl)
    {
        _options = options;
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            // Each attempt gets its own timeout in SendAsync; the client-wide one would also cover
            // the retries.
            Timeout = Timeout.InfiniteTimeSpan,
        };
        _http.DefaultRequestHeaders.Add("APCA-API-KEY-ID", options.KeyId);
        _http.DefaultRequestHeaders.Add("APCA-API-SECRET-KEY", options.SecretKey);
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>
    /// Sends one request and parses the reply. Returns null for an empty body (204), or for a 404
    /// when <paramref name="notFoundIsNull"/> is set. Only GET is retried: a repeated POST could
    /// place a second order.
    /// </summary>
    public async Task<JsonDocument?> SendAsync(HttpMethod method, string path, byte[]? body, CancellationToken ct,
                                               bool notFoundIsNull = false)
    {
        var attempts = method == HttpMethod.Get ? 1 + Math.Max(0, _options.MaxRetries) : 1;
        for (var attempt = 1; ; attempt++)
        {
            await TakeBudgetAsync(ct).ConfigureAwait(false);

            using var request = new HttpRequestMessage(method, path);
            if (body is not null)
            {
                request.Content = new ByteArrayContent(body);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            }

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(_options.HttpTimeout);

            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(request, timeout.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested
                                       && ex is HttpRequestException or OperationCanceledException)
            {
                // A network failure or this attempt's timeout: retry reads, report the rest.
                if (attempt < attempts)
                {
                    await Task.Delay(Backoff(attempt, null), ct).ConfigureAwait(false);
                    continue;
                }

                throw ex is OperationCanceledException
                    ? new TimeoutException($"Alpaca {method} {path} timed out after {_options.HttpTimeout.TotalSeconds:F0}s.", ex)
                    : ex;
            }

            using (response)
            {
                var status = (int)response.StatusCode;
                var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    return bytes.Length == 0 ? null : JsonDocument.Parse(bytes);
                }

                if (notFoundIsNull && response.StatusCode == HttpStatusCode.NotFound)
                {
                    return null;
                }

                if (attempt < attempts && (status == 429 || status >= 500))
                {
                    await Task.Delay(Backoff(attempt, response.Headers.RetryAfter), ct).ConfigureAwait(false);
                    continue;
                }

                throw new AlpacaApiException(status, $"Alpaca {method} {path} failed: HTTP {status} {ErrorText(bytes)}".TrimEnd());
            }
        }
    }

    /// <summary>
    /// Waits until fewer than <see cref="AlpacaOptions.RequestsPerMinute"/> requests were sent in
    /// the last 60 seconds, then records this one.
    /// </summary>
    private async Task TakeBudgetAsync(CancellationToken ct)
    {
        await _budgetGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var limit = Math.Max(1, _options.RequestsPerMinute);
            while (true)
            {
                var now = DateTime.UtcNow;
                while (_sent.Count > 0 && now - _sent.Peek() >= TimeSpan.FromMinutes(1))
                {
                    _sent.Dequeue();
                }

                if (_sent.Count < limit)
                {
                    _sent.Enqueue(now);
                    return;
                }

                // The oldest request leaves the window first; sleep until then.
                await Task.Delay(_sent.Peek() + TimeSpan.FromMinutes(1) - now, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            _budgetGate.Release();
        }
    }

    /// <summary>Retry-After when the server gave one, else 0.5 s, 1 s, 2 s … capped at 8 s.</summary>
    private static TimeSpan Backoff(int attempt, RetryConditionHeaderValue? retryAfter)
    {
        if (retryAfter?.Delta is { } delta && delta > TimeSpan.Zero)
        {
            return delta;
        }

        if (retryAfter?.Date is { } date && date > DateTimeOffset.UtcNow)
        {
            return date - DateTimeOffset.UtcNow;
        }

        return TimeSpan.FromMilliseconds(Math.Min(8000, 500 * Math.Pow(2, attempt - 1)));
    }

    /// <summary>Alpaca's error body is <c>{"code":…, "message":"…"}</c>; anything else is shown raw, shortened.</summary>
    private static string ErrorText(byte[] body)
    {
        if (body.Length == 0)
        {
            return string.Empty;
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            if (JsonRead.StringOrNull(doc.RootElement, "message") is { Length: > 0 } message)
            {
                return message;
            }
        }
        catch (JsonException)
        {
        }

        var text = System.Text.Encoding.UTF8.GetString(body).Trim();
        return text.Length > 300 ? text[..300] : text;
    }

    public void Dispose()
    {
        _http.Dispose();
        _budgetGate.Dispose();
    }
}
