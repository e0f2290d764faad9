/*
 * Wraps an HttpClient so every call to the broker's public API first waits on a per-quota limiter,
 * carries the key headers and a request id, and runs under its own timeout. SendAsync is the
 * single path: it picks the limiter for the quota, sends, records latency and clock skew, updates
 * the failure counters, and for GET retries network errors and timeouts with growing delays. Stats
 * and ClockSkew read that shared state through Interlocked and Volatile, so they can be called
 * while requests are running. The constructor calls Validate on EtoroOptions first, and the Json
 * helpers read reply fields leniently, returning fallbacks instead of throwing.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using Selvedex.Core.Broker;

namespace Selvedex.Etoro;

/// <summary>
/// Risultato di una singola risposta eToro. Lo stato HTTP resta disponibile al chiamante.
/// </summary>
public sealed record EtoroResponse(HttpStatusCode Status, string Body, DateTimeOffset? ServerTime,
                                    string RequestId)
{
    /// <summary>
    /// Only 2xx counts as success, so 204 is true while a 302 or 404 is false.
    /// </summary>
    public bool IsSuccess => (int)Status is >= 200 and < 300;
}

public sealed record ApiError(DateTime Utc, string Message);

public sealed record EtoroHttpStats(double LastLatencyMs, double AverageLatencyMs, long Requests,
                                     long Failures, int ConsecutiveFailures, ApiError? LastError,
                                     IReadOnlyList<QuotaUsage> Quotas)
{
    /// <summary>
    /// NaN latencies mean nothing has been measured yet, unlike a real zero.
    /// </summary>
    public static readonly EtoroHttpStats Empty = new(double.NaN, double.NaN, 0, 0, 0, null,
                                                      Array.Empty<QuotaUsage>());
}

public enum EtoroQuota
{
    MarketData,
    Trading,
    Portfolio,
    Lookup,
    Costs,
    Eligibility,
    Default,
}

// ---------------------------------------------------------------------------
// Il client HTTP che collega la configurazione esterna alla libreria eToro.
// Ogni richiesta passa dal limitatore della propria quota, porta gli header di autenticazione e
// viene ritentata solo se è una GET.
// ---------------------------------------------------------------------------
public sealed class EtoroHttp : IDisposable
{
    private readonly HttpClient _client;
    private readonly EtoroOptions _options;
    private readonly Dictionary<EtoroQuota, RateLimiter> _limiters;
    private readonly LatencyWindow _latency = new(TimeSpan.FromMinutes(1));

    /// <summary>
    /// The skew is kept as raw ticks so Volatile can read and write it as one long across threads;
    /// a positive value means the server clock is ahead.
    /// </summary>
    private long _skewTicks;
    private long _requests, _failures;
    private int _consecutiveFailures;
    private ApiError? _lastError;

    public EtoroHttp(EtoroOptions options, HttpMessageHandler? handler = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Validate throws on bad settings and rewrites Environment in trimmed lower case, so it
        // must run before the options are used.
        options.Validate();
        _options = options;
        _client = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: true);
        _client.BaseAddress = new Uri(options.BaseUrl.TrimEnd('/') + "/");
        // The client timeout is turned off because each attempt sets its own timeout through a
        // linked token source; a client-wide timeout would race with it.
        _client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
        _client.DefaultRequestHeaders.UserAgent.ParseAdd(options.UserAgent);
        _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // The key headers are added only when both keys are non-empty, so requests without keys go
        // out with no key headers at all.
        if (options.HasKeys)
        {
            _client.DefaultRequestHeaders.Add("x-api-key", options.ApiKey);
            _client.DefaultRequestHeaders.Add("x-user-key", options.UserKey);
        }
        // Each quota gets its own limiter, built from a count, a 60-second span and a label, so
        // heavy use of one quota does not hold back the others.
        _limiters = new Dictionary<EtoroQuota, RateLimiter>
        {
            [EtoroQuota.MarketData]  = new(110, TimeSpan.FromSeconds(60), "market-data"),
            [EtoroQuota.Trading]     = new(18, TimeSpan.FromSeconds(60), "trading"),
            [EtoroQuota.Portfolio]   = new(55, TimeSpan.FromSeconds(60), "portfolio"),
            [EtoroQuota.Lookup]      = new(55, TimeSpan.FromSeconds(60), "lookup"),
            [EtoroQuota.Costs]       = new(18, TimeSpan.FromSeconds(60), "costs"),
            [EtoroQuota.Eligibility] = new(18, TimeSpan.FromSeconds(60), "eligibility"),
            [EtoroQuota.Default]     = new(55, TimeSpan.FromSeconds(60), "default"),
        };
    }

    public Action<string, Exception?>? OnLog { get; set; }

    /// <summary>Stima dello scarto fra il clock eToro e quello locale, ricavata dall'header Date.</summary>
    public TimeSpan ClockSkew => TimeSpan.FromTicks(Volatile.Read(in _skewTicks));

    public int Used(EtoroQuota quota) => _limiters[quota].Used;

    public EtoroHttpStats Stats()
    {
        var last = _latency.Last; var avg = _latency.Average();
        // Each counter is read on its own, so one snapshot can mix values taken a moment apart.
        var r = Interlocked.Read(in _requests); var f = Interlocked.Read(in _failures);
        var c = Volatile.Read(in _consecutiveFailures); var e = Volatile.Read(in _lastError);
        var q = new List<QuotaUsage>();
        q.AddRange(_limiters.Values.Select(l => l.Usage()));
        return new EtoroHttpStats(last, avg, r, f, c, e, q.AsReadOnly());
    }

    /// <summary>
    /// Every failure raises both counters, and only a successful status in SendAsync sets the
    /// consecutive count back to zero.
    /// </summary>
    private void Failed(string message)
    {
        Interlocked.Increment(ref _failures);
        Interlocked.Increment(ref _consecutiveFailures);
        Volatile.Write(ref _lastError, new ApiError(DateTime.UtcNow, message));
    }

    /// <summary>
    /// Invia una richiesta rispettando la quota indicata. Solo le GET vengono ritentate, su errori di
    /// rete o timeout, fino a <paramref name="retries"/> volte con backoff esponenziale.
    /// </summary>
    public async Task<EtoroResponse> SendAsync(HttpMethod method, string path, string? jsonBody,
                                               EtoroQuota quota, CancellationToken ct,
                                               string? requestId = null, int retries = 2)
    {
        var limiter = _limiters[quota];
        // The id is chosen once, outside the loop, so all retries of one call share the same
        // x-request-id.
        var id = requestId ?? Guid.NewGuid().ToString("N");
        for (int attempt = 0; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            // The limiter is awaited again on every attempt, so retries also use up the quota.
            await limiter.WaitAsync(ct).ConfigureAwait(false);
            Interlocked.Increment(ref _requests);
            // A new message is built on each pass because an HttpRequestMessage cannot be sent
            // twice; a leading slash is dropped so the path stays relative to BaseAddress.
            using var req = new HttpRequestMessage(method, path.StartsWith('/') ? path[1..] : path);
            req.Headers.TryAddWithoutValidation("x-request-id", id);
            if (jsonBody is not null)
                req.Content = new StringContent(jsonBody, System.Text.Encoding.UTF8, "application/json");
            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The timeout covers both the send and the reading of the body, since both use
                // cts.Token.
                cts.CancelAfter(TimeSpan.FromSeconds(_options.RequestTimeoutSeconds));
                using var res = await _client.SendAsync(req, cts.Token).ConfigureAwait(false);
                // Latency is measured up to the arrival of the headers, before the body is read.
                _latency.Add(System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds);
                string body = await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                // La data del server fornisce la stima dello scarto fra i due orologi.
                if (res.Headers.Date is { } d)
                    Volatile.Write(ref _skewTicks, (d.UtcDateTime - DateTime.UtcNow).Ticks);
                // Other 4xx replies neither count as failures nor reset the streak; 5xx and 408
                // count as failures but are still returned, not retried.
                if (res.IsSuccessStatusCode)
                    Volatile.Write(ref _consecutiveFailures, 0);
                else if ((int)res.StatusCode >= 500 || res.StatusCode == HttpStatusCode.RequestTimeout)
                    Failed($"{(int)res.StatusCode}");
                return new EtoroResponse(res.StatusCode,
                                         body, res.Headers.Date?.UtcDateTime is { } t
                                                   ? new DateTimeOffset(t) : null,
                                         id);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested && attempt < retries
                                                     && method == HttpMethod.Get)
            {
                // This is reached only when the per-attempt timeout fired and not the caller's
                // token, the method is GET and attempts remain; the loop then waits and tries
                // again.
                Failed("timeout di rete");
            }
            catch (HttpRequestException ex) when (attempt < retries && method == HttpMethod.Get)
            {
                Failed(ex.Message);
            }
            catch (Exception ex)
            {
                // Everything else is recorded and rethrown: caller cancellation, non-GET failures,
                // and a timeout or network error on the last allowed attempt.
                Failed(ex.Message);
                throw;
            }
            // The backoff doubles per attempt: with retries = 2 there are at most three sends,
            // with waits of 250 ms and then 500 ms.
            await Task.Delay((int)(250 * Math.Pow(2, attempt)), ct).ConfigureAwait(false);
        }
    }

    /// <summary>Data yyyy-MM-dd in UTC, formato usato per i parametri di data.</summary>
    public static string FormatDate(DateTime utc) =>
        utc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Because disposeHandler is true, a handler passed in is disposed together with the client.
    /// </summary>
    public void Dispose() => _client.Dispose();
}

/// <summary>
/// Configurazione eToro come opzioni tipizzate. Le chiavi non hanno default.
/// </summary>
public sealed class EtoroOptions
{
    public const string DefaultBaseUrl = "https://public-api.etoro.com";

    public string Environment { get; set; } = "demo";
    public string ApiKey { get; set; } = string.Empty;
    public string UserKey { get; set; } = string.Empty;
    public string BaseUrl { get; set; } = DefaultBaseUrl;
    public int RequestTimeoutSeconds { get; set; } = 20;
    public int FillTimeoutSeconds { get; set; } = 5;

    /// <summary>User-Agent inviato con ogni richiesta.</summary>
    public string UserAgent { get; set; } = "Selvedex/4.0 (+correlation baskets; contact: operator)";

    /// <summary>
    /// Any value other than "real" counts as demo, even before Validate has normalised it.
    /// </summary>
    public bool IsDemo => !Environment.Trim().Equals("real", StringComparison.OrdinalIgnoreCase);
    public bool HasKeys => ApiKey.Length > 0 && UserKey.Length > 0;

    public void Validate()
    {
        var env = Environment.Trim().ToLowerInvariant();
        if (env is not ("demo" or "real"))
            throw new InvalidOperationException("etoro.environment deve essere 'demo' oppure 'real'.");
        Environment = env;
        // BaseUrl must be an absolute https URL; a plain http address fails here.
        if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("etoro.baseUrl deve essere un URL https assoluto.");
        if (RequestTimeoutSeconds is < 3 or > 120)
            throw new InvalidOperationException("etoro.requestTimeoutSeconds deve essere fra 3 e 120.");
        if (FillTimeoutSeconds is < 1 or > 60)
            throw new InvalidOperationException("etoro.fillTimeoutSeconds deve essere fra 1 e 60.");
    }
}

/// <summary>Lettura difensiva dei documenti JSON eToro.</summary>
internal static class Json
{
    /// <summary>
    /// An exact name match is tried first, then the first property whose name matches ignoring
    /// case; anything that is not an object gives false.
    /// </summary>
    public static bool TryGet(System.Text.Json.JsonElement e, string name,
                              out System.Text.Json.JsonElement value)
    {
        value = default;
        if (e.ValueKind != System.Text.Json.JsonValueKind.Object) return false;
        if (e.TryGetProperty(name, out value)) return true;
        foreach (var p in e.EnumerateObject())
            if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) { value = p.Value; return true; }
        return false;
    }

    /// <summary>
    /// A JSON number is read directly, and a string such as "1.5" is parsed with the invariant
    /// culture; "1,5" or a missing field returns the fallback.
    /// </summary>
    public static double Double(System.Text.Json.JsonElement e, string name, double fallback = 0) =>
        TryGet(e, name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number ? v.GetDouble()
        : TryGet(e, name, out v) && v.ValueKind == System.Text.Json.JsonValueKind.String
          && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d
        : fallback;

    /// <summary>
    /// A number with a fraction is truncated, so 12.9 gives 12, while the string "12.9" fails the
    /// integer parse and gives the fallback.
    /// </summary>
    public static long Long(System.Text.Json.JsonElement e, string name, long fallback = 0) =>
        TryGet(e, name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number
            ? (v.TryGetInt64(out var i) ? i : (long)v.GetDouble())
        : TryGet(e, name, out v) && v.ValueKind == System.Text.Json.JsonValueKind.String
          && long.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l
        : fallback;

    /// <summary>
    /// The long result is narrowed to int by a cast.
    /// </summary>
    public static int Int(System.Text.Json.JsonElement e, string name, int fallback = 0) =>
        (int)Long(e, name, fallback);

    /// <summary>
    /// Only the string "true" in any casing reads as true, so any other string gives false rather
    /// than the fallback; numbers give the fallback.
    /// </summary>
    public static bool Bool(System.Text.Json.JsonElement e, string name, bool fallback = false) =>
        !TryGet(e, name, out var v) ? fallback
        : v.ValueKind == System.Text.Json.JsonValueKind.True ? true
        : v.ValueKind == System.Text.Json.JsonValueKind.False ? false
        : v.ValueKind == System.Text.Json.JsonValueKind.String
            ? (v.GetString() ?? "").Equals("true", StringComparison.OrdinalIgnoreCase) : fallback;

    /// <summary>
    /// Numbers keep their raw text, so 1.50 stays "1.50"; JSON null, objects and arrays give the
    /// fallback.
    /// </summary>
    public static string String(System.Text.Json.JsonElement e, string name, string fallback = "") =>
        !TryGet(e, name, out var v) ? fallback
        : v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() ?? fallback
        : v.ValueKind == System.Text.Json.JsonValueKind.Number ? v.GetRawText()
        : v.ValueKind == System.Text.Json.JsonValueKind.True ? "true"
        : v.ValueKind == System.Text.Json.JsonValueKind.False ? "false" : fallback;

    /// <summary>
    /// A value without an offset is taken as UTC, one with an offset is shifted to UTC, and a
    /// missing or unparsable value gives default(DateTime).
    /// </summary>
    public static DateTime Time(System.Text.Json.JsonElement e, string name) =>
        DateTime.TryParse(String(e, name), CultureInfo.InvariantCulture,
                          DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
            ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : default;

    /// <summary>
    /// A missing or non-array field returns a default enumerator instead of throwing.
    /// </summary>
    public static System.Text.Json.JsonElement.ArrayEnumerator Array(System.Text.Json.JsonElement e,
                                                                     string name)
    {
        if (!TryGet(e, name, out var v) || v.ValueKind != System.Text.Json.JsonValueKind.Array)
            return default;
        return v.EnumerateArray();
    }
}
