/*
 * The only component that makes feed HTTP calls. Each source is fetched with the configured
 * User-Agent after its host's robots.txt has been read (once a day per host); a successful body is
 * written to a cache file named after the source, and a failed, refused or backed-off fetch
 * answers with that cached text marked as not live. Failures grow a per-source backoff: ten
 * minutes doubling per consecutive failure up to six hours, or the server's Retry-After if longer.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Selvedex.Engine.Logging;

namespace Selvedex.Engine.Baskets;

/// <summary>Scarica i feed di contesto con cache su disco, backoff e rispetto di robots.txt.</summary>
public sealed class FeedFetcher : IDisposable
{
    private static readonly TimeSpan BaseBackoff = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromHours(6);
    private static readonly TimeSpan RobotsTtl = TimeSpan.FromHours(24);

    private sealed class SourceState
    {
        public DateTime? LastRequestUtc, LastSuccessUtc, BackoffUntilUtc;
        public int Failures;
        public string LastError = string.Empty;
    }

    private readonly HttpClient _http;
    private readonly string _cacheDir;
    private readonly string _agentToken;
    private readonly Dictionary<string, SourceState> _states = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (bool? Allowed, List<(bool Allow, string Path)> Rules, DateTime CheckedUtc)> _robots =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Lock _gate = new();

    public FeedFetcher(string cacheDir, string userAgent)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(cacheDir);
        _cacheDir = cacheDir;
        Directory.CreateDirectory(cacheDir);
        _http = new HttpClient(new SocketsHttpHandler { AutomaticDecompression = DecompressionMethods.All })
        {
            Timeout = TimeSpan.FromSeconds(30)
        };
        var agent = string.IsNullOrWhiteSpace(userAgent) ? "Selvedex" : userAgent.Trim();
        _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", agent);
        // The product token (before the first '/' or space) is what robots.txt groups name.
        _agentToken = agent.Split('/', ' ')[0];
    }

    /// <summary>
    /// Il testo della fonte: dalla rete (Live = true) o, se la richiesta non si fa o fallisce, dalla
    /// cache (Live = false; null se la cache non c'è).
    /// </summary>
    public async Task<(string? Text, bool Live)> FetchAsync(FeedSource source, DateTime now, CancellationToken ct)
    {
        var state = StateOf(source);
        if (state.BackoffUntilUtc is { } until && now < until)
        {
            return (ReadCache(source), false);
        }

        if (await RobotsAllowedAsync(source.Url, now, ct).ConfigureAwait(false) == false)
        {
            lock (_gate) { state.LastError = "robots.txt non consente la lettura"; }
            return (ReadCache(source), false);
        }

        lock (_gate) { state.LastRequestUtc = now; }
        TimeSpan? retryAfter = null;
        string error;
        try
        {
            using var response = await _http.GetAsync(source.Url, ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                WriteCache(source, text);
                lock (_gate)
                {
                    state.LastSuccessUtc = now;
                    state.Failures = 0;
                    state.BackoffUntilUtc = null;
                    state.LastError = string.Empty;
                }
                return (text, true);
            }
            retryAfter = response.Headers.RetryAfter is { } ra
                ? ra.Delta ?? (ra.Date is { } d ? d.UtcDateTime - now : null)
                : null;
            error = $"HTTP {(int)response.StatusCode}";
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
                                       || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            error = ex is TaskCanceledException ? "timeout" : ex.Message;
        }

        lock (_gate)
        {
            state.Failures++;
            var backoff = BaseBackoff * Math.Pow(2, Math.Min(state.Failures - 1, 10));
            if (backoff > MaxBackoff)
            {
                backoff = MaxBackoff;
            }
            if (retryAfter is { } wait && wait > backoff)
            {
                backoff = wait;
            }
            state.BackoffUntilUtc = now + backoff;
            state.LastError = error;
        }
        Log.Debug($"feed {source.Name}: {error}");
        return (ReadCache(source), false);
    }

    /// <summary>Stato pubblicabile della fonte; il backoff compare solo se ancora in corso.</summary>
    public FeedSourceState State(FeedSource source, DateTime now)
    {
        var s = StateOf(source);
        lock (_gate)
        {
            bool? robots = _robots.TryGetValue(source.Url.Host, out var r) ? r.Allowed is null ? null : Allowed(r.Rules, source.Url) : null;
            return new FeedSourceState(source.Name, source.Kind == "calendar-json" ? "calendar" : source.Kind,
                source.Currency, source.Url.Host, s.LastRequestUtc, s.LastSuccessUtc, s.Failures,
                s.BackoffUntilUtc is { } until && until > now ? until : null, robots, s.LastError);
        }
    }

    public void Dispose() => _http.Dispose();

    private SourceState StateOf(FeedSource source)
    {
        lock (_gate)
        {
            if (!_states.TryGetValue(source.Name, out var s))
            {
                _states[source.Name] = s = new SourceState();
            }
            return s;
        }
    }

    /// <summary>
    /// Reads robots.txt for the host once a day. A missing file (4xx) allows everything; a network
    /// error leaves the answer unknown (null) and the fetch goes ahead.
    /// </summary>
    private async Task<bool?> RobotsAllowedAsync(Uri url, DateTime now, CancellationToken ct)
    {
        lock (_gate)
        {
            if (_robots.TryGetValue(url.Host, out var known) && now - known.CheckedUtc < RobotsTtl)
            {
                return known.Allowed is null ? null : Allowed(known.Rules, url);
            }
        }

        bool? allowed = null;
        var rules = new List<(bool Allow, string Path)>();
        try
        {
            using var response = await _http.GetAsync(new Uri(url, "/robots.txt"), ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                rules = ParseRobots(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                allowed = true;
            }
            else if ((int)response.StatusCode is >= 400 and < 500)
            {
                allowed = true;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
                                       || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            Log.Debug($"robots.txt di {url.Host} non letto: {ex.Message}");
        }

        lock (_gate)
        {
            _robots[url.Host] = (allowed, rules, now);
            return allowed is null ? null : Allowed(rules, url);
        }
    }

    /// <summary>
    /// Rules of the group naming this agent, or else of the "*" group. Consecutive User-agent lines
    /// share one group.
    /// </summary>
    private List<(bool Allow, string Path)> ParseRobots(string text)
    {
        var mine = new List<(bool, string)>();
        var any = new List<(bool, string)>();
        var agents = new List<string>();
        var inRules = false;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Split('#')[0].Trim();
            var colon = line.IndexOf(':');
            if (colon <= 0)
            {
                continue;
            }
            var key = line[..colon].Trim().ToLowerInvariant();
            var value = line[(colon + 1)..].Trim();
            if (key == "user-agent")
            {
                if (inRules)
                {
                    agents.Clear();
                    inRules = false;
                }
                agents.Add(value);
                continue;
            }
            if (key is not ("allow" or "disallow"))
            {
                continue;
            }
            inRules = true;
            if (value.Length == 0)
            {
                continue;
            }
            if (agents.Any(a => a.Equals(_agentToken, StringComparison.OrdinalIgnoreCase)))
            {
                mine.Add((key == "allow", value));
            }
            else if (agents.Contains("*"))
            {
                any.Add((key == "allow", value));
            }
        }
        return mine.Count > 0 ? mine : any;
    }

    /// <summary>The longest matching rule decides (Allow on a tie); no match allows.</summary>
    private static bool Allowed(List<(bool Allow, string Path)> rules, Uri url)
    {
        var path = url.PathAndQuery;
        var best = (Length: -1, Allow: true);
        foreach (var (allow, pattern) in rules)
        {
            var anchored = pattern.EndsWith('$');
            var regex = "^" + Regex.Escape(anchored ? pattern[..^1] : pattern).Replace(@"\*", ".*") + (anchored ? "$" : "");
            if (Regex.IsMatch(path, regex) && (pattern.Length > best.Length || (pattern.Length == best.Length && allow)))
            {
                best = (pattern.Length, allow);
            }
        }
        return best.Allow;
    }

    private string CachePath(FeedSource source) => Path.Combine(_cacheDir, source.CacheName + ".cache");

    private string? ReadCache(FeedSource source)
    {
        try
        {
            var path = CachePath(source);
            return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"cache del feed {source.Name} non leggibile: {ex.Message}");
            return null;
        }
    }

    private void WriteCache(FeedSource source, string text)
    {
        try
        {
            var path = CachePath(source);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"cache del feed {source.Name} non scritta: {ex.Message}");
        }
    }
}
