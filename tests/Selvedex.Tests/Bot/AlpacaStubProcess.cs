using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Selvedex.Tests.Bot;

/// <summary>
/// The Alpaca stand-in (stubs/alpaca) as a child process on a free loopback port, plain http/ws (the Alpaca
/// options accept http); killed on dispose.
/// </summary>
internal sealed class AlpacaStubProcess : IAsyncDisposable
{
    private readonly Process _process;
    private readonly ConcurrentQueue<string> _output = new();

    private AlpacaStubProcess(Process process, string baseUrl)
    {
        _process = process;
        BaseUrl = baseUrl;
        Http = new HttpClient { BaseAddress = new Uri(baseUrl + "/"), Timeout = TimeSpan.FromSeconds(10) };
    }

    public string BaseUrl { get; }
    public HttpClient Http { get; }
    public string Output => string.Join(Environment.NewLine, _output.TakeLast(40));

    /// <summary>Starts the stand-in requiring this key pair, with <paramref name="timeScale"/> simulated seconds per real second.</summary>
    public static async Task<AlpacaStubProcess> StartAsync(string keyId, string secretKey, double timeScale = 1)
    {
        string dll = BuiltStub(RepoRoot());
        int port;
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        var start = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { dll, "--urls", $"http://127.0.0.1:{port}", "--key-id", keyId, "--secret-key", secretKey,
                "--time-scale", timeScale.ToString(CultureInfo.InvariantCulture) },
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        var stub = new AlpacaStubProcess(Process.Start(start)!, $"http://127.0.0.1:{port}");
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
        throw new InvalidOperationException("the Alpaca stand-in did not answer:" + Environment.NewLine + output);
    }

    /// <summary>Account, positions and orders as the stand-in holds them (its test hook).</summary>
    public async Task<JsonElement> StateAsync() => await Http.GetFromJsonAsync<JsonElement>("stub/state");

    /// <summary>From now on the symbol's price moves this many percent per simulated minute.</summary>
    public async Task DriftAsync(string symbol, double pctPerMinute)
    {
        using var reply = await Http.PostAsJsonAsync("stub/drift", new { symbol, pctPerMinute });
        Assert.True(reply.IsSuccessStatusCode, await reply.Content.ReadAsStringAsync());
    }

    /// <summary>The stand-in built from the current sources; built first when missing or older than them.</summary>
    private static string BuiltStub(string root)
    {
        string project = Path.Combine(root, "stubs", "alpaca");
        DateTime sources = Directory.EnumerateFiles(project, "*.cs*").Max(File.GetLastWriteTimeUtc);
        string? Newest() => Directory.Exists(Path.Combine(project, "bin"))
            ? Directory.EnumerateFiles(Path.Combine(project, "bin"), "AlpacaStub.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
            : null;
        if (Newest() is { } dll && File.GetLastWriteTimeUtc(dll) >= sources) return dll;
        using var build = Process.Start(new ProcessStartInfo("dotnet", ["build", Path.Combine(project, "AlpacaStub.csproj")])
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        })!;
        string log = build.StandardOutput.ReadToEnd() + build.StandardError.ReadToEnd();
        build.WaitForExit();
        return build.ExitCode == 0 && Newest() is { } built ? built
            : throw new InvalidOperationException("dotnet build stubs/alpaca/AlpacaStub.csproj failed:" + Environment.NewLine + log);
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
