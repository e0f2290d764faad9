/*
 * Runs the bot's web interface inside the same process on Kestrel. Build sets up logging, the
 * listening address and the snapshot hub that feeds live frames, derives the session cookie value
 * from the password, then installs two middlewares in order: RequestGuard checks host, origin and
 * content type, then Auth checks the cookie or a Bearer token. Wrong passwords from the login form
 * and from Bearer headers go through one shared AuthBackoff. Most read endpoints build their JSON
 * through a SectionCache keyed by versions or timestamps, so repeated polls reuse bytes. History
 * endpoints load orders and positions, filter them by query, and answer as JSON or CSV.
 */
using System.Buffers.Text;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Selvedex.Engine;
using Selvedex.Engine.Logging;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;

namespace Selvedex.Server.Web;

/// <summary>
/// L'interfaccia web di Selvedex, in-process: niente Python, niente bridge.
/// ASP.NET Core integrato sullo stesso host del motore; il browser parla solo con
/// Selvedex, mai con eToro.
/// </summary>
public static class WebHost
{
    /// <summary>
    /// Name of the environment variable that Port reads on every access; nothing is cached.
    /// </summary>
    public const string PortVariable = "SELVEDEX_WEB_PORT";
    public const string CookieName = "selvedex_session";
    /// <summary>
    /// Used whenever the variable is missing, not an integer, or outside 1..65535.
    /// </summary>
    public const int DefaultPort = 8080;
    // Senza una password si risponde solo a localhost; un ascolto su tutte le
    // interfacce vuole un argomento esplicito.
    public const string ListenAllFlag = "--listen-all";

    /// <summary>
    /// Il segnaposto della pagina di login dove va il messaggio di errore.
    /// </summary>
    public const string LoginErrorPlaceholder = "<!--login-error-->";

    public static int Port
    {
        get
        {
            var raw = Environment.GetEnvironmentVariable(PortVariable);
            // Invariant culture and NumberStyles.Integer accept surrounding spaces and a sign.
            // "9000" gives 9000, while "0", "-1", "70000" and "abc" all fall back to 8080.
            return int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var p) && p is > 0 and < 65536
                ? p
                : DefaultPort;
        }
    }

    /// <summary>
    /// L'ascolto sulle interfacce vere: ha una password <b>e</b> è in un
    /// contenitore, oppure l'argomento esplicito. Senza password non sta mai sulla
    /// rete, in nessun caso.
    /// </summary>
    public static bool ListensOnTheNetwork(bool passwordSet, bool inContainer, bool listenAllFlag) =>
        passwordSet && (inContainer || listenAllFlag);

    /// <summary>
    /// Il cookie di sessione: un HMAC derivato dalla password e dal segreto del
    /// server (<see cref="SessionKey"/>), mai la password stessa.
    /// </summary>
    public static string SessionValue(ReadOnlySpan<byte> serverSecret, string password)
    {
        // A null password throws. An empty one would still produce a value, but Build only calls
        // this when the password is non-empty.
        ArgumentNullException.ThrowIfNull(password);
        // Fixed prefix at the start of the hashed input, so this SHA-256 differs from any other
        // hash taken over the same secret and password.
        var prefix = "selvedex/cookie/v2"u8;
        var utf8 = Encoding.UTF8.GetBytes(password);
        // The buffer is sized exactly for prefix, then server secret, then UTF-8 password, copied
        // in that order by the next three lines.
        var input = new byte[prefix.Length + serverSecret.Length + utf8.Length];
        prefix.CopyTo(input);
        serverSecret.CopyTo(input.AsSpan(prefix.Length));
        utf8.CopyTo(input.AsSpan(prefix.Length + serverSecret.Length));

        // The SHA-256 of the concatenation becomes the HMAC key. The same secret and password
        // always give the same cookie, and changing either one invalidates every cookie already
        // issued.
        var hmacKey = SHA256.HashData(input);  // valore intermedio e segreto
        // HMAC-SHA256 of the constant "session" under that key. This 32-byte tag is all the cookie
        // carries.
        var value = HMACSHA256.HashData(hmacKey, "session"u8);
        // I valori da cui il cookie si deriva non devono restare nella memoria del server.
        CryptographicOperations.ZeroMemory(input);
        CryptographicOperations.ZeroMemory(utf8);
        CryptographicOperations.ZeroMemory(hmacKey);
        // 32 bytes in unpadded Base64Url give a 43-character string that needs no escaping in a
        // cookie.
        return Base64Url.EncodeToString(value);
    }

    /// <summary>
    /// listenAll binds every interface. Otherwise, port 0 asks the OS for a free loopback port and
    /// any other port binds localhost only.
    /// </summary>
    public static WebApplication Build(WebContext ctx, int port, string password, bool listenAll)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        // The slim builder sets up less than the full default host. Anything else this app needs
        // is configured explicitly below.
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ApplicationName = "Selvedex" });
        // Il logging di ASP.NET Core (richieste, connessioni) confluisce nel registro di Selvedex.
        builder.Logging.ClearProviders();
        builder.Logging.AddProvider(new LogBridgeProvider());
        builder.WebHost.ConfigureKestrel(o =>
        {
            // Drops the Server response header so replies do not name the web server.
            o.AddServerHeader = false;
            // listenAll is checked first, so a listen-all request with port 0 binds any free port
            // on every interface.
            if (listenAll) o.ListenAnyIP(port);
            else if (port == 0) o.Listen(IPAddress.Loopback, 0);   // porta assegnata: test automatizzati
            else o.ListenLocalhost(port);
        });

        var app = builder.Build();

        // Il TickWriter legge il numero degli iscritti dall'hub, creato subito dopo.
        SnapshotHub? hubRef = null;
        // The writer needs the subscriber count, but the hub needs writer.Build, so the lambda
        // reads hubRef through a captured variable. Until the next two lines assign it, the count
        // reads as 0.
        var writer = new TickWriter(ctx, () => hubRef?.Subscribers ?? 0);
        var hub = new SnapshotHub(writer.Build);
        hubRef = hub;
        // Publishes the hub on the shared context for code that holds ctx rather than this
        // method's locals.
        ctx.Hub = hub;
        // The hub starts producing frames only once the server has actually started, not at build
        // time.
        app.Lifetime.ApplicationStarted.Register(hub.Start);
        app.Lifetime.ApplicationStopping.Register(() => hub.DisposeAsync().AsTask());

        // In modalità dimostrativa il registro si alimenta dal campione.
        if (ctx.Read is SampleReadModel sample)
            SampleLogFeeder.Start(ctx.Log, sample, app.Lifetime.ApplicationStopping);

        // Il segreto del server e il valore del cookie: il valore si deriva dal segreto
        // (HMAC), non è mai custodito da nessuna parte.
        var session = string.Empty;
        // With no password, session stays empty and Auth lets every request through. In that case
        // RequestGuard's localhost rule is the only gate.
        if (password.Length > 0)
        {
            // The server secret lives in the directory that holds the config file.
            // GetDirectoryName returns null for a root path, which becomes ".". A non-null
            // keyNotice is logged as a warning below.
            var secret = SessionKey.LoadOrCreate(Path.GetDirectoryName(Path.GetFullPath(ctx.ConfigPath)) ?? ".", out var keyNotice);
            session = SessionValue(secret, password);
            // Only the derived session string is kept. The secret bytes are wiped as soon as the
            // HMAC is computed.
            CryptographicOperations.ZeroMemory(secret);
            if (keyNotice != null) Log.Warn($"sessioni dell'interfaccia: {keyNotice}");
        }

        // A single AuthBackoff instance is shared by Auth (Bearer tokens) and the login form, so
        // wrong guesses through either path count against the same client key.
        var backoff = new AuthBackoff();
        // RequestGuard runs before Auth. Foreign hosts and cross-origin writes are refused before
        // any cookie or password check, and before any attempt is counted by the backoff.
        app.Use(RequestGuard(hasPassword: password.Length > 0));
        app.Use(Auth(password, session, backoff));

        // The static catch-all route has the lowest routing precedence, so the specific login, API
        // and settings routes win whatever order they are mapped in.
        MapLogin(app, password, session, backoff);
        MapApi(app, ctx, hub);
        SettingsApi.Map(app, ctx);
        MapStatic(app);

        return app;
    }

    // --- autenticazione -------------------------------------------------------

    internal static bool IsPublic(string path) =>
        path == "/login" || path == "/logout" ||
        path == "/api/health" ||           // Docker healthcheck
        path == "/icon.svg" || path == "/manifest.webmanifest" ||
        path.StartsWith("/css/", StringComparison.Ordinal) ||
        path.StartsWith("/img/", StringComparison.Ordinal);

    private static Func<HttpContext, RequestDelegate, Task> Auth(string password, string session, AuthBackoff backoff) =>
        async (http, next) =>
        {
            // An empty request path has a null Value and is treated as "/".
            var path = http.Request.Path.Value ?? "/";
            // When no password is configured, authentication is off for every path. Otherwise only
            // the paths IsPublic accepts pass without credentials.
            if (password.Length == 0 || IsPublic(path))   // assets, login e health sempre liberi
            {
                await next(http).ConfigureAwait(false);
                return;
            }
            // Reaching here means a password is set, so session holds the derived value. An empty
            // cookie is rejected before the constant-time comparison.
            if (http.Request.Cookies.TryGetValue(CookieName, out var cookie) && cookie.Length > 0 && ConstantTimeEquals(cookie, session))
            {
                await next(http).ConfigureAwait(false);
                return;
            }

            // Il token usato come password via Bearer ha lo stesso freno
            // dei tentativi errati da browser.
            var auth = http.Request.Headers.Authorization.ToString();
            // Needs the exact, case-sensitive "Bearer " prefix. "Bearer  abc " yields "abc";
            // "Bearer " alone, "Bearer    " and "bearer abc" all yield null and skip the backoff.
            var bearer = auth is { Length: > 7 } && auth.StartsWith("Bearer ", StringComparison.Ordinal)
                ? auth[7..].Trim() is { Length: > 0 } t ? t : null
                : null;
            if (bearer != null)
            {
                // The client key comes from the remote IP, and the token comparison is handed to
                // AuthBackoff as a callback. The verdict and the wait come back from the backoff.
                var verdict = backoff.Check(AuthBackoff.ClientKey(http.Connection.RemoteIpAddress),
                    () => ConstantTimeEquals(bearer, password), out var bearerWait);
                if (verdict == AuthVerdict.Ok)
                {
                    await next(http).ConfigureAwait(false);
                    return;
                }
                // Blocked answers 429 with Retry-After, and the request never reaches the 401
                // below.
                if (verdict == AuthVerdict.Blocked)
                {
                    await TooManyAsync(http, path, bearerWait).ConfigureAwait(false);
                    return;
                }
                // A wrong token waits out the returned delay before the 401 or redirect. If the
                // client disconnects, the delay throws OperationCanceledException out of the
                // middleware.
                await WaitOutAsync(bearerWait, http.RequestAborted).ConfigureAwait(false);
            }

            // Requests with no credentials reach here without any delay. API paths get a JSON 401,
            // pages get a 302 to the login page.
            if (path.StartsWith("/api/", StringComparison.Ordinal))
            {
                http.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await Text(http, Json.Result(false, "accesso richiesto: password mancante o errata"), "application/json").ConfigureAwait(false);
            }
            else
            {
                http.Response.Redirect("/login");
            }
        };

    /// <summary>
    /// Il ritardo di ogni tentativo di login errato.
    /// </summary>
    public static readonly TimeSpan FailedLoginDelay = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Il margine aggiunto a ogni attesa di <see cref="WaitOutAsync"/>.
    /// </summary>
    private static readonly TimeSpan TimerSlack = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// Compared with the Host header's host part, ignoring case and port. HostString keeps the
    /// brackets around IPv6 literals, hence "[::1]". "LOCALHOST:8080" is accepted, but the
    /// machine's own LAN address is not.
    /// </summary>
    private static readonly string[] LocalHosts = ["localhost", "127.0.0.1", "[::1]"];

    /// <summary>
    /// The delay always lasts the slack longer than the wait reported to the client. A 1 s wait
    /// sleeps 1.05 s, so a retry made after the reported time falls outside the brake.
    /// </summary>
    private static Task WaitOutAsync(TimeSpan wait, System.Threading.CancellationToken ct) =>
        Task.Delay(wait + TimerSlack, ct);

    /// <summary>
    /// 429 con l'attesa restante nell'intestazione <c>Retry-After</c>.
    /// Su /api/… il JSON dice già la stessa cosa, ma su una pagina si risponde
    /// con HTML: senza intestazione il browser non ha dove guardare.
    /// </summary>
    private static async Task TooManyAsync(HttpContext http, string path, TimeSpan wait)
    {
        // Rounded up to whole seconds, minimum 1. 2.3 s gives 3, while 0.2 s, zero and negative
        // waits all give 1.
        var seconds = Math.Max(1, (int)Math.Ceiling(wait.TotalSeconds));
        http.Response.StatusCode = StatusCodes.Status429TooManyRequests;
        // Invariant culture keeps the header value as plain ASCII digits.
        http.Response.Headers.RetryAfter = seconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Login passes "/login" here, so both a blocked form post and a blocked Bearer request on
        // a page get the login page with the message.
        if (path.StartsWith("/api/", StringComparison.Ordinal))
            await Text(http, Json.Result(false, $"troppi tentativi con una password errata da questo indirizzo: riprova fra {seconds} s"), "application/json").ConfigureAwait(false);
        else
            await Text(http, LoginPageWithError($"Troppi tentativi con una password errata: riprova fra {seconds} secondi."), "text/html; charset=utf-8").ConfigureAwait(false);
    }

    // --- tutela delle richieste e provenienza ---------------------------------

    /// <summary>
    /// Le tutele che stanno <b>prima del cookie di sessione</b>:
    ///
    /// <para>
    /// <b>DNS rebinding</b>. Senza password il server risponde solo a
    /// richieste rivolte a localhost: un host diverso vuol dire che qualcuno
    /// sta passando per noi.
    /// </para>
    ///
    /// <para>
    /// <b>Sec-Fetch-Site / Origin</b>: ogni modifica si accetta solo senza
    /// provenienza dichiarata o dalla stessa origine.
    /// </para>
    ///
    /// <para>
    /// Il tipo va verificato a parte: l'API vuole application/json e
    /// nient'altro; la pagina di login resta su un modulo di form vero.
    /// </para>
    /// </summary>
    private static Func<HttpContext, RequestDelegate, Task> RequestGuard(bool hasPassword) =>
        async (http, next) =>
        {
            var request = http.Request;
            var path = request.Path.Value ?? "/";
            // This flag picks JSON or plain-text refusals and decides whether the Content-Type
            // rule applies.
            var api = path.StartsWith("/api/", StringComparison.Ordinal);

            if (!hasPassword)
            {
                // With no password, any Host other than the three loopback names gets a 403 before
                // authentication, static files or login are considered.
                if (!LocalHosts.Contains(request.Host.Host, StringComparer.OrdinalIgnoreCase))
                {
                    await RefuseAsync(http, StatusCodes.Status403Forbidden, api, "richiesta rifiutata: senza password il server risponde solo a localhost").ConfigureAwait(false);
                    return;
                }
            }

            // Only state-changing methods get the origin and content-type checks. GET, HEAD and
            // OPTIONS pass straight on.
            if (!HttpMethods.IsGet(request.Method) && !HttpMethods.IsHead(request.Method) && !HttpMethods.IsOptions(request.Method))
            {
                // Login e logout non controllano Sec-Fetch-Site, soltanto Origin.
                var fromElsewhere = FromElsewhere(request, checkFetchSite: path is not ("/login" or "/logout"));
                if (fromElsewhere != null)
                {
                    await RefuseAsync(http, StatusCodes.Status403Forbidden, api, $"richiesta rifiutata: {fromElsewhere}").ConfigureAwait(false);
                    return;
                }
                // Solo l'API vuole JSON: il login resta un modulo di form.
                if (api && !IsJson(request.ContentType))
                {
                    await RefuseAsync(http, StatusCodes.Status415UnsupportedMediaType, api, "richiesta rifiutata: chi cambia qualcosa manda Content-Type: application/json").ConfigureAwait(false);
                    return;
                }
            }
            // Reached only when no rule refused the request. The response is still untouched.
            await next(http).ConfigureAwait(false);
        };

    /// <summary>
    /// Perché una richiesta va rifiutata come proveniente da un'altra origine, o
    /// <c>null</c> se non lo dichiara. La regola si decide qui sui soli
    /// header, senza montare Kestrel né un cookie di sessione.
    /// </summary>
    internal static string? FromElsewhere(HttpRequest request, bool checkFetchSite)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (checkFetchSite)
        {
            // An absent or empty header, "same-origin" and "none" (a navigation the user started)
            // are accepted. "same-site" and "cross-site" are refused.
            var site = request.Headers["Sec-Fetch-Site"].ToString().Trim();
            if (site is { Length: > 0 }
                && !site.Equals("same-origin", StringComparison.OrdinalIgnoreCase)
                && !site.Equals("none", StringComparison.OrdinalIgnoreCase))
                return $"arriva da un'altra origine (Sec-Fetch-Site: {site})";
        }
        // No Origin header means nothing to refuse. A present one must pass SameHost, and a
        // literal "null" Origin fails URI parsing and is refused.
        var origin = request.Headers.Origin.ToString().Trim();
        return origin is { Length: > 0 } && !SameHost(origin, request) ? $"arriva da un'altra origine ({origin})" : null;
    }

    // Conta solo il tipo, senza parametri come charset.
    private static bool IsJson(string? contentType) =>
        (contentType ?? string.Empty).Split(';')[0].Trim().Equals("application/json", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// L'host nell'URL di <c>origin</c> è quello con cui il browser ha raggiunto
    /// la pagina, e va riscontrato con l'host della richiesta o con
    /// <c>X-Forwarded-Host</c>.
    /// </summary>
    internal static bool SameHost(string origin, HttpRequest request)
    {
        // Either the Host header or the first X-Forwarded-Host entry matching the Origin is
        // enough. Only http and https origins can match.
        ArgumentNullException.ThrowIfNull(request);
        // Un Origin malformato non è «uno diverso»: non è nessuno che possa essere riscontrato, e va via.
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var fromBrowser) || fromBrowser.Scheme is not ("http" or "https")) return false;
        // HostString, non il valore grezzo: l'URL lo serializza come «[::1]:8080» e
        // sull'header come «[::1]» o «::1» a seconda di chi lo manda, e i due vanno visti come lo stesso host.
        var proxied = request.Headers["X-Forwarded-Host"].ToString().Split(',')[0].Trim();
        return new[] { request.Host.Value ?? string.Empty, proxied }.Any(candidate =>
        {
            // An absent X-Forwarded-Host, or an empty Host, is skipped rather than compared.
            if (candidate.Length == 0) return false;
            var h = new HostString(candidate);
            return h.Host.Equals(fromBrowser.Host, StringComparison.OrdinalIgnoreCase) && (!h.Port.HasValue || h.Port.Value == fromBrowser.Port);
        });
    }

    /// <summary>
    /// The status is set before the body is written. Once the body starts, the status can no longer
    /// change.
    /// </summary>
    private static Task RefuseAsync(HttpContext http, int status, bool api, string message)
    {
        http.Response.StatusCode = status;
        return api ? Text(http, Json.Result(false, message), "application/json") : Text(http, message, "text/plain; charset=utf-8");
    }

    /// <summary>
    /// Hashing both sides to 32 bytes gives FixedTimeEquals equal lengths. The comparison time then
    /// depends neither on the length of the guess nor on where it first differs.
    /// </summary>
    private static bool ConstantTimeEquals(string a, string b)
    {
        var ab = SHA256.HashData(Encoding.UTF8.GetBytes(a));
        var bb = SHA256.HashData(Encoding.UTF8.GetBytes(b));
        return CryptographicOperations.FixedTimeEquals(ab, bb);
    }

    private static void MapLogin(WebApplication app, string password, string session, AuthBackoff backoff)
    {
        // Il login accetta un modulo HTML vero o un corpo JSON.
        app.MapPost("/login", async http =>
        {
            // Form keys are compared ignoring case. A JSON body is read by Json.BodyAsync into the
            // same kind of dictionary.
            var form = await FormOrJsonAsync(http).ConfigureAwait(false);
            // A non-empty "password" field wins, otherwise "token" is used, and the result is
            // trimmed. password "" with token " abc " gives "abc".
            var given = (form.GetValueOrDefault("password") is { Length: > 0 } p ? p : form.GetValueOrDefault("token") ?? string.Empty).Trim();
            // This default covers the cases that never reach the backoff: no password configured,
            // or an empty submission. Both still wait before answering.
            var wait = FailedLoginDelay;
            if (password.Length > 0 && given.Length > 0)
            {
                var verdict = backoff.Check(AuthBackoff.ClientKey(http.Connection.RemoteIpAddress), () => ConstantTimeEquals(given, password), out wait);
                if (verdict == AuthVerdict.Ok)
                {
                    // SameSite Strict: le richieste da un altro sito non portano il cookie.
                    http.Response.Cookies.Append(CookieName, session, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Strict, IsEssential = true, Path = "/", MaxAge = TimeSpan.FromDays(30) });
                    // 302 to the home page, so the browser's next request carries the new cookie.
                    http.Response.Redirect("/");
                    return;
                }
                if (verdict == AuthVerdict.Blocked)
                {
                    await TooManyAsync(http, "/login", wait).ConfigureAwait(false);
                    return;
                }
            }
            // Reached for a wrong password, an empty submission or a server without a password.
            // Each waits, then gets a 401 with the login page and the message inside the form.
            await WaitOutAsync(wait, http.RequestAborted).ConfigureAwait(false);
            http.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await Text(http, LoginPageWithError(password.Length > 0 ? "Password errata." : "Questo server non ha una password: apri direttamente la pagina."), "text/html; charset=utf-8").ConfigureAwait(false);
        });
        // Logout needs no session, but as a POST it still passes RequestGuard's Origin check.
        app.MapPost("/logout", (HttpContext http) =>
        {
            // Delete has to use the same Path the cookie was set with, or the browser keeps the
            // original cookie.
            http.Response.Cookies.Delete(CookieName, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Strict, Path = "/" });
            http.Response.Redirect("/login");
            return Task.CompletedTask;
        });
    }

    // --- file statici ---------------------------------------------------------

    private static void MapStatic(WebApplication app)
    {
        // "/" and every other GET path go to the static server. Unknown GET paths under /api/ land
        // here too.
        app.MapGet("/", ServeStaticAsync);
        app.MapGet("/{**path}", ServeStaticAsync);
    }

    private static async Task ServeStaticAsync(HttpContext http)
    {
        // When no asset matches: API paths get a JSON 404, and page paths get a 404 with an empty
        // body.
        if (await StaticFiles.TryServeAsync(http).ConfigureAwait(false)) return;
        http.Response.StatusCode = StatusCodes.Status404NotFound;
        var path = http.Request.Path.Value ?? string.Empty;
        if (path.StartsWith("/api/", StringComparison.Ordinal))
            await Text(http, Json.Result(false, "risorsa sconosciuta"), "application/json").ConfigureAwait(false);
    }

    /// <summary>La pagina di login con il suo messaggio dentro il modulo, non fuori.</summary>
    private static string LoginPageWithError(string message)
    {
        // The message is HTML-encoded before it goes into the page, so text in it cannot become
        // markup.
        var report = "<p class=\"login-error\" role=\"alert\">" + WebUtility.HtmlEncode(message) + "</p>";
        var page = Asset("wwwroot/login.html");
        // Without the embedded login page, a minimal HTML page with the message and a retry link
        // is returned.
        if (page == null) return "<!doctype html><meta charset=utf-8>" + report + "<p><a href=\"/login\">Riprova</a>.</p>";
        var html = Encoding.UTF8.GetString(page);
        // The placeholder wins. Without it the report goes just before the first </form>, or else
        // before </body>. If neither is found, Replace changes nothing and the page goes out
        // without the message.
        if (html.Contains(LoginErrorPlaceholder, StringComparison.Ordinal))
            return html.Replace(LoginErrorPlaceholder, report, StringComparison.Ordinal);
        var closingForm = html.IndexOf("</form>", StringComparison.OrdinalIgnoreCase);
        return closingForm < 0 ? html.Replace("</body>", report + "</body>", StringComparison.OrdinalIgnoreCase) : html.Insert(closingForm, report);
    }

    /// <summary>
    /// La stessa fonte di <see cref="StaticFiles"/>, in forma grezza.
    /// </summary>
    public static byte[]? Asset(string logicalName) => StaticFiles.Bytes(logicalName);

    // --- API ------------------------------------------------------------------

    private static void MapApi(WebApplication app, WebContext ctx, SnapshotHub hub)
    {
        // Created once per app and shared by every handler mapped below, so all requests use the
        // same probe and the same cache.
        var disk = new DiskProbe(ctx.Config.Run.DataPath);
        var sections = new SectionCache();

        // Public path, so it answers without a cookie, though a password-less server still
        // requires a localhost Host.
        app.MapGet("/api/health", async http => await Text(http, Health(ctx, disk), "application/json").ConfigureAwait(false));
        app.MapGet("/api/snapshot", async http =>
        {
            // Reads the hub's current frame and writes its JSON bytes as they are, with no-store
            // so each poll reaches the server.
            var frame = hub.Current(TimeSpan.FromSeconds(1));
            http.Response.ContentType = "application/json; charset=utf-8";
            http.Response.Headers.CacheControl = "no-store";
            await http.Response.Body.WriteAsync(frame.Json, http.RequestAborted).ConfigureAwait(false);
        });
        // Long-lived response. The handler returns only when the client leaves or the hub stops.
        app.MapGet("/api/stream", http => StreamAsync(http, hub));
        app.MapGet("/api/log", async http => await Text(http, LogJson(http, ctx), "application/json").ConfigureAwait(false));
        // The {name} segment is read from RouteValues inside CommandAsync.
        app.MapPost("/api/commands/{name}", async http => await CommandAsync(http, ctx).ConfigureAwait(false));
        app.MapGet("/api/history/orders", async http => await HistoryOrdersAsync(http, ctx).ConfigureAwait(false));
        app.MapGet("/api/history/positions", async http => await HistoryPositionsAsync(http, ctx).ConfigureAwait(false));
        app.MapGet("/api/history/periods", async http => await HistoryPeriodsAsync(http, ctx).ConfigureAwait(false));
        app.MapGet("/api/positions", async http => await PositionsAsync(http, ctx, sections).ConfigureAwait(false));
        app.MapGet("/api/market", async http => await MarketAsync(http, ctx, sections).ConfigureAwait(false));
        app.MapGet("/api/baskets/detail", async http => await BasketDetailAsync(http, ctx, sections).ConfigureAwait(false));
        // /api/system and /api/info share one handler and the same "system" cache entry.
        app.MapGet("/api/system", (HttpContext http) => SystemAsync(http, ctx, sections, disk, hub));
        app.MapGet("/api/info", (HttpContext http) => SystemAsync(http, ctx, sections, disk, hub));   // alias di /api/system
        app.MapGet("/api/learning", async http => await LearningAsync(http, ctx, sections).ConfigureAwait(false));
    }

    // --- Server-Sent Events ---------------------------------------------------

    private static async Task StreamAsync(HttpContext http, SnapshotHub hub)
    {
        // Server-sent events headers: no caching, and X-Accel-Buffering: no asks nginx-style
        // reverse proxies not to buffer the stream.
        http.Response.ContentType = "text/event-stream";
        http.Response.Headers.CacheControl = "no-cache";
        http.Response.Headers.Connection = "keep-alive";
        http.Response.Headers["X-Accel-Buffering"] = "no";

        // One token ends the loop on either client disconnect or hub shutdown, whichever comes
        // first.
        using var linked = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(http.RequestAborted, hub.Stopping);
        var ct = linked.Token;
        try
        {
            // The hub's RetryLine is written and flushed before subscribing, so headers reach the
            // client at once even if no frame is ready yet.
            await http.Response.Body.WriteAsync(SnapshotHub.RetryLine, ct).ConfigureAwait(false);
            await http.Response.Body.FlushAsync(ct).ConfigureAwait(false);
            // The subscription is disposed when the loop ends for any reason, including
            // cancellation.
            using var subscription = hub.Subscribe();
            await foreach (var frame in subscription.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                await http.Response.Body.WriteAsync(frame.Sse, ct).ConfigureAwait(false);
                await http.Response.Body.FlushAsync(ct).ConfigureAwait(false);
                // Counted only after a frame is flushed. These counts feed FramesSent in
                // /api/system.
                hub.CountSent();
            }
        }
        catch (OperationCanceledException) { /* client disconnesso o spegnimento */ }
        catch (IOException) { /* idem, HTTP/2 compreso */ }
    }

    // --- /api/log -------------------------------------------------------------

    private static string LogJson(HttpContext http, WebContext ctx)
    {
        var level = http.Request.Query["level"].ToString();
        var q = http.Request.Query["q"].ToString();
        // limit defaults to 500 and is clamped to 1..5000. "0" gives 1, "99999" gives 5000.
        var limit = int.TryParse(http.Request.Query["limit"], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var l) ? Math.Clamp(l, 1, 5000) : 500;
        // A missing or unparsable "after" reads from 0, and a negative one is raised to 0.
        var afterParsed = long.TryParse(http.Request.Query["after"], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var a);
        // Returns the last sequence number along with the matching rows. A client can pass lastSeq
        // back as "after" to fetch only newer lines.
        var (seq, rows) = ctx.Log.Read(level, q, limit, afterParsed ? Math.Max(0, a) : 0);
        return Json.Object(w =>
        {
            w.WriteNumber("lastSeq", seq);
            // The log file path, or an empty string when the logger has none.
            w.WriteString("file", Selvedex.Engine.Logging.Log.FilePath ?? string.Empty);
            w.WriteStartArray("rows");
            foreach (var row in rows)
            {
                w.WriteStartObject();
                w.WriteNumber("seq", row.Seq);
                // Round-trip "O" format keeps the full UTC timestamp. "time" is the preformatted
                // display string.
                w.WriteString("timeUtc", row.TimeUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
                w.WriteString("time", row.Time);
                w.WriteString("level", row.Level);
                w.WriteString("source", row.Source);
                w.WriteString("message", row.Message);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        });
    }

    // --- /api/commands/{name} -------------------------------------------------

    private static async Task CommandAsync(HttpContext http, WebContext ctx)
    {
        try
        {
            // Senza corpo è ammesso (i pulsanti non mandano nulla), ma un corpo rotto NON deve
            // mascherarsi da «nessun campo»: sarebbe rispondere a una richiesta che non abbiamo letto.
            var body = await Json.BodyAsync(http.Request.Body, http.RequestAborted).ConfigureAwait(false);
            // The route name is lowercased, so "START" and "start" run the same command.
            var name = (http.Request.RouteValues["name"]?.ToString() ?? string.Empty).ToLowerInvariant();
            // The argument comes from "arg", else from "preset", else it is empty. Each command
            // decides what an empty argument means.
            var arg = body.GetValueOrDefault("arg") ?? body.GetValueOrDefault("preset") ?? string.Empty;
            // A blank reason becomes "comando web: <name>", so the reason is never empty.
            var reason = (body.GetValueOrDefault("reason")?.Trim()) is { Length: > 0 } r ? r : $"comando web: {name}";
            // Failures reported by a command come back as ok=false in an HTTP 200. Only exceptions
            // become a 500.
            var result = await RunCommandAsync(ctx, name, body, arg, reason, http.RequestAborted).ConfigureAwait(false);
            await Text(http, Json.Result(result.Ok, result.Message, w =>
            {
                // needsPhrase is true only when the result code is exactly "needsPhrase". The code
                // itself is written only when non-empty.
                w.WriteBoolean("needsPhrase", result.Code == "needsPhrase");
                if (result.Code.Length > 0) w.WriteString("code", result.Code);
                // The payload shape picks the extra array: a position list becomes "positions", a
                // string list becomes "steps", and anything else adds nothing.
                if (result.Payload is IReadOnlyList<PositionInfo> positions)
                {
                    w.WriteStartArray("positions");
                    foreach (var p in positions) Engine.SnapshotJson.WritePosition(w, p);
                    w.WriteEndArray();
                }
                else if (result.Payload is IReadOnlyList<string> steps)
                {
                    w.WriteStartArray("steps");
                    foreach (var s in steps) w.WriteStringValue(s);
                    w.WriteEndArray();
                }
            }), "application/json").ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception)
        {
            // Any other exception answers 500 with its message in the JSON result.
            http.Response.StatusCode = StatusCodes.Status500InternalServerError;
            await Text(http, Json.Result(false, $"comando non riuscito: {exception.Message}"), "application/json").ConfigureAwait(false);
        }
    }

    /// <summary>Lo smistamento dei comandi di <see cref="CommandAsync"/>.</summary>
    private static async Task<CommandResult> RunCommandAsync(WebContext ctx, string name, Dictionary<string, string> body, string arg, string reason, CancellationToken ct)
    {
        switch (name)
        {
            // The "confirm" body field is handed to ctx.Start unchanged.
            case "start": return await ctx.Start(body.GetValueOrDefault("confirm")).ConfigureAwait(false);
            case "stop":
                // In sample mode stop is refused and the supervisor is never called.
                if (ctx.Sample) return new CommandResult(false, "modalità dimostrativa (--sample): il motore non si ferma");
                return await ctx.Supervisor.StopAsync(true).ConfigureAwait(false);
            case "close":
                return await ctx.Supervisor.ExecuteAsync(
                    new EngineCommand(EngineCommandKind.Close, arg, reason.Length > 0 ? reason : "chiusura manuale dalla web UI"), ct).ConfigureAwait(false);
            case "kill":
                // foreign: true, false o assente.
                if (KillArgument(body.GetValueOrDefault("foreign")) is { } killArg)
                    return await ctx.Supervisor.ExecuteAsync(new EngineCommand(EngineCommandKind.KillSwitch, killArg, "kill-switch dalla web UI"), ct).ConfigureAwait(false);
                return new CommandResult(false, "foreign deve essere true o false (o assente: vale l'impostazione risk.closeForeignOnKill)");
            case "preset":
                // Kept as a named case so old clients get an explanation rather than "unknown
                // command".
                return new CommandResult(false, "il comando preset non esiste più: il preset si sceglie in Impostazioni ▸ Strategia");
            case "reset":
                return await ctx.Supervisor.ExecuteAsync(new EngineCommand(EngineCommandKind.ResetEquityStop, string.Empty, reason), ct).ConfigureAwait(false);
            case "residue":
                // With no argument, residue runs with "all" and bonifica below runs with "list".
                return await ctx.Supervisor.ExecuteAsync(
                    new EngineCommand(EngineCommandKind.CloseResidue, arg.Length > 0 ? arg : "all", "chiusura dei residui dalla web UI"), ct).ConfigureAwait(false);
            case "pause":
                return await ctx.Supervisor.ExecuteAsync(new EngineCommand(EngineCommandKind.Pause, string.Empty, "pausa dalla web UI"), ct).ConfigureAwait(false);
            case "resume":
                return await ctx.Supervisor.ExecuteAsync(new EngineCommand(EngineCommandKind.Resume, string.Empty, "ripresa dalla web UI"), ct).ConfigureAwait(false);
            case "bonifica":
                return await ctx.Supervisor.ExecuteAsync(
                    new EngineCommand(EngineCommandKind.Bonifica, arg.Length > 0 ? arg : "list", "bonifica dalla web UI"), ct).ConfigureAwait(false);
            case "learn":
                // Il ciclo d'apprendimento dell'impianto, se c'è; altrimenti quello del supervisore.
                return await (ctx.Learn?.Invoke() ?? ctx.Supervisor.RunLearningCycleAsync(ct)).ConfigureAwait(false);
            default:
                // Unknown names answer ok=false, still with HTTP 200.
                return new CommandResult(false, $"comando {name} sconosciuto");
        }
    }

    // --- letture: posizioni, mercato, impianto, apprendimento -----------------

    /// <summary>
    /// L'argomento del comando <c>kill</c> dal campo <c>foreign</c>.
    /// </summary>
    /// <returns>
    /// Vuoto se <c>foreign</c> manca (vale l'impostazione), altrimenti
    /// l'argomento del comando, oppure <c>null</c> se il valore non è
    /// riconoscibile.
    /// </returns>
    internal static string? KillArgument(string? foreign) => (foreign ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "" => string.Empty,
        "true" or "1" => "esterne",
        "false" or "0" => "solo-bot",
        _ => null,
    };

    private static async Task PositionsAsync(HttpContext http, WebContext ctx, SectionCache sections)
    {
        // One timestamp is taken up front and passed to the JSON builder, so everything in the
        // response uses the same "now".
        var now = DateTime.UtcNow;
        var status = ctx.Read.Engine();
        var v = status.Live;
        if (v != null)
        {
            // Each pending order contributes ref:status:checks. Any change to a pending order
            // produces a new cache key and a fresh response.
            var state = string.Join(';', v.PendingOrderList.Select(o => $"{o.ClientRef}:{o.LastStatus}:{o.Checks}"));
            // The key also uses the identity hash of the positions object and its AsOfUtc ticks. A
            // new positions object or timestamp misses the cache, and an unchanged one is reused
            // for up to 30 s.
            await SectionCache.ServeAsync(http, sections.Get(
                $"positions|engine|{RuntimeHelpers.GetHashCode(v.Positions)}|{v.Positions.AsOfUtc.Ticks}|{state}",
                TimeSpan.FromSeconds(30), () => SectionJson.Positions(v, now)), StatusCodes.Status200OK).ConfigureAwait(false);
            return;
        }

        // «idle» non nasconde un'eventuale posizione reale: se il motore non ha
        // pubblicato nulla, la domanda va posta ad eToro.
        var reading = await ctx.History.OpenPositionsAsync(http.RequestAborted).ConfigureAwait(false);
        await SectionCache.ServeAsync(http, sections.Get(
            $"positions|{reading.Source}|{reading.AsOfUtc.Ticks}",
            TimeSpan.FromSeconds(30),
            () => SectionJson.Positions(reading, status.LastView, now)), StatusCodes.Status200OK).ConfigureAwait(false);
    }

    private static async Task MarketAsync(HttpContext http, WebContext ctx, SectionCache sections)
    {
        var now = DateTime.UtcNow;
        // The three query values are parsed once. Their normalized Key joins the cache key, so
        // different filters get separate entries.
        var query = SectionJson.MarketQuery.Parse(
            http.Request.Query["calendarDays"], http.Request.Query["impact"], http.Request.Query["news"]);

        var v = ctx.Read.Engine().Live;
        // The supervisor's market version changes the key whenever market data is republished.
        var version = ctx.Supervisor.Versions[Section.Market];
        // The key records whether a live view exists, so an entry built while the engine was idle
        // is not served once it runs, and the reverse. Entries live 15 s.
        await SectionCache.ServeAsync(http, sections.Get(
            $"market|{version}|{v != null}|{query.Key}",
            TimeSpan.FromSeconds(15),
            () =>
            {
                var strategy = ctx.Strategy();
                // Thresholds and baskets come from the live view when there is one. Otherwise they
                // come from the strategy, whose baskets carry no live data.
                var thresholds = v?.Thresholds ?? ThresholdsView.From(strategy);
                var baskets = v != null
                    ? v.Baskets.Select(b => new SectionJson.MarketBasket(b.Name, b.Currencies, b)).ToList()
                    : strategy.Baskets.Select(d => new SectionJson.MarketBasket(d.Name, Core.Baskets.SyntheticCross.Currencies(d.A, d.B), null)).ToList();
                return SectionJson.Market(v, ctx.Read.Context(), thresholds, baskets, query, now);
            }), StatusCodes.Status200OK).ConfigureAwait(false);
    }

    /// <summary>
    /// Il dettaglio di un basket, cercato per nome senza distinguere maiuscole
    /// e minuscole fra quelli del motore o, a motore fermo, fra quelli della
    /// strategia.
    /// </summary>
    private static async Task BasketDetailAsync(HttpContext http, WebContext ctx, SectionCache sections)
    {
        var now = DateTime.UtcNow;
        // The name is trimmed, and the comparisons below ignore case.
        var name = (http.Request.Query["name"].ToString() ?? string.Empty).Trim();
        var v = ctx.Read.Engine().Live;
        if (v != null && v.Baskets.FirstOrDefault(b => b.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is { } basket)
        {
            // The key uses the basket's own spelling of the name, so "eurusd/usdchf" and
            // "EURUSD/USDCHF" share one entry, which lasts 2 s.
            await SectionCache.ServeAsync(http, sections.Get(
                $"detail|{basket.Name}", TimeSpan.FromSeconds(2),
                () => SectionJson.BasketDetail(v, basket, now)), StatusCodes.Status200OK).ConfigureAwait(false);
            return;
        }

        var strategy = ctx.Strategy();
        // Strategy baskets are searched only when the engine has no live view. A name the running
        // engine lacks gets the 404 below, even if the strategy defines it.
        if (v == null && strategy.Baskets.FirstOrDefault(b => b.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is { } definition)
        {
            await SectionCache.ServeAsync(http, sections.Get(
                $"detail-idle|{definition.Name}", TimeSpan.FromSeconds(10), () =>
                {
                    // When the synthetic cross cannot be derived from the two legs, the detail
                    // shows Unknown context features instead of failing.
                    var features = Core.Baskets.SyntheticCross.TryDerive(definition.A, definition.B, out var synthetic)
                        ? ContextFeatures.For(ctx.Read.Context(), synthetic.Exposure().Item1, synthetic.Exposure().Item2, synthetic.Common, now)
                        : Engine.Baskets.BasketContextFeatures.Unknown;
                    return SectionJson.IdleBasketDetail(definition, ThresholdsView.From(strategy), features, now);
                }), StatusCodes.Status200OK).ConfigureAwait(false);
            return;
        }

        // A missing name and an unknown name both answer 404, each with its own message.
        http.Response.StatusCode = StatusCodes.Status404NotFound;
        await Text(http, Json.Result(false, name.Length == 0
            ? "manca il nome del basket (?name=EURUSD/USDCHF)"
            : $"basket {name} sconosciuto"), "application/json").ConfigureAwait(false);
    }

    /// <summary>
    /// The system page is cached 2 s, and the hub counters are read only when the entry is rebuilt.
    /// </summary>
    private static Task SystemAsync(HttpContext http, WebContext ctx, SectionCache sections, DiskProbe disk, SnapshotHub hub) =>
        SectionCache.ServeAsync(http, sections.Get("system", TimeSpan.FromSeconds(2),
            () => SystemJson.Build(ctx, disk, new SystemJson.WebCounters(hub.Subscribers, hub.FramesSent, hub.LastFrameBytes), DateTime.UtcNow)), StatusCodes.Status200OK);

    private static async Task LearningAsync(HttpContext http, WebContext ctx, SectionCache sections)
    {
        var now = DateTime.UtcNow;
        // Only "all", in any case, asks for every feature. Any other value gives the top ones.
        var all = string.Equals(http.Request.Query["features"], "all", StringComparison.OrdinalIgnoreCase);
        var read = ctx.Read;
        // L'ETag segue la versione della sezione e il timbro dell'apprendimento.
        var marker = $"{ctx.Supervisor.Versions[Section.Learning]}.{read.LearningStamp(now)}.{(all ? "all" : "top")}";
        var etag = $"\"l-{marker}\"";
        // When the client already holds this ETag, a bodiless 304 goes back carrying the same ETag
        // header.
        if (SectionCache.Matches(http.Request, etag))
        {
            http.Response.Headers.ETag = etag;
            http.Response.Headers.CacheControl = "no-cache";
            http.Response.StatusCode = StatusCodes.Status304NotModified;
            return;
        }
        // The cache's own tag is discarded and the learning ETag goes out instead. Entries last up
        // to 5 minutes, but a new marker makes a new key anyway.
        var (body, _) = sections.Get($"learning|{marker}",
            TimeSpan.FromMinutes(5), () => Json.Bytes(w => Core.Baskets.Learning.LearningJson.WriteMembers(w, read.Learning(now), all)));
        await SectionCache.ServeAsync(http, (body, etag), StatusCodes.Status200OK).ConfigureAwait(false);
    }

    // --- le storie: ordini, posizioni e periodi -------------------------------

    private static async Task<(IReadOnlyList<Core.Baskets.History.PositionRecord> Positions, IReadOnlyList<Core.Baskets.History.OrderRecord> Orders, string Problem)> LoadHistoryAsync(WebContext ctx, DateTime sinceUtc, CancellationToken ct)
    {
        // In modalità dimostrativa le storie vengono dal campione.
        if (ctx.Read is SampleReadModel sample)
        {
            // Sample mode ignores sinceUtc and returns the sample's history with no problem text.
            var (positions, orders) = sample.History(DateTime.UtcNow);
            return (positions, orders, string.Empty);
        }
        // Otherwise history loads from sinceUtc. The source's LastProblem goes back to the client
        // as "problem", empty when there is none.
        var (p, o) = await ctx.History.LoadAsync(sinceUtc, ct).ConfigureAwait(false);
        return (p, o, ctx.History.LastProblem);
    }

    private static (DateTime From, DateTime To) Range(HttpContext http)
    {
        // Senza date: gli ultimi novanta giorni, fino a domani, così il giorno
        // corrente resta dentro.
        static DateTime? Parse(HttpContext http, string key) =>
            DateTime.TryParse(http.Request.Query[key], System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var d) ? d : null;
        // Dates without a zone are taken as UTC and converted to UTC. A bare day parses as
        // midnight. A missing or unparsable "to" becomes one day from now.
        var to = Parse(http, "to") ?? DateTime.UtcNow.AddDays(1);
        // A missing or unparsable "from" becomes 90 days ago. The two bounds are never checked
        // against each other.
        var from = Parse(http, "from") ?? DateTime.UtcNow.AddDays(-90);
        return (from, to);
    }

    private static async Task HistoryOrdersAsync(HttpContext http, WebContext ctx)
    {
        // Orders always load from 90 days back, whatever dates are requested. The range below only
        // filters what was loaded.
        var (_, orders, problem) = await LoadHistoryAsync(ctx, DateTime.UtcNow.AddDays(-90), http.RequestAborted).ConfigureAwait(false);
        var (from, to) = Range(http);
        var basket = http.Request.Query["basket"].ToString();
        var symbol = http.Request.Query["symbol"].ToString();
        var outcome = http.Request.Query["outcome"].ToString();
        // Defaults to 500. The Take below clamps it to 1..5000.
        var limit = int.TryParse(http.Request.Query["limit"], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var l) ? l : 500;
        // The range is half-open: from is included, to is excluded. Basket, symbol and outcome
        // filters ignore case, outcome is matched against the Resolution name, and the limit
        // applies after all filters.
        var rows = Core.Baskets.History.HistoryBuilder.LatestOrders(orders)
            .Where(o => o.Ts >= from && o.Ts < to)
            .Where(o => string.IsNullOrEmpty(basket) || o.Basket.Equals(basket, StringComparison.OrdinalIgnoreCase))
            .Where(o => string.IsNullOrEmpty(symbol) || o.Symbol.Equals(symbol, StringComparison.OrdinalIgnoreCase))
            .Where(o => string.IsNullOrEmpty(outcome) || o.Resolution.ToString().Equals(outcome, StringComparison.OrdinalIgnoreCase))
            .Take(Math.Clamp(limit, 1, 5000)).ToList();

        // The comparison is case-sensitive, so "csv" downloads while "CSV" gets JSON. Both use the
        // same filtered rows.
        if (http.Request.Query["format"] == "csv")
        {
            await Csv(http, "ordini.csv", Core.Baskets.History.HistoryBuilder.OrdersCsv(rows)).ConfigureAwait(false);
            return;
        }
        await Text(http, Json.Object(w =>
        {
            w.WriteString("problem", problem);
            w.WriteStartArray("rows");
            foreach (var o in rows)
            {
                w.WriteStartObject();
                Json.Time(w, "ts", o.Ts);
                w.WriteString("basketId", o.BasketId);
                w.WriteString("basket", o.Basket);
                w.WriteString("symbol", o.Symbol);
                // Buy orders are shown as "long", sell orders as "short".
                w.WriteString("side", o.IsBuy ? "long" : "short");
                w.WriteString("leg", o.Leg.ToString());
                Json.Num(w, "requestedUnits", o.RequestedUnits);
                Json.Num(w, "executedUnits", o.ExecutedUnits);
                Json.Num(w, "requestedPrice", o.RequestedPrice);
                Json.Num(w, "fillRate", o.FillRate);
                Json.Num(w, "slippagePips", o.SlippagePips);
                w.WriteString("status", o.Status);
                w.WriteString("resolution", o.Resolution.ToString());
                w.WriteNumber("orderId", o.OrderId);
                w.WriteNumber("positionId", o.PositionId);
                Json.Num(w, "fees", o.Fees);
                w.WriteString("motivazione", o.Motivazione);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }), "application/json").ConfigureAwait(false);
    }

    private static async Task HistoryPositionsAsync(HttpContext http, WebContext ctx)
    {
        var (positions, _, problem) = await LoadHistoryAsync(ctx, DateTime.UtcNow.AddDays(-90), http.RequestAborted).ConfigureAwait(false);
        var (from, to) = Range(http);
        // Una posizione chiusa appartiene alla sua data di chiusura, le aperte si mostrano sempre.
        var origin = http.Request.Query["origin"].ToString();
        // Open positions are always kept. A closed one is filtered by its close time, falling back
        // to open time when that is missing. No row limit applies here.
        var rows = positions
            .Where(p => p.IsOpen || (p.ClosedUtc ?? p.OpenedUtc) is var stamp && stamp >= from && stamp < to)
            .Where(p => string.IsNullOrEmpty(origin) || p.Origin.Equals(origin, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (http.Request.Query["format"] == "csv")
        {
            await Csv(http, "posizioni.csv", Core.Baskets.History.HistoryBuilder.PositionsCsv(rows)).ConfigureAwait(false);
            // The CSV carries no problem text. Only the JSON form reports it.
            return;
        }
        await Text(http, Json.Object(w =>
        {
            w.WriteString("problem", problem);
            w.WriteStartArray("rows");
            foreach (var p in rows)
            {
                w.WriteStartObject();
                w.WriteNumber("positionId", p.PositionId);
                w.WriteString("symbol", p.Symbol);
                w.WriteString("side", p.IsBuy ? "long" : "short");
                Json.Num(w, "units", p.Units);
                Json.Num(w, "openRate", p.OpenRate);
                Json.Num(w, "closeRate", p.CloseRate);
                Json.Time(w, "openedUtc", p.OpenedUtc);
                Json.Time(w, "closedUtc", p.ClosedUtc);
                Json.Num(w, "pnlGrossUsd", p.PnlGrossUsd);
                Json.Num(w, "feesUsd", p.FeesUsd);
                Json.Num(w, "pnlNetUsd", p.PnlNetUsd);
                Json.Num(w, "pips", p.Pips);
                w.WriteString("origin", p.Origin);
                w.WriteString("basketId", p.BasketId);
                w.WriteString("basket", p.Basket);
                w.WriteString("exitReason", p.ExitReason);
                w.WriteBoolean("isOpen", p.IsOpen);
                Json.Num(w, "durationMinutes", p.DurationMinutes);
                w.WriteString("motivazione", p.Motivazione);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }), "application/json").ConfigureAwait(false);
    }

    private static async Task HistoryPeriodsAsync(HttpContext http, WebContext ctx)
    {
        // Circa quattrocento giorni di storia, perché anche trimestri e
        // semestri abbiano i loro dati.
        var (positions, _, problem) = await LoadHistoryAsync(ctx, DateTime.UtcNow.AddDays(-400), http.RequestAborted).ConfigureAwait(false);
        // Senza entrambe le date non si limita nulla.
        (DateTime, DateTime)? range = http.Request.Query.ContainsKey("from") && http.Request.Query.ContainsKey("to")
            ? Range(http)
            : null;
        // Periods are built relative to the current time, with the optional range passed through.
        var periods = Core.Baskets.History.HistoryBuilder.Periods(positions, DateTime.UtcNow, range);

        if (http.Request.Query["format"] == "csv")
        {
            await Csv(http, "periodi.csv", Core.Baskets.History.HistoryBuilder.PeriodsCsv(periods)).ConfigureAwait(false);
            return;
        }
        // The equity curve uses every loaded position, not just the requested range. It goes only
        // into the JSON, as a 640×160 SVG.
        var curve = Core.Baskets.History.HistoryBuilder.EquityCurve(positions);
        await Text(http, Json.Object(w =>
        {
            w.WriteString("problem", problem);
            w.WriteString("equitySvg", Core.Baskets.History.HistoryBuilder.EquitySvg(curve, 640, 160));
            w.WriteStartArray("rows");
            foreach (var y in periods)
            {
                w.WriteStartObject();
                w.WriteString("periodo", y.Periodo);
                Json.Time(w, "fromUtc", y.FromUtc);
                Json.Time(w, "toUtc", y.ToUtc);
                w.WriteNumber("nBasket", y.NBasket);
                w.WriteNumber("nPosizioni", y.NPosizioni);
                w.WriteNumber("vinti", y.Vinti);
                w.WriteNumber("persi", y.Persi);
                Json.Num(w, "winRate", y.WinRate);
                Json.Num(w, "pnlLordo", y.PnlLordo);
                Json.Num(w, "fee", y.Fee);
                Json.Num(w, "pnlNetto", y.PnlNetto);
                Json.Num(w, "mediaPerBasket", y.MediaPerBasket);
                Json.Num(w, "maxDd", y.MaxDrawdownUsd);
                Json.Num(w, "movimentiDiCassa", y.MovimentiDiCassa);
                w.WriteString("motivazione", y.Motivazione);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }), "application/json").ConfigureAwait(false);
    }

    // --- /api/health ----------------------------------------------------------

    internal static string Health(WebContext ctx, DiskProbe disk)
    {
        // A single timestamp is used for every age computed below.
        var now = DateTime.UtcNow;
        var status = ctx.Read.Engine();
        var v = status.Live;
        // In modalità dimostrativa non c'è un battito da attendere.
        var heartbeatFresh = ctx.Read.IsSample || HealthRules.HeartbeatFresh(status, now);
        var writable = disk.Check().Writable;
        return Json.Object(w =>
        {
            // ok is true only when the data path is writable and the heartbeat is fresh.
            w.WriteBoolean("ok", writable && heartbeatFresh);
            w.WriteString("state", status.State.ToString().ToLowerInvariant());
            w.WriteString("apiState", HealthRules.Api(v, now, ctx.Config.Run.PollSeconds));
            Json.Num(w, "heartbeatAgeSeconds", HealthRules.HeartbeatAgeSeconds(v, now), 0);
            // Zero when the engine has published no live view.
            w.WriteNumber("heartbeatSeconds", v?.HeartbeatSeconds ?? 0);
            w.WriteBoolean("diskWritable", writable);
            // Seconds since the context's start time, rounded to a whole number.
            w.WriteNumber("uptimeSeconds", Math.Round((now - ctx.StartedUtc).TotalSeconds));
        });
    }

    // --- thin helpers ---------------------------------------------------------

    private static async Task Text(HttpContext http, string body, string contentType)
    {
        // Every text reply, errors included, is marked no-store, so no cache keeps state or error
        // bodies.
        http.Response.ContentType = contentType;
        http.Response.Headers.CacheControl = "no-store";
        await http.Response.WriteAsync(body, http.RequestAborted).ConfigureAwait(false);
    }

    private static async Task Csv(HttpContext http, string fileName, string csv)
    {
        http.Response.ContentType = "text/csv; charset=utf-8";
        // The attachment header makes browsers download the CSV under the given file name.
        http.Response.Headers.ContentDisposition = $"attachment; filename=\"{fileName}\"";
        await http.Response.WriteAsync(csv, http.RequestAborted).ConfigureAwait(false);
    }

    /// <summary>Il modulo di login è un modulo HTML vero: arriva come form-encoded.
    /// Un corpo JSON resta accettato.</summary>
    private static async Task<Dictionary<string, string>> FormOrJsonAsync(HttpContext http)
    {
        // HasFormContentType is true for URL-encoded and multipart bodies alike.
        if (http.Request.HasFormContentType)
        {
            var form = await http.Request.ReadFormAsync(http.RequestAborted).ConfigureAwait(false);
            // Keys ignore case. A field sent more than once becomes its values joined with commas.
            return form.ToDictionary(f => f.Key, f => f.Value.ToString(), StringComparer.OrdinalIgnoreCase);
        }
        // Every other body is read as JSON into the same string map.
        return await Json.BodyAsync(http.Request.Body, http.RequestAborted).ConfigureAwait(false);
    }

}
