using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Selvedex.Tests.Feeds;

/// <summary>
/// The feeds stand-in (stubs/feeds) as a child process on a free HTTP port, serving the files of its own
/// temporary data folder; killed, and the folder deleted, on dispose.
/// </summary>
internal sealed class FeedsStubProcess : IAsyncDisposable
{
    private static readonly SemaphoreSlim BuildGate = new(1, 1);
    private readonly Process _process;
    private readonly ConcurrentQueue<string> _output = new();

    private FeedsStubProcess(Process process, string baseUrl, string dataDir)
    {
        _process = process;
        BaseUrl = baseUrl;
        DataDir = dataDir;
    }

    /// <summary>The value for run.feedsBaseUrl.</summary>
    public string BaseUrl { get; }
    public string DataDir { get; }
    public string Output => string.Join(Environment.NewLine, _output.TakeLast(40));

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
        string root = RepoRoot();
        string dll = await BuiltStubAsync(root);
        string data = Directory.CreateTempSubdirectory("selvedex-feeds-").FullName;
        File.WriteAllText(Path.Combine(data, "robots.txt"), "User-agent: *\nAllow: /\n");
        int port;
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        var start = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { dll, "--urls", $"http://127.0.0.1:{port}", "--data", data },
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        var stub = new FeedsStubProcess(Process.Start(start)!, $"http://127.0.0.1:{port}", data);
        stub._process.OutputDataReceived += (_, e) => { if (e.Data is not null) stub._output.Enqueue(e.Data); };
        stub._process.ErrorDataReceived += (_, e) => { if (e.Data is not null) stub._output.Enqueue(e.Data); };
        stub._process.BeginOutputReadLine();
        stub._process.BeginErrorReadLine();
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        for (var end = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < end && !stub._process.HasExited; await Task.Delay(200))
        {
            try { (await http.GetAsync(stub.BaseUrl + "/robots.txt")).EnsureSuccessStatusCode(); return stub; }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
        }
        string output = stub.Output;
        await stub.DisposeAsync();
        throw new InvalidOperationException("the feeds stand-in did not answer:" + Environment.NewLine + output);
    }

    /// <summary>The stand-in built from the current sources; built first when missing or older than them.</summary>
    private static async Task<string> BuiltStubAsync(string root)
    {
        string project = Path.Combine(root, "stubs", "feeds");
        DateTime sources = Directory.EnumerateFiles(project, "*.cs*").Max(File.GetLastWriteTimeUtc);
        string? Newest() => Directory.Exists(Path.Combine(project, "bin"))
            ? Directory.EnumerateFiles(Path.Combine(project, "bin"), "FeedsStub.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
            : null;
        await BuildGate.WaitAsync();
        try
        {
            if (Newest() is { } dll && File.GetLastWriteTimeUtc(dll) >= sources) return dll;
            using var build = Process.Start(new ProcessStartInfo("dotnet", ["build", Path.Combine(project, "FeedsStub.csproj")])
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            })!;
            var stderr = build.StandardError.ReadToEndAsync();
            string log = await build.StandardOutput.ReadToEndAsync() + await stderr;
            await build.WaitForExitAsync();
            return build.ExitCode == 0 && Newest() is { } built ? built
                : throw new InvalidOperationException("dotnet build stubs/feeds/FeedsStub.csproj failed:" + Environment.NewLine + log);
        }
        finally
        {
            BuildGate.Release();
        }
    }

    /// <summary>The folder holding Selvedex.slnx: above the test binaries, or above this source file.</summary>
    private static string RepoRoot([CallerFilePath] string source = "")
    {
        foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory(), Path.GetDirectoryName(source)! })
            for (var dir = new DirectoryInfo(start); dir is not null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "Selvedex.slnx")))
                    return dir.FullName;
        throw new InvalidOperationException("Selvedex.slnx not found above " + AppContext.BaseDirectory);
    }

    public async ValueTask DisposeAsync()
    {
        if (!_process.HasExited)
        {
            _process.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync();
        }
        _process.Dispose();
        try { Directory.Delete(DataDir, recursive: true); } catch (IOException) { }
    }
}
