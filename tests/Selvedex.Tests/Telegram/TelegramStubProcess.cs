using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Selvedex.Tests.Telegram;

/// <summary>A message of the stand-in's chat log: who wrote it, the text as sent (HTML) and as the user reads it.</summary>
internal sealed record StubMessage(long Id, string From, string Text, string Plain);

/// <summary>
/// The Telegram stand-in (stubs/telegram) as a child process on a free HTTPS port; killed on dispose. Its certificate
/// (stubs/certs/server.pfx) and the trusted CA come from stubs/cert.sh, which runs before the tests.
/// </summary>
internal sealed class TelegramStubProcess : IAsyncDisposable
{
    /// <summary>A token of the usual shape; the stand-in started with it accepts no other.</summary>
    public const string Token = "7012345678:AAF1b2C3d4E5f6G7h8I9j0KlMnOpQrStUvW";
    public const string ChatId = "424242";
    public const string BotName = "selvedex_prova_bot";

    private readonly Process _process;
    private readonly ConcurrentQueue<string> _output = new();

    private TelegramStubProcess(Process process, string baseUrl)
    {
        _process = process;
        BaseUrl = baseUrl;
        Http = new HttpClient { BaseAddress = new Uri(baseUrl + "/"), Timeout = TimeSpan.FromSeconds(10) };
    }

    public string BaseUrl { get; }
    public HttpClient Http { get; }
    public string Output => string.Join(Environment.NewLine, _output.TakeLast(40));

    /// <summary>Starts the stand-in that accepts only <see cref="Token"/> and calls itself <see cref="BotName"/>.</summary>
    public static async Task<TelegramStubProcess> StartAsync()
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
            ArgumentList = { dll, "--urls", $"https://127.0.0.1:{port}", "--cert", cert, "--token", Token, "--username", BotName },
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        var stub = new TelegramStubProcess(Process.Start(start)!, $"https://127.0.0.1:{port}");
        stub._process.OutputDataReceived += (_, e) => { if (e.Data is not null) stub._output.Enqueue(e.Data); };
        stub._process.ErrorDataReceived += (_, e) => { if (e.Data is not null) stub._output.Enqueue(e.Data); };
        stub._process.BeginOutputReadLine();
        stub._process.BeginErrorReadLine();
        for (var end = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < end && !stub._process.HasExited; await Task.Delay(200))
        {
            try { await stub.MessagesAsync(); return stub; }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
        }
        string output = stub.Output;
        await stub.DisposeAsync();
        throw new InvalidOperationException("the Telegram stand-in did not answer:" + Environment.NewLine + output);
    }

    /// <summary>The user writes <paramref name="text"/> to the bot from <paramref name="chatId"/>.</summary>
    public async Task PostAsync(string text, string chatId = ChatId)
    {
        using var reply = await Http.PostAsJsonAsync("stub/chat", new { chatId, text });
        Assert.True(reply.IsSuccessStatusCode, await reply.Content.ReadAsStringAsync());
    }

    /// <summary>What the bot sent to <paramref name="chatId"/> after message <paramref name="after"/>.</summary>
    public async Task<List<StubMessage>> MessagesAsync(string chatId = ChatId, long after = 0)
    {
        var body = await Http.GetFromJsonAsync<JsonElement>($"stub/messages?chatId={chatId}&after={after}");
        return body.GetProperty("messages").EnumerateArray().Select(m => new StubMessage(m.GetProperty("messageId").GetInt64(),
            m.GetProperty("from").GetString()!, m.GetProperty("text").GetString()!, m.GetProperty("plain").GetString()!)).ToList();
    }

    /// <summary>The first message of the bot after <paramref name="after"/> that holds <paramref name="text"/>; null if none comes in time.</summary>
    public async Task<StubMessage?> WaitForAsync(string text, long after = 0, double seconds = 20, string chatId = ChatId)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); ; await Task.Delay(200))
        {
            if ((await MessagesAsync(chatId, after)).FirstOrDefault(m => m.Plain.Contains(text, StringComparison.Ordinal)) is { } found)
                return found;
            if (DateTime.UtcNow > end) return null;
        }
    }

    /// <summary>The id of the chat's last message so far (the user's included): a mark to read what comes after it.</summary>
    public async Task<long> MarkAsync()
    {
        var body = await Http.GetFromJsonAsync<JsonElement>($"stub/chat?chatId={ChatId}");
        return body.GetProperty("messages").EnumerateArray().Select(m => m.GetProperty("messageId").GetInt64()).DefaultIfEmpty(0).Max();
    }

    /// <summary>Posts a command and waits for the bot's first message after it that holds <paramref name="expected"/>.</summary>
    public async Task<StubMessage> AskAsync(string command, string expected, double seconds = 20)
    {
        var last = await MarkAsync();
        await PostAsync(command);
        return await WaitForAsync(expected, last, seconds)
               ?? throw new Xunit.Sdk.XunitException($"no answer holding \"{expected}\" to {command}; the bot sent:{Environment.NewLine}"
                                                     + string.Join(Environment.NewLine, (await MessagesAsync(after: last)).Select(m => m.Plain))
                                                     + Environment.NewLine + Output);
    }

    /// <summary>The stand-in built from the current sources; built first when missing or older than them.</summary>
    private static string BuiltStub(string root)
    {
        string project = Path.Combine(root, "stubs", "telegram");
        DateTime sources = Directory.EnumerateFiles(project, "*.cs*").Max(File.GetLastWriteTimeUtc);
        string? Newest() => Directory.Exists(Path.Combine(project, "bin"))
            ? Directory.EnumerateFiles(Path.Combine(project, "bin"), "TelegramStub.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
            : null;
        if (Newest() is { } dll && File.GetLastWriteTimeUtc(dll) >= sources) return dll;
        using var build = Process.Start(new ProcessStartInfo("dotnet", ["build", Path.Combine(project, "TelegramStub.csproj")])
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        })!;
        string log = build.StandardOutput.ReadToEnd() + build.StandardError.ReadToEnd();
        build.WaitForExit();
        return build.ExitCode == 0 && Newest() is { } built ? built
            : throw new InvalidOperationException("dotnet build stubs/telegram/TelegramStub.csproj failed:" + Environment.NewLine + log);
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
