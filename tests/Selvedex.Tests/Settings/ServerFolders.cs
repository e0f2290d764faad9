using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Selvedex.Tests.Server;

namespace Selvedex.Tests.Settings;

/// <summary>
/// Temporary config and data folders that outlive one server process, so a second
/// <see cref="Start"/> on the same folders is a restart of the program.
/// </summary>
internal sealed class ServerFolders : IDisposable
{
    public ServerFolders()
    {
        Root = Directory.CreateTempSubdirectory("selvedex-settings-").FullName;
        Directory.CreateDirectory(ConfigDir);
        Directory.CreateDirectory(DataDir);
    }

    public string Root { get; }
    public string ConfigDir => Path.Combine(Root, "config");
    public string DataDir => Path.Combine(Root, "data");
    public string ConfigPath => Path.Combine(ConfigDir, "selvedex.json");

    /// <summary>A selvedex.json that trades on the stand-in, polling every 2 s.</summary>
    public void WriteConfig(string etoroBaseUrl, string extra = "") =>
        File.WriteAllText(ConfigPath,
            $$"""{"etoro":{"baseUrl":"{{etoroBaseUrl}}"},"run":{"pollSeconds":2}{{extra}}}""");

    /// <summary>Starts the server program on these folders; with a password every request carries it as a bearer token.</summary>
    public async Task<ServerProcess> StartAsync(string args, string? password = null, IDictionary<string, string>? env = null)
    {
        var all = new Dictionary<string, string>(env ?? new Dictionary<string, string>())
        {
            ["SELVEDEX_CONFIG_DIR"] = ConfigDir,
            ["SELVEDEX_DATA_DIR"] = DataDir,
        };
        if (password is not null) all["SELVEDEX_PASSWORD"] = password;
        var server = ServerProcess.Start(args, all);
        if (password is not null) server.Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", password);
        await server.WaitReadyAsync();
        return server;
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>JSON calls on the server program's API.</summary>
internal static class Api
{
    public static async Task<JsonElement> GetJsonAsync(this ServerProcess server, string path)
    {
        using var reply = await server.Http.GetAsync(path);
        Assert.True(reply.IsSuccessStatusCode, $"GET {path}: {(int)reply.StatusCode}\n{server.Output}");
        return await BodyAsync(reply);
    }

    public static async Task<(HttpStatusCode Status, JsonElement Body)> SendAsync(this ServerProcess server, HttpMethod method, string path, string json = "{}")
    {
        using var request = new HttpRequestMessage(method, path) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        using var reply = await server.Http.SendAsync(request);
        return (reply.StatusCode, await BodyAsync(reply));
    }

    public static Task<(HttpStatusCode Status, JsonElement Body)> PostAsync(this ServerProcess server, string path, string json = "{}") =>
        server.SendAsync(HttpMethod.Post, path, json);

    /// <summary>Waits until /api/health reports the engine state <paramref name="state"/>.</summary>
    public static async Task WaitStateAsync(this ServerProcess server, string state, int seconds = 30)
    {
        string last = string.Empty;
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(200))
        {
            last = (await server.GetJsonAsync("/api/health")).GetProperty("state").GetString() ?? string.Empty;
            if (last == state) return;
        }
        Assert.Fail($"il motore resta {last}, atteso {state}\n{server.Output}");
    }

    /// <summary>Waits until /api/log holds <paramref name="count"/> lines with <paramref name="text"/>.</summary>
    public static async Task WaitLogAsync(this ServerProcess server, string text, int count = 1, int seconds = 30)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(200))
        {
            var log = await server.GetJsonAsync("/api/log?q=" + Uri.EscapeDataString(text));
            if (log.GetProperty("rows").GetArrayLength() >= count) return;
        }
        Assert.Fail($"il log non ha {count} righe «{text}»\n{server.Output}");
    }

    /// <summary>The string at a dotted path of a JSON object.</summary>
    public static string Str(this JsonElement e, string dotted)
    {
        foreach (var part in dotted.Split('.')) e = e.GetProperty(part);
        return e.ValueKind == JsonValueKind.String ? e.GetString()! : e.GetRawText();
    }

    private static async Task<JsonElement> BodyAsync(HttpResponseMessage reply)
    {
        var text = await reply.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(text.Length == 0 ? "{}" : text);
        return doc.RootElement.Clone();
    }
}
