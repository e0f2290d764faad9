/*
 * Serves the front-end bundle compiled into the assembly as manifest resources. On first use, Load
 * walks every resource, keeps those under wwwroot, copies each into a byte array and stores it
 * with its content type and entity tag in a frozen, ordinal-keyed map. After that every lookup
 * only reads that shared map. TryServeAsync resolves a request path through Find and answers with
 * the bytes or a 304, while Bytes hands the same content to callers that hold a resource-style
 * name.
 */
using System.Collections.Frozen;
using System.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace Selvedex.Server.Web;

/// <summary>
/// Embedded front-end assets, frozen at startup. The bundle never changes while the process
/// runs, so its entity tags are computed once. No path on disk and nothing read per request.
/// </summary>
internal static class StaticFiles
{
    /// <summary>One embedded file, served from memory.</summary>
    /// <param name="Path">Request path, with a leading slash.</param>
    /// <param name="Bytes">The whole file.</param>
    /// <param name="ContentType">MIME type with its charset.</param>
    /// <param name="ETag">Strong entity tag over the whole file.</param>
    public sealed record Asset(string Path, byte[] Bytes, string ContentType, string ETag);

    /// <summary>
    /// Lazy defers the resource scan until the first lookup, and its default thread-safety mode
    /// runs Load once even when requests arrive together.
    /// </summary>
    private static readonly Lazy<FrozenDictionary<string, Asset>> Assets = new(Load);

    /// <summary>Every embedded asset, keyed by its request path.</summary>
    public static IReadOnlyDictionary<string, Asset> All => Assets.Value;

    /// <summary>
    /// Finds an asset by request path, resolving the conventional defaults: the site root
    /// serves <c>index.html</c>, and the dedicated <c>/login</c> route serves
    /// <c>login.html</c>.
    /// </summary>
    public static Asset? Find(string path)
    {
        // A null or empty path, which Request.Path.Value can give, is treated like the root. Any
        // other path must match a key exactly, including case, because the map is ordinal.
        string key = string.IsNullOrEmpty(path) || path == "/" ? "/index.html"
                   : path == "/login" ? "/login.html"
                   : path;
        return Assets.Value.TryGetValue(key, out Asset? asset) ? asset : null;
    }

    /// <summary>The bytes of one embedded wwwroot file, by its <c>wwwroot/...</c> logical
    /// name; null when it is not embedded. Backs the page templating without a filesystem
    /// dependency.</summary>
    public static byte[]? Bytes(string logicalName)
    {
        // Request paths are forward-slashed; resource paths use the OS separator.
        string path = "/" + logicalName.Replace('\\', '/').TrimStart('/');
        // The folder is stripped so the key matches what PublicPath produced: "wwwroot\app.css"
        // becomes "/wwwroot/app.css" and then "/app.css", while a name given without the folder is
        // looked up as it is.
        if (path.StartsWith("/wwwroot/", StringComparison.Ordinal))
            path = path[("/wwwroot").Length..];
        return Assets.Value.TryGetValue(path, out Asset? asset) ? asset.Bytes : null;
    }

    /// <summary>
    /// Serves an embedded asset if one matches the request path, honouring conditional GET.
    /// Returns <c>false</c> when the path is not one of ours, leaving it for the API.
    /// </summary>
    public static async Task<bool> TryServeAsync(HttpContext http)
    {
        ArgumentNullException.ThrowIfNull(http);

        Asset? asset = Find(http.Request.Path.Value);
        if (asset is null) return false;

        // no-cache, not no-store: the browser must revalidate on every load so a new build reaches it.
        http.Response.Headers.ETag = asset.ETag;
        http.Response.Headers.CacheControl = "no-cache";

        // Both headers are set before this check, so a 304 still carries the tag and the cache
        // policy the browser needs for its next revalidation.
        if (SectionCache.Matches(http.Request, asset.ETag))
        {
            http.Response.StatusCode = StatusCodes.Status304NotModified;
            return true;
        }

        // A HEAD request gets the same headers, including the full length, but no body.
        http.Response.ContentType = asset.ContentType;
        http.Response.ContentLength = asset.Bytes.Length;
        if (!HttpMethods.IsHead(http.Request.Method))
            await http.Response.Body.WriteAsync(asset.Bytes, http.RequestAborted).ConfigureAwait(false);
        return true;
    }

    /// <summary>The content type for a file, by extension. The server sets it per response.</summary>
    public static string ContentTypeOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" or ".htm" => "text/html; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".mjs" or ".js" => "text/javascript; charset=utf-8",
        ".json" or ".map" => "application/json; charset=utf-8",
        ".svg" => "image/svg+xml",
        ".webmanifest" => "application/manifest+json",
        ".png" => "image/png",
        ".jpeg" or ".jpg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".ico" => "image/x-icon",
        ".woff2" => "font/woff2",
        ".woff" => "font/woff",
        ".txt" => "text/plain; charset=utf-8",
        _ => "application/octet-stream",
    };

    /// <summary>
    /// Maps an assembly resource name to its request path, or null for one that is not a
    /// front-end file. Resource names use the OS separator; request paths use slashes and
    /// are identical on every OS, so the bundle resolves the same wherever it runs.
    /// </summary>
    public static string? PublicPath(string resourceName)
    {
        ArgumentNullException.ThrowIfNull(resourceName);

        string n = resourceName.Replace('\\', '/');
        const string prefix = "wwwroot/";
        // Rejects names outside the folder, and also the bare "wwwroot/" name, which would
        // otherwise map to just "/".
        if (!n.StartsWith(prefix, StringComparison.Ordinal) || n.Length <= prefix.Length)
            return null;

        // "wwwroot/index.html" is served at "/index.html".
        return n[(prefix.Length - 1)..];
    }

    private static FrozenDictionary<string, Asset> Load()
    {
        Assembly assembly = typeof(StaticFiles).Assembly;

        var map = new Dictionary<string, Asset>(StringComparer.Ordinal);
        // Resources whose names are outside wwwroot, and any whose stream cannot be opened, are
        // skipped without error, so a missing asset shows up only as a lookup miss.
        foreach (string resource in assembly.GetManifestResourceNames())
        {
            string? path = PublicPath(resource);
            if (path is null) continue;

            using Stream? stream = assembly.GetManifestResourceStream(resource);
            if (stream is null) continue;

            // The whole resource is copied into memory so requests never touch the assembly again,
            // and the array built here is what every response writes.
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            byte[] bytes = copy.ToArray();

            // If two resources map to the same path, this indexer assignment lets the later one
            // replace the earlier one instead of throwing.
            map[path] = new Asset(path, bytes, ContentTypeOf(path), SectionCache.ETagOf(bytes));
        }

        // The frozen copy is built once for fast repeated reads, and it keeps the ordinal comparer
        // so differences in case are never folded together.
        return map.ToFrozenDictionary(StringComparer.Ordinal);
    }
}
