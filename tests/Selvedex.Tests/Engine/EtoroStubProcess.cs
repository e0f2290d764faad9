using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Selvedex.Tests.Engine;

/// <summary>
/// The eToro stand-in (stubs/etoro) as a child process on a free HTTPS port; killed on dispose. Its certificate
/// (stubs/certs/server.pfx) and the trusted CA come from stubs/cert.sh, which runs before the tests.
/// </summary>
internal sealed class EtoroStubProcess : IAsyncDisposable
{
    private readonly Process _process;
    private readonly ConcurrentQueue<string> _output = new();

    private EtoroStubProcess(Process process, string baseUrl)
    {
        _process = process;
        BaseUrl = baseUrl;
        Http = new HttpClient { BaseAddress = new Uri(baseUrl + "/"), Timeout = TimeSpan.FromSeconds(10) };
    }

    public string BaseUrl { get; }
    public HttpClient Http { get; }
    public string Output => string.Join(Environment.NewLine, _output.TakeLast(40));

    /// <summary>Starts the stand-in with <paramref name="timeScale"/> simulated seconds per real second (and extra environment variables).</summary>
    public static async Task<EtoroStubProcess> StartAsync(double timeScale, IReadOnlyDictionary<string, string>? environment = null)
    {
        string root = RepoRoot();
        string cert = Path.Combine(root, "stubs", "certs", "server.pfx");
        if (!File.Exists(cert))
            throw new InvalidOperationException($"{cert} missing: run `bash stubs/cert.sh` before the tests");
        string dll = BuiltStub(root);
        int port;
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        var start = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { dll, "--urls", $"https://127.0.0.1:{port}", "--cert", cert,
                "--time-scale", timeScale.ToString(System.Globalization.CultureInfo.InvariantCulture) },
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        foreach (var (name, value) in environment ?? new Dictionary<string, string>()) start.Environment[name] = value;
        var stub = new EtoroStubProcess(Process.Start(start)!, $"https://127.0.0.1:{port}");
        stub._process.OutputDataReceived += (_, e) => { if (e.Data is not null) stub._output.Enqueue(e.Data); };
        stub._process.ErrorDataReceived += (_, e) => { if (e.Data is not null) stub._output.Enqueue(e.Data); };
        stub._process.BeginOutputReadLine();
        stub._process.BeginErrorReadLine();
        for (var end = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < end && !stub._process.HasExited; await Task.Delay(200))
        {
            try { await stub.StateAsync(); return stub; }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
        }
        string output = stub.Output;
        await stub.DisposeAsync();
        throw new InvalidOperationException("the eToro stand-in did not answer:" + Environment.NewLine + output);
    }

    /// <summary>The stand-in's account state (positions, trades, orders), from its test hook.</summary>
    public async Task<JsonElement> StateAsync() => await Http.GetFromJsonAsync<JsonElement>("stub/state");

    /// <summary>Opens a position on the demo account as if from the eToro app; returns its position id.</summary>
    public async Task<long> OpenAsync(string symbol, bool isBuy, double units)
    {
        using var reply = await Http.PostAsJsonAsync("stub/positions", new { symbol, isBuy, units, leverage = 10 });
        var body = await reply.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(reply.IsSuccessStatusCode, body.ToString());
        return body.GetProperty("positionId").GetInt64();
    }

    /// <summary>The stand-in built from the current sources; built first when missing or older than them.</summary>
    private static string BuiltStub(string root)
    {
        string project = Path.Combine(root, "stubs", "etoro");
        DateTime sources = Directory.EnumerateFiles(project, "*.cs*").Max(File.GetLastWriteTimeUtc);
        string? Newest() => Directory.Exists(Path.Combine(project, "bin"))
            ? Directory.EnumerateFiles(Path.Combine(project, "bin"), "EtoroStub.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
            : null;
        if (Newest() is { } dll && File.GetLastWriteTimeUtc(dll) >= sources) return dll;
        using var build = Process.Start(new ProcessStartInfo("dotnet", ["build", Path.Combine(project, "EtoroStub.csproj")])
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        })!;
        string log = build.StandardOutput.ReadToEnd() + build.StandardError.ReadToEnd();
        build.WaitForExit();
        return build.ExitCode == 0 && Newest() is { } built ? built
            : throw new InvalidOperationException("dotnet build stubs/etoro/EtoroStub.csproj failed:" + Environment.NewLine + log);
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
        Http.Dispose();
        if (!_process.HasExited)
        {
            _process.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync();
        }
        _process.Dispose();
    }
}
