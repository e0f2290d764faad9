/*
 * Runs the server program as a child process and checks what it does over HTTP, through its
 * printed messages and through its exit codes. ServerProcess starts the server DLL with `dotnet`
 * on a chosen or free port, with fresh temporary config and data folders. It collects stdout and
 * stderr into one locked buffer that the tests poll for messages. A test first calls
 * WaitReadyAsync, then sends requests through Http, and finally disposes the object, which kills
 * the process and deletes the folders. HealthAsync runs a separate short-lived `--health` process
 * against a port.
 */
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Selvedex.Tests.Server;

/// <summary>
/// The server program run as a child process (<c>dotnet Selvedex.Server.dll</c>) on a free port,
/// with temporary config and data folders.
/// </summary>
internal sealed class ServerProcess : IDisposable
{
    /// <summary>
    /// The server child process; this class owns it and disposes it in Dispose.
    /// </summary>
    private readonly Process _process;
    /// <summary>
    /// Lines from both streams arrive on other threads, so every read and append locks on this
    /// builder.
    /// </summary>
    private readonly StringBuilder _output = new();
    /// <summary>
    /// The constructor replaces this empty list with the one Start filled, so Dispose deletes every
    /// folder Start created.
    /// </summary>
    private readonly List<string> _folders = [];

    public int Port { get; }
    public HttpClient Http { get; }

    private ServerProcess(Process process, int port, List<string> folders)
    {
        _process = process;
        _folders = folders;
        Port = port;
        // Redirects are not followed so tests can check the 302 and its Location header. Cookies
        // are not stored, so a session cookie is only sent when a test adds it by hand.
        Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            BaseAddress = new Uri($"http://localhost:{port}"),
            Timeout = TimeSpan.FromSeconds(15),
        };
    }

    /// <summary>
    /// Returns a snapshot of everything printed so far, taken under the same lock the output
    /// handlers use.
    /// </summary>
    public string Output { get { lock (_output) return _output.ToString(); } }

    public static int FreePort() => StubHost.FreePort();

    /// <summary>Starts the program; <paramref name="configJson"/> seeds selvedex.json in the config folder.</summary>
    public static ServerProcess Start(string args, IDictionary<string, string>? env = null, string? configJson = null, int? port = null)
    {
        var folders = new List<string>();
        // Records each folder it creates so Dispose can delete it later.
        string Temp()
        {
            var d = Directory.CreateTempSubdirectory("selvedex-test-").FullName;
            folders.Add(d);
            return d;
        }
        var configDir = Temp();
        if (configJson is not null) File.WriteAllText(Path.Combine(configDir, "selvedex.json"), configJson);
        // A caller-supplied port allows starting a second server on a port that is already taken.
        var p = port ?? FreePort();
        var info = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "Selvedex.Server.dll") },
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // Arguments are split on spaces, so none can contain one. For example, "--sample --port
        // {port}" with port 5123 becomes the three arguments --sample, --port and 5123.
        foreach (var a in args.Replace("{port}", p.ToString()).Split(' ', StringSplitOptions.RemoveEmptyEntries)) info.ArgumentList.Add(a);
        // Removes these inherited variables so the test runner's own environment cannot set a
        // password, token or port in the child. The env entries added below can still set them.
        foreach (var name in new[] { "SELVEDEX_PASSWORD", "SELVEDEX_WEB_TOKEN", "SELVEDEX_WEB_PORT", "SELVEDEX_IN_CONTAINER" }) info.Environment.Remove(name);
        info.Environment["SELVEDEX_CONFIG_DIR"] = configDir;
        info.Environment["SELVEDEX_DATA_DIR"] = Temp();
        // Applied last, so a test's variables override the folder settings above.
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) info.Environment[k] = v;
        var process = new Process { StartInfo = info };
        var server = new ServerProcess(process, p, folders);
        // Data is null when a stream closes; AppendLine(null) then adds only a line break.
        process.OutputDataReceived += (_, e) => { lock (server._output) server._output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (server._output) server._output.AppendLine(e.Data); };
        // Handlers are attached before Start; asynchronous reading can begin only after Start.
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Closing stdin gives the child end-of-input at once instead of an open pipe.
        process.StandardInput.Close();
        return server;
    }

    /// <summary>Waits until /api/health answers (any status), or the process ends.</summary>
    public async Task WaitReadyAsync()
    {
        // Any HTTP response, whatever its status, counts as ready. Only connection failures are
        // retried, every 100 ms, until 30 seconds pass or the process exits; then the collected
        // output is thrown.
        var until = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < until && !_process.HasExited)
        {
            try
            {
                using var r = await Http.GetAsync("/api/health");
                return;
            }
            catch (HttpRequestException) { await Task.Delay(100); }
        }
        throw new InvalidOperationException("il server non risponde:\n" + Output);
    }

    /// <summary>Waits until the output holds <paramref name="text"/> (lines after the web start come a moment later).</summary>
    public async Task<bool> SaysAsync(string text)
    {
        // Polls up to 100 times at 100 ms, about ten seconds; the final check decides the result.
        for (var i = 0; i < 100 && !Output.Contains(text, StringComparison.Ordinal); i++) await Task.Delay(100);
        return Output.Contains(text, StringComparison.Ordinal);
    }

    public async Task<int> WaitExitAsync(TimeSpan timeout)
    {
        // If the timeout passes first, the wait throws OperationCanceledException instead of
        // returning an exit code.
        using var cts = new CancellationTokenSource(timeout);
        await _process.WaitForExitAsync(cts.Token);
        return _process.ExitCode;
    }

    /// <summary>
    /// Imported from libc, so Terminate works only where that library exists.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);

    /// <summary>
    /// Sends signal 15 (SIGTERM) so the server can shut down in order, unlike the forced Kill in
    /// Dispose. The assert checks that kill returned 0.
    /// </summary>
    public void Terminate() => Assert.Equal(0, kill(_process.Id, 15));

    public Task<HttpResponseMessage> PostJsonAsync(string path, string json = "{}") =>
        Http.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json"));

    public void Dispose()
    {
        // Kill(true) ends the whole process tree if the server is still running.
        if (!_process.HasExited) _process.Kill(true);
        _process.Dispose();
        Http.Dispose();
        foreach (var d in _folders)
        {
            // Folders that cannot be deleted are left behind rather than failing the test.
            try { Directory.Delete(d, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Runs <c>--health</c> against the given port and returns its exit code.</summary>
    public static async Task<int> HealthAsync(int port)
    {
        // Only SELVEDEX_WEB_PORT is set; everything else comes from the test runner's environment.
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Selvedex.Server.dll"));
        info.ArgumentList.Add("--health");
        info.Environment["SELVEDEX_WEB_PORT"] = port.ToString();
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEndAsync();
        // Stderr is drained and discarded so a full pipe cannot stall the child.
        _ = process.StandardError.ReadToEndAsync();
        // A child still running after 20 seconds makes the wait throw.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await process.WaitForExitAsync(cts.Token);
        await output;
        return process.ExitCode;
    }
}

public class ServerTests
{
    /// <summary>
    /// The root element is cloned because the JsonDocument it came from is disposed on return.
    /// </summary>
    private static async Task<JsonElement> JsonAsync(HttpResponseMessage response)
    {
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return doc.RootElement.Clone();
    }

    [Fact]
    public async Task Health_WithNoServer_ExitsOne()
    {
        // Nothing listens on a freshly chosen free port, so the health check exits with code 1.
        Assert.Equal(1, await ServerProcess.HealthAsync(ServerProcess.FreePort()));
    }

    [Fact]
    public async Task Sample_OnGivenPort_ServesSyntheticUi_RefusesStartAndSettingWrites()
    {
        using var server = ServerProcess.Start("--sample --port {port}");
        await server.WaitReadyAsync();
        // The start message appears in the output only after the web server is already answering.
        Assert.True(await server.SaysAsync($"in ascolto su http://localhost:{server.Port}/"));

        // --health finds the running server.
        Assert.Equal(0, await ServerProcess.HealthAsync(server.Port));

        // A second server on the taken port exits 6, says so, and leaves no sample folder behind.
        using (var clash = ServerProcess.Start("--sample --port {port}", port: server.Port))
        {
            // Exit code 6 is the failure expected when the web server cannot bind its port.
            Assert.Equal(6, await clash.WaitExitAsync(TimeSpan.FromSeconds(30)));
            Assert.Contains($"il server web non parte sulla porta {server.Port}", clash.Output);
            // Takes the parenthesised path containing selvedex-campione- from the output. If no
            // such path is printed, the empty match fails the assert below, just as a folder still
            // on disk would.
            var folder = Regex.Match(clash.Output, @"\(([^()]*selvedex-campione-[^()]*)\)").Groups[1].Value;
            Assert.False(folder.Length == 0 || Directory.Exists(folder), clash.Output);
        }

        var page = await server.Http.GetStringAsync("/");
        Assert.Contains("/api/stream", page);
        Assert.Contains("name=\"password\"", await server.Http.GetStringAsync("/login"));

        var snapshot = await JsonAsync(await server.Http.GetAsync("/api/snapshot"));
        Assert.Equal("running", snapshot.GetProperty("state").GetString());
        Assert.True(snapshot.GetProperty("baskets").GetArrayLength() > 0);

        // The live stream sends named "snapshot" events.
        using (var stream = await server.Http.GetStreamAsync("/api/stream"))
        using (var reader = new StreamReader(stream))
        {
            string? line;
            // Skips lines until the named event arrives; if the stream ends first, line is null
            // and the assert fails.
            while ((line = await reader.ReadLineAsync()) is not null && line != "event: snapshot") { }
            Assert.Equal("event: snapshot", line);
            Assert.StartsWith("data: {", await reader.ReadLineAsync());
        }

        var log = await JsonAsync(await server.Http.GetAsync("/api/log?limit=50"));
        Assert.True(log.GetProperty("rows").GetArrayLength() > 0);
        foreach (var kind in new[] { "orders", "positions", "periods" })
        {
            var history = await JsonAsync(await server.Http.GetAsync($"/api/history/{kind}"));
            Assert.True(history.GetProperty("rows").GetArrayLength() > 0, kind);
            var csv = await server.Http.GetAsync($"/api/history/{kind}?format=csv");
            Assert.Equal(HttpStatusCode.OK, csv.StatusCode);
        }

        // Starting the engine is refused in sample mode, and the message names the --sample flag.
        var start = await JsonAsync(await server.PostJsonAsync("/api/commands/start"));
        Assert.False(start.GetProperty("ok").GetBoolean());
        Assert.Contains("--sample", start.GetProperty("message").GetString());

        var save = await server.PostJsonAsync("/api/settings", "{\"run.autostart\":\"false\"}");
        Assert.Equal(HttpStatusCode.BadRequest, save.StatusCode);
        var keys = await server.PostJsonAsync("/api/settings/keys", "{\"account\":\"demo\",\"apiKey\":\"a\",\"userKey\":\"b\"}");
        Assert.Equal(HttpStatusCode.BadRequest, keys.StatusCode);
    }

    [Fact]
    public async Task NoAutostartFlag_LeavesEngineStopped_AndSigtermEndsInOrder()
    {
        // The config gives the engine a feeds address, while the flag keeps it from starting.
        using var server = ServerProcess.Start("--no-autostart --port {port}", configJson: "{\"run\":{\"feedsBaseUrl\":\"http://127.0.0.1:9\"}}");
        await server.WaitReadyAsync();
        var health = await JsonAsync(await server.Http.GetAsync("/api/health"));
        Assert.Equal("stopped", health.GetProperty("state").GetString());
        Assert.True(await server.SaysAsync("motore non avviato (--no-autostart)"));

        // SIGTERM must lead to exit code 0 and a shutdown message, after which the port no longer
        // accepts connections.
        server.Terminate();
        Assert.Equal(0, await server.WaitExitAsync(TimeSpan.FromSeconds(20)));
        Assert.Contains("SIGTERM: arresto", server.Output);
        await Assert.ThrowsAsync<HttpRequestException>(() => server.Http.GetAsync("/api/health"));
    }

    [Fact]
    public async Task AutostartOffInSettings_LeavesEngineStopped()
    {
        // The same stopped state comes from run.autostart set to false in the config file.
        using var server = ServerProcess.Start("--port {port}", configJson: "{\"run\":{\"autostart\":false,\"feedsBaseUrl\":\"http://127.0.0.1:9\"}}");
        await server.WaitReadyAsync();
        var health = await JsonAsync(await server.Http.GetAsync("/api/health"));
        Assert.Equal("stopped", health.GetProperty("state").GetString());
        Assert.True(await server.SaysAsync("avvio automatico spento"));
    }

    [Fact]
    public async Task Password_LoginBackoffCookieBearerAndLogout()
    {
        const string password = "prova-password-123";
        // The password comes from SELVEDEX_PASSWORD, which turns on the login checks.
        using var server = ServerProcess.Start("--sample --port {port}", new Dictionary<string, string> { ["SELVEDEX_PASSWORD"] = password });
        await server.WaitReadyAsync();

        var home = await server.Http.GetAsync("/");
        Assert.Equal(HttpStatusCode.Redirect, home.StatusCode);
        Assert.Equal("/login", home.Headers.Location?.OriginalString);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Http.GetAsync("/api/snapshot")).StatusCode);
        Assert.Contains("action=\"/login\"", await server.Http.GetStringAsync("/login"));

        // Builds the form body the login page posts: one password field.
        static FormUrlEncodedContent Form(string p) => new([new KeyValuePair<string, string>("password", p)]);

        // A wrong password waits about a second, then the login page comes back with the message;
        // a second try inside the backoff is refused with 429 and Retry-After.
        var timer = Stopwatch.StartNew();
        // The first wrong login is not awaited, so the second one is sent 600 ms later, inside its
        // roughly one-second delay.
        var wrong = server.Http.PostAsync("/login", Form("sbagliata"));
        await Task.Delay(600);
        var blocked = await server.Http.PostAsync("/login", Form("sbagliata"));
        Assert.Equal((HttpStatusCode)429, blocked.StatusCode);
        Assert.NotNull(blocked.Headers.RetryAfter);
        var wrongReply = await wrong;
        // The wrong reply arrives only after at least a second in all, confirming the delay.
        Assert.True(timer.Elapsed >= TimeSpan.FromSeconds(1));
        Assert.Equal(HttpStatusCode.Unauthorized, wrongReply.StatusCode);
        Assert.Contains("login-error", await wrongReply.Content.ReadAsStringAsync());

        var ok = await server.Http.PostAsync("/login", Form(password));
        Assert.Equal(HttpStatusCode.Redirect, ok.StatusCode);
        // Keeps only the name=value part before the first ';' so it can be sent back as a Cookie
        // header.
        var cookie = ok.Headers.GetValues("Set-Cookie").Single(c => c.StartsWith("selvedex_session=", StringComparison.Ordinal)).Split(';')[0];
        using (var withCookie = new HttpRequestMessage(HttpMethod.Get, "/"))
        {
            withCookie.Headers.Add("Cookie", cookie);
            Assert.Equal(HttpStatusCode.OK, (await server.Http.SendAsync(withCookie)).StatusCode);
        }

        using (var bearer = new HttpRequestMessage(HttpMethod.Get, "/api/system"))
        {
            // The bearer token accepted here is the password itself.
            bearer.Headers.Authorization = new("Bearer", password);
            Assert.Equal(HttpStatusCode.OK, (await server.Http.SendAsync(bearer)).StatusCode);
        }

        // Logout is sent without a cookie and still answers with a redirect and an emptied session
        // cookie.
        var logout = await server.Http.PostAsync("/logout", null);
        Assert.Equal(HttpStatusCode.Redirect, logout.StatusCode);
        Assert.Equal("/login", logout.Headers.Location?.OriginalString);
        Assert.Contains(logout.Headers.GetValues("Set-Cookie"), c => c.StartsWith("selvedex_session=;", StringComparison.Ordinal));
    }
}

/// <summary>Its own class so the minute it waits runs alongside <see cref="ServerTests"/>.</summary>
public class ServerMinutesTests
{
    /// <summary>
    /// The test waits about a minute, so it sits in its own class to run alongside the other tests.
    /// </summary>
    [Fact]
    public async Task Minutes_One_EndsTheProcessInOrder()
    {
        using var server = ServerProcess.Start("--sample --minutes 1 --port {port}");
        await server.WaitReadyAsync();
        Assert.True(await server.SaysAsync("arresto automatico fra 1 minuti"));
        // Finds the sample folder among the temp directories by matching each path against the
        // output; Single requires exactly one match.
        var folder = Directory.GetDirectories(Path.GetTempPath(), "selvedex-campione-*")
            .Single(d => server.Output.Contains(d, StringComparison.Ordinal));

        // 80 seconds covers the one-minute run plus the ordered shutdown.
        Assert.Equal(0, await server.WaitExitAsync(TimeSpan.FromSeconds(80)));
        // The sample folder goes last, after the engine, the web server and the log have stopped.
        Assert.False(Directory.Exists(folder));
    }
}
