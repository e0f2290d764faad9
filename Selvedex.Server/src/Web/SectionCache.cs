/*
 * Keeps finished JSON section bodies and their short hash tags in a capped dictionary guarded by
 * one lock, then sends them with conditional-request handling. Get checks freshness under the
 * lock, builds outside it, then stores the result and trims the dictionary. ServeAsync takes Get's
 * pair, sets the tag headers and answers either 304 or the bytes. ETagOf and Matches work on the
 * same quoted hex form, so a tag the client echoes back compares exactly.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace Selvedex.Server.Web;

/// <summary>
/// Short-lived cache for dashboard sections, keyed by a caller-chosen string and returning a
/// content-hash ETag next to the body bytes. Many consumers poll a section and most polls find it
/// unchanged: a fresh hit is served from here (no recompute) and an unchanged body is answered
/// 304 via <see cref="ServeAsync"/> (no body on the wire). The entry is a compact byte[] + ETag,
/// never a live object graph. The cap bounds one-off keys (query strings, filters) that would otherwise
/// accumulate; eviction drops the oldest-built entries.
/// </summary>
internal sealed class SectionCache
{
    private const int MaxEntries = 64;

    private readonly Lock _gate = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    /// <summary>
    /// Returns the cached section while younger than <paramref name="maxAge"/>; otherwise calls
    /// <paramref name="build"/>, stores the result stamped now, and returns it. <paramref name="build"/>
    /// must yield the exact UTF-8 JSON body the route would write inline. One route per key: a hit
    /// reuses whatever the entry was stored with.
    /// </summary>
    public (byte[] Json, string ETag) Get(string key, TimeSpan maxAge, Func<byte[]> build)
    {
        ArgumentNullException.ThrowIfNull(build);
        var now = DateTime.UtcNow;

        lock (_gate)
        {
            // The age is measured from the time read before locking, so an entry exactly maxAge
            // old counts as stale, and a zero or negative maxAge rebuilds on every call.
            if (_entries.TryGetValue(key, out var hit) && now - hit.BuiltUtc < maxAge) return (hit.Json, hit.ETag);
        }

        // Building outside the lock keeps a slow build from blocking other keys. Two concurrent
        // misses on one key both build, and the later store wins. If build throws, nothing is
        // stored.
        var json = build();
        var etag = ETagOf(json);

        lock (_gate)
        {
            // The stamp is the time read before building, so a slow build makes the entry look
            // older than it is.
            _entries[key] = new Entry(json, etag, now);
            if (_entries.Count > MaxEntries)
            {
                // With 65 entries, Count - MaxEntries is 1, so only the oldest-stamped key is
                // removed. The keys are copied to a list first so that removal does not happen
                // while the query is still reading the dictionary.
                foreach (var stale in _entries.OrderBy(x => x.Value.BuiltUtc).Take(_entries.Count - MaxEntries).Select(x => x.Key).ToList())
                    _entries.Remove(stale);
            }
        }

        return (json, etag);
    }

    /// <summary>Content ETag: the first 10 bytes of the SHA-256 of the body, hex, quoted per RFC 9110.</summary>
    public static string ETagOf(ReadOnlySpan<byte> bytes) =>
        "\"" + Convert.ToHexString(SHA256.HashData(bytes).AsSpan(0, 10)).ToLowerInvariant() + "\"";

    /// <summary>True when the request's <c>If-None-Match</c> matches <paramref name="etag"/> (weak comparison, <c>*</c> matches anything, lists allowed).</summary>
    public static bool Matches(HttpRequest request, string etag)
    {
        ArgumentNullException.ThrowIfNull(request);
        foreach (var header in request.Headers.IfNoneMatch)
        {
            if (header is null) continue;
            foreach (var token in header.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Stripping W/ lets W/"ab" match "ab", which makes the comparison weak.
                var candidate = token.StartsWith("W/", StringComparison.Ordinal) ? token[2..] : token;
                if (candidate == "*" || candidate == etag) return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Writes a cached section with the conditional semantics the cheap path needs: ETag out on the
    /// response, <c>no-cache</c> forcing revalidation (fresh-hit build amortisation is the cache's
    /// job, bandwidth is here), 304 with an empty body when the client's copy still matches. Only a
    /// 200 is a 304-candidate; an error document always ships.
    /// </summary>
    public static async Task ServeAsync(HttpContext http, (byte[] Json, string ETag) section, int status = StatusCodes.Status200OK)
    {
        ArgumentNullException.ThrowIfNull(http);
        http.Response.Headers.ETag = section.ETag;
        http.Response.Headers.CacheControl = "no-cache";
        if (status == StatusCodes.Status200OK && Matches(http.Request, section.ETag))
        {
            // The ETag and Cache-Control headers set above stay on the 304, and no body or content
            // type is written.
            http.Response.StatusCode = StatusCodes.Status304NotModified;
            return;
        }

        http.Response.StatusCode = status;
        http.Response.ContentType = "application/json; charset=utf-8";
        http.Response.ContentLength = section.Json.Length;
        await http.Response.Body.WriteAsync(section.Json, http.RequestAborted).ConfigureAwait(false);
    }

    private sealed record Entry(byte[] Json, string ETag, DateTime BuiltUtc);
}
