using System.Text.Json;

namespace Selvedex.Tests.Feeds;

/// <summary>
/// The feeds stand-in (stubs/feeds) as a child process on a free HTTP port, serving the files of its own
/// temporary data folder; killed, and the folder deleted, on dispose.
/// </summary>
internal sealed class FeedsStubProcess : StubHost
{
    private FeedsStubProcess(string dataDir) => DataDir = dataDir;

    public string DataDir { get; }

    /// <summary>The paths of the program's fixed sources (005 FeedContextProvider.DefaultSources) as the stand-in sees them.</summary>
    public const string CalendarPath = "nfs.faireconomy.media/ff_calendar_thisweek.json";
    public static readonly string[] RssPaths =
    [
        "www.fxstreet.com/rss/news", "www.forexlive.com/feed/", "www.federalreserve.gov/feeds/press_all.xml",
        "www.ecb.europa.eu/rss/press.html", "www.bankofengland.co.uk/rss/news", "www.rba.gov.au/rss/rss-cb-media-releases.xml",
        "www.bankofcanada.ca/content_type/press-releases/feed/", "news.google.com/rss/search?q=EURUSD",
        "news.google.com/rss/search?q=\"Swiss National Bank\"", "news.google.com/rss/search?q=RBNZ",
        "news.google.com/rss/search?q=\"Reserve Bank of Australia\"", "news.google.com/rss/search?q=forex dollar",
    ];

    /// <summary>Writes <paramref name="content"/> as JSON into the data folder under <paramref name="name"/>.</summary>
    public void Write(string name, object content) =>
        File.WriteAllText(Path.Combine(DataDir, name), JsonSerializer.Serialize(content));

    /// <summary>Starts the stand-in over a new data folder holding an allow-all robots.txt.</summary>
    public static async Task<FeedsStubProcess> StartAsync()
    {
        string data = Directory.CreateTempSubdirectory("selvedex-feeds-").FullName;
        File.WriteAllText(Path.Combine(data, "robots.txt"), "User-agent: *\nAllow: /\n");
        var stub = new FeedsStubProcess(data);
        await stub.LaunchAsync("feeds", "FeedsStub", "http", "feeds", ["--data", data],
            async () => (await stub.Http.GetAsync("robots.txt")).EnsureSuccessStatusCode());
        return stub;
    }

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        try { Directory.Delete(DataDir, recursive: true); } catch (IOException) { }
    }
}
