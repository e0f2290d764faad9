/*
 * Runs a stub web app from stubs/<folder> as a child dotnet process for the tests. LaunchAsync
 * first gets a DLL from BuiltStubAsync, which rebuilds the project under a per-folder gate when no
 * DLL is at least as new as the sources. It then picks a free loopback port, sets BaseUrl and
 * Http, starts the process with stdout and stderr queued, and polls the caller's ready check for
 * up to 30 seconds. Subclasses call LaunchAsync once, and DisposeAsync kills the process tree.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Selvedex.Tests;

/// <summary>
/// A stand-in (stubs/&lt;folder&gt;) as a child process on a free loopback port: built first when stale, its output kept,
/// killed on dispose.
/// </summary>
internal abstract class StubHost : IAsyncDisposable
{
    /// <summary>
    /// Static, so every instance shares one gate per folder: parallel tests never build the same
    /// stub twice at once, while different folders build concurrently.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> BuildGates = new();
    /// <summary>
    /// Both output handlers enqueue here, and they can fire on different threads.
    /// </summary>
    private readonly ConcurrentQueue<string> _output = new();
    private Process? _process;

    public string BaseUrl { get; private set; } = "";
    /// <summary>
    /// Assigned only in LaunchAsync, so it is null before then; DisposeAsync uses ?. for that case.
    /// </summary>
    public HttpClient Http { get; private set; }
    public string Output => string.Join(Environment.NewLine, _output.TakeLast(40));

    /// <summary>A free loopback port.</summary>
    public static int FreePort()
    {
        // Port 0 lets the OS choose. The listener is released on return, so another process could
        // take the port before the stub binds it.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>The HTTPS certificate stubs/certs/server.pfx, made by stubs/cert.sh.</summary>
    protected static string Cert()
    {
        string cert = Path.Combine(RepoRoot(), "stubs", "certs", "server.pfx");
        return File.Exists(cert) ? cert
            : throw new InvalidOperationException($"{cert} missing: run `bash stubs/cert.sh` before the tests");
    }

    /// <summary>Builds (when stale) and starts stubs/<paramref name="folder"/> with <paramref name="args"/> on a free port,
    /// and returns once <paramref name="ready"/> answers; else disposes and throws.</summary>
    protected async Task LaunchAsync(string folder, string project, string scheme, string name, IEnumerable<string> args,
        Func<Task> ready, IReadOnlyDictionary<string, string>? environment = null)
    {
        string dll = await BuiltStubAsync(folder, project);
        // The same URL goes to the stub through --urls, so client and server agree on scheme and
        // port.
        BaseUrl = $"{scheme}://127.0.0.1:{FreePort()}";
        Http = new HttpClient { BaseAddress = new Uri(BaseUrl + "/"), Timeout = TimeSpan.FromSeconds(10) };
        var start = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { dll, "--urls", BaseUrl },
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // Entries override inherited variables with the same name.
        foreach (var (key, value) in environment ?? new Dictionary<string, string>()) start.Environment[key] = value;
        _process = Process.Start(start)!;
        // A null Data marks the end of the stream, so it is not queued.
        _process.OutputDataReceived += (_, e) => { if (e.Data is not null) _output.Enqueue(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data is not null) _output.Enqueue(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // The loop also stops early if the process has already exited, and it waits 200 ms after
        // each failed try.
        for (var end = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < end && !_process.HasExited; await Task.Delay(200))
        {
            // Only connection failures and timeouts mean "not ready yet"; any other exception from
            // ready propagates.
            try { await ready(); return; }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
        }
        string output = Output;
        await DisposeAsync();
        throw new InvalidOperationException($"the {name} stand-in did not answer:" + Environment.NewLine + output);
    }

    /// <summary>The stand-in built from the current sources; built first when missing or older than them.</summary>
    private static async Task<string> BuiltStubAsync(string folder, string project)
    {
        string dir = Path.Combine(RepoRoot(), "stubs", folder);
        // Only the top folder is read, and the pattern matches both .cs and .csproj. An empty
        // folder makes Max throw.
        DateTime sources = Directory.EnumerateFiles(dir, "*.cs*").Max(File.GetLastWriteTimeUtc);
        // Searches bin recursively, so whichever build configuration was written most recently
        // wins.
        string? Newest() => Directory.Exists(Path.Combine(dir, "bin"))
            ? Directory.EnumerateFiles(Path.Combine(dir, "bin"), project + ".dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
            : null;
        var gate = BuildGates.GetOrAdd(folder, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync();
        try
        {
            // Checked inside the gate, so a caller that waited sees the DLL the previous holder
            // just built and skips the build.
            if (Newest() is { } dll && File.GetLastWriteTimeUtc(dll) >= sources) return dll;
            using var build = Process.Start(new ProcessStartInfo("dotnet", ["build", Path.Combine(dir, project + ".csproj")])
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            })!;
            // Reading stderr starts before stdout is awaited, so neither pipe can fill up and
            // stall the build.
            var stderr = build.StandardError.ReadToEndAsync();
            string log = await build.StandardOutput.ReadToEndAsync() + await stderr;
            await build.WaitForExitAsync();
            return build.ExitCode == 0 && Newest() is { } built ? built
                : throw new InvalidOperationException($"dotnet build stubs/{folder}/{project}.csproj failed:" + Environment.NewLine + log);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>The folder holding Selvedex.slnx: above the test binaries, or above this source file.</summary>
    private static string RepoRoot([CallerFilePath] string source = "")
    {
        // The build directory and the working directory come first. The compile-time source path
        // is the fallback when the binaries sit outside the repository.
        foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory(), Path.GetDirectoryName(source)! })
            for (var dir = new DirectoryInfo(start); dir is not null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "Selvedex.slnx")))
                    return dir.FullName;
        throw new InvalidOperationException("Selvedex.slnx not found above " + AppContext.BaseDirectory);
    }

    public virtual async ValueTask DisposeAsync()
    {
        Http?.Dispose();
        if (_process is null) return;
        if (!_process.HasExited)
        {
            // Ends the stub together with any processes it started, then waits so the port and
            // files are released.
            _process.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync();
        }
        _process.Dispose();
    }
}
