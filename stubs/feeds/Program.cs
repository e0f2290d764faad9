/*
 * Local stand-in for the calendar JSON and RSS feeds, used for tests and local runs. The program
 * asks it for every context feed when run.feedsBaseUrl points here: a feed's usual URL arrives as
 * /{host}{path}{query}. What it answers comes from the files in the data folder, read again at
 * every request, so an edit shows at the next refresh:
 *
 *   robots.txt   served as /robots.txt (absent: 404, which the program reads as "everything allowed")
 *   *.json       one feed object, or an array of them:
 *                { "paths": ["www.fxstreet.com/rss/news", "news.google.com/rss/search?q=RBNZ"],
 *                  "title": "channel title (RSS)",
 *                  "status": 503,            optional: answer this status instead (a failing feed)
 *                  "events": [ ... ]         a calendar: served as the calendar JSON array
 *                  "items":  [ ... ] }       else RSS items: { "title", "summary", "link", "published" }
 *                An event is { "title", "country", "date", "impact", "forecast", "previous", "actual" }; its other
 *                fields pass through unchanged.
 *
 * A request goes to the feed with the longest path that begins it (host, path and query compared
 * unescaped, '+' as a space, ignoring case). Times ("date", "published") are ISO 8601 or relative: "now", "+90m",
 * "-2h", "+1d", "-1h30m" (units s, m, h, d), counted from the later of the stand-in's start and the
 * file's last save, to the minute, so they stay put between refreshes and move when the file is saved.
 *
 * Options (command line --name value, or environment FEEDS_STUB_NAME):
 *   --urls http://127.0.0.1:5480    listening address (also ASPNETCORE_URLS)
 *   --data stubs/feeds/data         the folder of the files above
 *   --cert stubs/certs/server.pfx   server certificate for an https address (made by stubs/cert.sh); --cert-password
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Selvedex.Stubs;

var builder = WebApplication.CreateBuilder(args);
builder.Configuration.AddEnvironmentVariables("FEEDS_STUB_");
string? Opt(string name) => builder.Configuration[name];

var dataDir = Path.GetFullPath(Opt("data") ?? FindData()
    ?? throw new DirectoryNotFoundException("data folder not found: pass --data <folder>"));
if (!Directory.Exists(dataDir))
    throw new DirectoryNotFoundException($"data folder {dataDir} does not exist");
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5480");
if ((builder.Configuration["urls"] ?? "").Contains("https:", StringComparison.OrdinalIgnoreCase))
{
    var certPath = Opt("cert");
    if (certPath is null || !File.Exists(certPath))
        throw new FileNotFoundException("an https address needs --cert <file.pfx> (run stubs/cert.sh)", certPath);
    Certificates.LoadInto(builder, certPath, Opt("cert-password"));
}
builder.Logging.AddFilter("Microsoft", LogLevel.Warning);

var app = builder.Build();
var logger = app.Logger;
var startUtc = DateTime.UtcNow;
logger.LogInformation("feeds stand-in: files in {Data}", dataDir);

app.MapGet("/robots.txt", () =>
{
    var path = Path.Combine(dataDir, "robots.txt");
    return File.Exists(path) ? Results.Text(File.ReadAllText(path), "text/plain") : Results.NotFound();
});

// Every other path, file-like ones (".json", ".xml") included.
app.MapFallback("{**path}", (HttpContext http) =>
{
    var target = Plain((http.Request.Path.Value ?? "").TrimStart('/') + http.Request.QueryString.Value);
    Feed? feed;
    try
    {
        feed = Feeds().Where(f => f.Paths.Any(p => target.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                      .MaxBy(f => f.Paths.Where(p => target.StartsWith(p, StringComparison.OrdinalIgnoreCase)).Max(p => p.Length));
    }
    catch (Exception ex) when (ex is JsonException or IOException or InvalidOperationException)
    {
        logger.LogWarning("{Target}: {Error}", target, ex.Message);
        return Results.Text("stand-in: " + ex.Message, "text/plain", statusCode: 500);
    }
    if (feed is null)
    {
        logger.LogInformation("{Target}: no file declares this path", target);
        return Results.Text($"stand-in: no file in {dataDir} lists a path that begins '{target}'", "text/plain", statusCode: 404);
    }
    if (feed.Status is { } status and not 200)
    {
        logger.LogInformation("{Target}: status {Status} from {File}", target, status, feed.File);
        return Results.Text($"stand-in: status {status} set in {feed.File}", "text/plain", statusCode: status);
    }
    try
    {
        var anchor = Anchor(feed.File);
        var host = target.Split('/')[0];
        return feed.Body["events"] is JsonArray events
            ? Results.Text(Calendar(events, anchor), "application/json")
            : Results.Text(Rss(feed.Body, host, anchor), "application/rss+xml");
    }
    catch (Exception ex) when (ex is FormatException or InvalidOperationException)
    {
        logger.LogWarning("{File}: {Error}", feed.File, ex.Message);
        return Results.Text($"stand-in: {feed.File}: {ex.Message}", "text/plain", statusCode: 500);
    }
});

app.Run();

// Every feed object of every *.json file in the data folder.
List<Feed> Feeds()
{
    var feeds = new List<Feed>();
    foreach (var file in Directory.EnumerateFiles(dataDir, "*.json").Order(StringComparer.Ordinal))
    {
        var node = JsonNode.Parse(File.ReadAllText(file), documentOptions: new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        var objects = node is JsonArray array ? array.OfType<JsonObject>() : node is JsonObject one ? [one] : [];
        foreach (var o in objects)
        {
            var paths = o["paths"] is JsonArray ps
                ? ps.Select(p => Plain(p?.GetValue<string>().Trim().TrimStart('/') ?? "")).Where(p => p.Length > 0).ToList()
                : [];
            int? status = o["status"] is JsonValue s && s.TryGetValue<int>(out var code) ? code : null;
            feeds.Add(new Feed(Path.GetFileName(file), paths, status, o));
        }
    }
    return feeds;
}

// The later of the stand-in's start and the file's last save, to the minute.
DateTime Anchor(string file)
{
    var saved = File.GetLastWriteTimeUtc(Path.Combine(dataDir, file));
    var t = saved > startUtc ? saved : startUtc;
    return new DateTime(t.Ticks - t.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc);
}

// The calendar JSON array: each event as written, its date made absolute (ISO 8601 with offset).
static string Calendar(JsonArray events, DateTime anchor)
{
    var list = new JsonArray();
    foreach (var e in events.OfType<JsonObject>())
    {
        var copy = (JsonObject)e.DeepClone();
        copy["date"] = new DateTimeOffset(When(Text(e, "date"), anchor)).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
        list.Add(copy);
    }
    return list.ToJsonString(new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
}

// An RSS 2.0 channel with one item per entry of "items".
static string Rss(JsonObject feed, string host, DateTime anchor)
{
    var channel = new XElement("channel",
        new XElement("title", feed["title"] is JsonValue t ? t.ToString() : host),
        new XElement("link", $"https://{host}/"),
        new XElement("description", "local stand-in"));
    foreach (var item in (feed["items"] as JsonArray ?? []).OfType<JsonObject>())
    {
        var entry = new XElement("item", new XElement("title", Text(item, "title")));
        if (Text(item, "link") is { Length: > 0 } link) entry.Add(new XElement("link", link));
        entry.Add(new XElement("description", Text(item, "summary")));
        entry.Add(new XElement("pubDate", When(Text(item, "published"), anchor).ToString("R", CultureInfo.InvariantCulture)));
        channel.Add(entry);
    }
    return new XElement("rss", new XAttribute("version", "2.0"), channel).ToString();
}

// Unescaped, with '+' read as a space as in a query: "q=%22Swiss+National+Bank%22" is "q="Swiss National Bank"".
static string Plain(string text) => Uri.UnescapeDataString(text.Replace('+', ' '));

static string Text(JsonObject o, string name) => o[name] is JsonValue v ? v.ToString() : string.Empty;

// "now", "+90m", "-1h30m" from the anchor; otherwise an ISO 8601 time (UTC when it has no offset).
static DateTime When(string text, DateTime anchor)
{
    text = text.Trim();
    if (text.Length == 0 || text.Equals("now", StringComparison.OrdinalIgnoreCase))
        return anchor;
    var m = Regex.Match(text, @"^([+-])((?:\d+(?:\.\d+)?[smhd])+)$", RegexOptions.IgnoreCase);
    if (m.Success)
    {
        var span = TimeSpan.Zero;
        foreach (Match part in Regex.Matches(m.Groups[2].Value, @"(\d+(?:\.\d+)?)([smhd])", RegexOptions.IgnoreCase))
        {
            var n = double.Parse(part.Groups[1].Value, CultureInfo.InvariantCulture);
            span += char.ToLowerInvariant(part.Groups[2].Value[0]) switch
            {
                's' => TimeSpan.FromSeconds(n),
                'm' => TimeSpan.FromMinutes(n),
                'h' => TimeSpan.FromHours(n),
                _ => TimeSpan.FromDays(n),
            };
        }
        return m.Groups[1].Value == "-" ? anchor - span : anchor + span;
    }
    return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
        ? at.UtcDateTime
        : throw new FormatException($"'{text}' is neither a relative time (+90m, -2h, +1d, now) nor an ISO 8601 time");
}

static string? FindData()
{
    foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
        for (var dir = new DirectoryInfo(start); dir is not null; dir = dir.Parent)
            foreach (var rel in new[] { "stubs/feeds/data", "data" })
                if (File.Exists(Path.Combine(dir.FullName, rel, "calendar.json")))
                    return Path.Combine(dir.FullName, rel);
    return null;
}

/// <summary>One feed object of a data file: the paths it answers, an optional forced status and the object itself.</summary>
sealed record Feed(string File, List<string> Paths, int? Status, JsonObject Body);
