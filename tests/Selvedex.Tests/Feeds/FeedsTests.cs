/*
 * Tests the server's context jobs (calendar, news, sentiment and feed health) against a feeds
 * stub, with the server run as a child process. StoppedServerWithFeeds writes the stub's calendar,
 * one channel per news source and a 503 for the ECB feed, plants a cached ECB copy in the data
 * folder, and starts the server with its engine stopped, waiting until /api/market shows the first
 * refresh. RunningServerWithFeeds also starts an eToro stub, waits for a first refresh, then adds
 * a high-impact CHF event and starts the engine, so that only the running engine's refresh can
 * bring that event in. The Poll helpers read JSON endpoints and retry them until a probe holds.
 */
using System.Text.Json;
using Selvedex.Tests.Engine;
using Selvedex.Tests.Server;

namespace Selvedex.Tests.Feeds;

/// <summary>Polling helpers over a server child process.</summary>
internal static class Poll
{
    /// <summary>
    /// Clone is needed because the document is disposed when the method returns, which would
    /// invalidate its RootElement.
    /// </summary>
    public static async Task<JsonElement> JsonAsync(ServerProcess server, string path)
    {
        using var doc = JsonDocument.Parse(await server.Http.GetStringAsync(path));
        return doc.RootElement.Clone();
    }

    /// <summary>Reads <paramref name="path"/> until <paramref name="probe"/> holds on it or the time is up; returns the last read.</summary>
    public static async Task<JsonElement> UntilAsync(ServerProcess server, string path, Func<JsonElement, bool> probe, int seconds = 40)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var json = await JsonAsync(server, path);
            // The probe is tried before the deadline, so on timeout the last read is still
            // returned. Callers check again and report the failure themselves.
            if (probe(json) || DateTime.UtcNow > end) return json;
            // With the default of 40 seconds and 300 ms pauses, this makes roughly 130 reads at
            // most.
            await Task.Delay(300);
        }
    }

    /// <summary>
    /// GetProperty throws if the market JSON has no calendar or no events.
    /// </summary>
    public static IEnumerable<JsonElement> Events(JsonElement market) =>
        market.GetProperty("calendar").GetProperty("events").EnumerateArray();

    public static bool HasEvent(JsonElement market, string title) =>
        Events(market).Any(e => e.GetProperty("title").GetString() == title);

    public static IEnumerable<JsonElement> Feeds(JsonElement system) => system.GetProperty("feeds").EnumerateArray();
}

/// <summary>
/// A server (engine stopped) whose context feeds point at the feeds stand-in: a calendar, news on two sites,
/// empty channels elsewhere, and the ECB feed answering 503 with a cached copy from an earlier run on disk.
/// </summary>
public sealed class StoppedServerWithFeeds : IAsyncLifetime
{
    public const string CachedEcbTitle = "Cached ECB release: Governing Council keeps rates unchanged";
    /// <summary>
    /// Matches the ECB entry of RssPaths. It is left out of news.json and given its own file that
    /// answers 503.
    /// </summary>
    private const string EcbPath = "www.ecb.europa.eu/rss/press.html";
    private FeedsStubProcess _feeds = null!;
    private string _dataRoot = null!;
    internal ServerProcess Server { get; private set; } = null!;
    /// <summary>/api/market once the first refresh has been published.</summary>
    internal JsonElement Market { get; private set; }

    public async Task InitializeAsync()
    {
        _feeds = await FeedsStubProcess.StartAsync();
        // Four events cover High, High, Medium and Low impact over USD, EUR, GBP and JPY, so the
        // market test can check blackout, basket links and the impact filter.
        _feeds.Write("calendar.json", new
        {
            paths = new[] { FeedsStubProcess.CalendarPath },
            events = new object[]
            {
                new { title = "Stand-in CPI m/m", country = "USD", date = "+20m", impact = "High", forecast = "0.3%", previous = "0.4%", actual = "" },
                new { title = "Stand-in Main Refinancing Rate", country = "EUR", date = "+6h", impact = "High", forecast = "4.25%", previous = "4.25%", actual = "" },
                new { title = "Stand-in Retail Sales m/m", country = "GBP", date = "+2h", impact = "Medium", forecast = "0.2%", previous = "-0.1%", actual = "" },
                new { title = "Stand-in Trade Balance", country = "JPY", date = "+1h", impact = "Low", forecast = "", previous = "", actual = "" },
            },
        });
        var items = new Dictionary<string, object[]>
        {
            ["www.fxstreet.com/rss/news"] = [new { title = "Euro rises as ECB turns hawkish on rate hike", summary = "", link = "https://fx.example/euro-rises", published = "-25m" }],
            ["www.forexlive.com/feed/"] = [new { title = "Greenback falls after weak jobs data", summary = "", link = "https://fx.example/greenback-falls", published = "-40m" }],
        };
        // Every RSS path except ECB gets a channel. It is empty unless the path is a key in items.
        _feeds.Write("news.json", FeedsStubProcess.RssPaths.Where(p => p != EcbPath)
            .Select(p => new { paths = new[] { p }, items = items.GetValueOrDefault(p, []) }));
        _feeds.Write("ecb.json", new { paths = new[] { EcbPath }, status = 503 });

        // What an earlier run cached of the ECB feed (FeedFetcher: <data>/cache/<source>.cache).
        _dataRoot = Directory.CreateTempSubdirectory("selvedex-test-").FullName;
        Directory.CreateDirectory(Path.Combine(_dataRoot, "data", "cache"));
        // The pubDate is one hour old in RFC 1123 form ("R"), so the cached item is recent enough
        // to be listed.
        File.WriteAllText(Path.Combine(_dataRoot, "data", "cache", "ecb.cache"),
            $"<rss version=\"2.0\"><channel><title>ECB</title><item><title>{CachedEcbTitle}</title>" +
            $"<link>https://ecb.example/cached</link><pubDate>{DateTime.UtcNow.AddHours(-1):R}</pubDate></item></channel></rss>");

        // SELVEDEX_DATA_DIR points the server at the folder holding the cache. The JSON argument
        // expands to {"run":{"feedsBaseUrl":"…"}}, which sends every source to the stub.
        Server = ServerProcess.Start("--no-autostart --port {port}",
            new Dictionary<string, string> { ["SELVEDEX_DATA_DIR"] = _dataRoot },
            $"{{\"run\":{{\"feedsBaseUrl\":\"{_feeds.BaseUrl}\"}}}}");
        await Server.WaitReadyAsync();
        Market = await Poll.UntilAsync(Server, "/api/market", m => Poll.HasEvent(m, "Stand-in CPI m/m"));
        // UntilAsync returns its last read on timeout, so the event is checked again and the
        // failure reports both processes' output.
        if (!Poll.HasEvent(Market, "Stand-in CPI m/m"))
            throw new InvalidOperationException("no refresh from the feeds stand-in:\n" + Server.Output + "\n" + _feeds.Output);
    }

    public async Task DisposeAsync()
    {
        // The null checks cover an InitializeAsync that failed partway. A null _dataRoot makes
        // Directory.Delete throw ArgumentNullException, which is swallowed together with
        // IOException.
        Server?.Dispose();
        if (_feeds is not null) await _feeds.DisposeAsync();
        try { Directory.Delete(_dataRoot, true); } catch (Exception e) when (e is IOException or ArgumentNullException) { }
    }
}

/// <summary>The context jobs of a server whose engine is stopped.</summary>
public class FeedsStoppedTests(StoppedServerWithFeeds fixture) : IClassFixture<StoppedServerWithFeeds>
{
    [Fact]
    public async Task Engine_stopped_the_context_is_refreshed_from_every_feed()
    {
        var health = await Poll.JsonAsync(fixture.Server, "/api/health");
        Assert.Equal("stopped", health.GetProperty("state").GetString());
        // A non-null updatedUtc shows that the calendar was refreshed while the engine stayed
        // stopped.
        Assert.NotEqual(JsonValueKind.Null, fixture.Market.GetProperty("calendar").GetProperty("updatedUtc").ValueKind);

        // All thirteen sources were asked of the stand-in; all but the failing ECB answered.
        var feeds = Poll.Feeds(await Poll.JsonAsync(fixture.Server, "/api/system")).ToList();
        // Thirteen is the calendar plus the twelve RSS paths.
        Assert.Equal(13, feeds.Count);
        // Every source resolves to the local stub, so no request left the machine.
        Assert.All(feeds, f => Assert.Equal("127.0.0.1", f.GetProperty("host").GetString()));
        Assert.All(feeds.Where(f => f.GetProperty("name").GetString() != "ECB"),
            f => Assert.NotEqual(JsonValueKind.Null, f.GetProperty("lastSuccessUtc").ValueKind));
    }

    [Fact]
    public void Market_shows_events_with_impact_and_blackout_news_and_sentiment_per_currency()
    {
        // ToDictionary throws if two events share a title.
        var events = Poll.Events(fixture.Market).ToDictionary(e => e.GetProperty("title").GetString()!);
        // 20 minutes ahead, inside the 45-minute blackout of the factory strategy, for the baskets holding USD.
        var cpi = events["Stand-in CPI m/m"];
        Assert.Equal("High", cpi.GetProperty("impact").GetString());
        Assert.True(cpi.GetProperty("blackout").GetBoolean());
        Assert.Contains("EURUSD/USDCHF", cpi.GetProperty("affectsBaskets").EnumerateArray().Select(b => b.GetString()));
        // Six hours ahead, this High event falls outside the blackout.
        Assert.False(events["Stand-in Main Refinancing Rate"].GetProperty("blackout").GetBoolean());
        // Medium is listed but never a blackout; GBP is in no basket. Low is outside the default filter.
        Assert.Equal("Medium", events["Stand-in Retail Sales m/m"].GetProperty("impact").GetString());
        Assert.False(events["Stand-in Retail Sales m/m"].GetProperty("blackout").GetBoolean());
        Assert.Empty(events["Stand-in Retail Sales m/m"].GetProperty("affectsBaskets").EnumerateArray());
        // The Low-impact Trade Balance is dropped entirely.
        Assert.DoesNotContain("Stand-in Trade Balance", events.Keys);

        var news = fixture.Market.GetProperty("news").GetProperty("items").EnumerateArray().ToList();
        // Single fails if the item is missing or listed twice.
        var euro = news.Single(n => n.GetProperty("title").GetString() == "Euro rises as ECB turns hawkish on rate hike");
        Assert.Equal("FXStreet", euro.GetProperty("source").GetString());
        Assert.Contains("EUR", euro.GetProperty("currencies").EnumerateArray().Select(c => c.GetString()));

        var sentiment = fixture.Market.GetProperty("sentiment").EnumerateArray().ToDictionary(s => s.GetProperty("currency").GetString()!);
        // EUR's hawkish headline must give positive 1-hour and 4-hour scores, while USD's falling
        // headline must give a negative 1-hour score.
        Assert.True(sentiment["EUR"].GetProperty("net1h").GetDouble() > 0);
        Assert.True(sentiment["EUR"].GetProperty("hawkish4h").GetDouble() > 0);
        Assert.True(sentiment["USD"].GetProperty("net1h").GetDouble() < 0);
    }

    [Fact]
    public async Task A_failing_feed_falls_back_to_its_cache_and_shows_its_state()
    {
        var ecb = Poll.Feeds(await Poll.JsonAsync(fixture.Server, "/api/system")).Single(f => f.GetProperty("name").GetString() == "ECB");
        // At least one failure, with the 503 in lastError, no success ever recorded, and a backoff
        // time set.
        Assert.True(ecb.GetProperty("failures").GetInt32() >= 1);
        Assert.Contains("503", ecb.GetProperty("lastError").GetString());
        Assert.Equal(JsonValueKind.Null, ecb.GetProperty("lastSuccessUtc").ValueKind);
        Assert.NotEqual(JsonValueKind.Null, ecb.GetProperty("backoffUntilUtc").ValueKind);

        // The cached copy was read instead, tagged with the source's currency.
        var cached = fixture.Market.GetProperty("news").GetProperty("items").EnumerateArray()
            .Single(n => n.GetProperty("title").GetString() == StoppedServerWithFeeds.CachedEcbTitle);
        Assert.Equal("ECB", cached.GetProperty("source").GetString());
        Assert.Contains("EUR", cached.GetProperty("currencies").EnumerateArray().Select(c => c.GetString()));
    }
}

/// <summary>
/// A server started with its engine stopped over the eToro stand-in; after the first context refresh a
/// high-impact CHF event is added to the calendar and the engine is started.
/// </summary>
public sealed class RunningServerWithFeeds : IAsyncLifetime
{
    /// <summary>
    /// The CHF event that is added only after the first refresh.
    /// </summary>
    public const string SnbTitle = "Stand-in SNB Policy Rate";
    private EtoroStubProcess _etoro = null!;
    private FeedsStubProcess _feeds = null!;
    internal ServerProcess Server { get; private set; } = null!;

    /// <summary>
    /// Rewrites calendar.json in full each time. With withSnb it adds the high-impact CHF event 20
    /// minutes ahead alongside the GBP one.
    /// </summary>
    private void WriteCalendar(bool withSnb)
    {
        var events = new List<object> { new { title = "Stand-in Retail Sales m/m", country = "GBP", date = "+2h", impact = "Medium" } };
        if (withSnb) events.Add(new { title = SnbTitle, country = "CHF", date = "+20m", impact = "High", forecast = "1.50%", previous = "1.75%" });
        _feeds.Write("calendar.json", new { paths = new[] { FeedsStubProcess.CalendarPath }, events });
    }

    public async Task InitializeAsync()
    {
        _etoro = await EtoroStubProcess.StartAsync(timeScale: 1);
        _feeds = await FeedsStubProcess.StartAsync();
        WriteCalendar(withSnb: false);
        // API keys from the environment let the engine start. The config points etoro.baseUrl at
        // the eToro stub and polls every 2 seconds.
        Server = ServerProcess.Start("--no-autostart --port {port}",
            new Dictionary<string, string> { ["ETORO_API_KEY"] = "chiave-api", ["ETORO_USER_KEY"] = "chiave-utente" },
            $"{{\"etoro\":{{\"baseUrl\":\"{_etoro.BaseUrl}\"}},\"run\":{{\"pollSeconds\":2,\"feedsBaseUrl\":\"{_feeds.BaseUrl}\"}}}}");
        await Server.WaitReadyAsync();
        // The first refresh carries only the GBP event, so seeing it marks the calendar as read
        // before the SNB event exists.
        var market = await Poll.UntilAsync(Server, "/api/market", m => Poll.HasEvent(m, "Stand-in Retail Sales m/m"));
        if (!Poll.HasEvent(market, "Stand-in Retail Sales m/m"))
            throw new InvalidOperationException("no refresh with the engine stopped:\n" + Server.Output + "\n" + _feeds.Output);

        // The stopped server's next refresh is ten minutes away: the SNB event can only come from the engine's.
        WriteCalendar(withSnb: true);
        // Health before the start, kept only for the error message if the engine never reaches
        // running.
        var start = await Poll.JsonAsync(Server, "/api/health");
        using var reply = await Server.PostJsonAsync("/api/commands/start");
        var started = JsonDocument.Parse(await reply.Content.ReadAsStringAsync()).RootElement;
        // The start command's JSON reply must carry ok true, otherwise initialization fails with
        // the reply and the server output.
        if (!started.GetProperty("ok").GetBoolean())
            throw new InvalidOperationException("engine not started: " + started + "\n" + Server.Output);
        var health = await Poll.UntilAsync(Server, "/api/health", h => h.GetProperty("state").GetString() == "running");
        if (health.GetProperty("state").GetString() != "running")
            throw new InvalidOperationException($"engine not running ({start} -> {health}):\n" + Server.Output + "\n" + _etoro.Output);
    }

    public async Task DisposeAsync()
    {
        // The server is stopped before both stubs, so it does not keep polling after they are
        // gone.
        Server?.Dispose();
        if (_feeds is not null) await _feeds.DisposeAsync();
        if (_etoro is not null) await _etoro.DisposeAsync();
    }
}

/// <summary>The context jobs of a running engine.</summary>
public class FeedsRunningTests(RunningServerWithFeeds fixture) : IClassFixture<RunningServerWithFeeds>
{
    [Fact]
    public async Task Engine_running_the_context_is_refreshed()
    {
        // Waits up to the 40-second default for the SNB event, then asserts with the server output
        // if it never arrived.
        var market = await Poll.UntilAsync(fixture.Server, "/api/market", m => Poll.HasEvent(m, RunningServerWithFeeds.SnbTitle));
        Assert.True(Poll.HasEvent(market, RunningServerWithFeeds.SnbTitle), fixture.Server.Output);
        Assert.Equal("running", (await Poll.JsonAsync(fixture.Server, "/api/health")).GetProperty("state").GetString());
    }

    [Fact]
    public async Task A_basket_evaluation_sees_the_next_high_impact_event_of_its_currencies()
    {
        // Picks one basket row by name. Single fails on a missing or repeated name.
        static JsonElement Basket(JsonElement snapshot, string name) =>
            snapshot.GetProperty("baskets").EnumerateArray().Single(b => b.GetProperty("name").GetString() == name);
        // Polls until the CHF basket has an upcoming event counted in minutes.
        var snapshot = await Poll.UntilAsync(fixture.Server, "/api/snapshot",
            s => Basket(s, "EURUSD/USDCHF").GetProperty("minutesToEvent").ValueKind == JsonValueKind.Number);

        // EURUSD/USDCHF holds CHF: the SNB decision about 20 minutes ahead.
        var chf = Basket(snapshot, "EURUSD/USDCHF");
        Assert.Equal(JsonValueKind.Number, chf.GetProperty("minutesToEvent").ValueKind);
        // The event was written 20 minutes ahead before the engine started. The range allows the
        // count to have dropped by up to ten minutes by the time of this read.
        Assert.InRange(chf.GetProperty("minutesToEvent").GetInt32(), 10, 20);
        Assert.Contains(RunningServerWithFeeds.SnbTitle, chf.GetProperty("nextEvent").GetString());
        // AUDUSD/USDCAD holds no CHF, and the GBP event is neither its currency nor high impact.
        var cad = Basket(snapshot, "AUDUSD/USDCAD");
        // Null means no upcoming event for the basket's currencies, and nextEvent must not name
        // either calendar event.
        Assert.Equal(JsonValueKind.Null, cad.GetProperty("minutesToEvent").ValueKind);
        Assert.DoesNotContain("Stand-in", cad.GetProperty("nextEvent").GetString());
    }
}
