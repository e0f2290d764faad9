using System.Text.Json;
using System.Text.Json.Nodes;
using Selvedex.Tests.Engine;
using Selvedex.Tests.Server;

namespace Selvedex.Tests.Telegram;

/// <summary>
/// The server program (a child process, <see cref="ServerProcess"/>) with Telegram on the Telegram stand-in and, when given,
/// the engine trading on the eToro stand-in (keys and bot token imported from the environment at the first start).
/// </summary>
internal sealed class TelegramServer : IAsyncDisposable
{
    private TelegramServer(ServerProcess server, TelegramStubProcess telegram, string root)
    {
        Server = server;
        Telegram = telegram;
        Root = root;
    }

    public ServerProcess Server { get; }
    public TelegramStubProcess Telegram { get; }
    /// <summary>The temporary folder with config/ (SELVEDEX_CONFIG_DIR) and data/ (SELVEDEX_DATA_DIR).</summary>
    public string Root { get; }

    /// <summary>
    /// Starts the server. <paramref name="withToken"/> imports the bot token from TELEGRAM_BOT_TOKEN; <paramref name="etoro"/>
    /// lets the engine start on that stand-in (else --no-autostart); <paramref name="telegram"/> adds or overrides keys of
    /// notifications.telegram; <paramref name="seed"/> writes files into the configuration and data folders before the start;
    /// <paramref name="environment"/> is added to the server's (e.g. <see cref="FakeClock"/>).
    /// </summary>
    public static async Task<TelegramServer> StartAsync(bool withToken, EtoroStubProcess? etoro = null,
        Dictionary<string, JsonNode>? telegram = null, Action<string, string>? seed = null,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        var tg = await TelegramStubProcess.StartAsync();
        var root = Directory.CreateTempSubdirectory("selvedex-tg-").FullName;
        string configDir = Directory.CreateDirectory(Path.Combine(root, "config")).FullName;
        string data = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
        var block = new JsonObject
        {
            ["enabled"] = true, ["chatId"] = TelegramStubProcess.ChatId, ["baseUrl"] = tg.BaseUrl,
            ["hourlyStatus"] = false, ["eventAlerts"] = true, ["dailySummaryUtcHour"] = -1, ["commands"] = true,
        };
        foreach (var (k, v) in telegram ?? []) block[k] = v.DeepClone();
        var config = new JsonObject
        {
            ["run"] = new JsonObject { ["pollSeconds"] = 2 },
            ["notifications"] = new JsonObject { ["telegram"] = block },
        };
        if (etoro is not null) config["etoro"] = new JsonObject { ["baseUrl"] = etoro.BaseUrl };
        File.WriteAllText(Path.Combine(configDir, "selvedex.json"), config.ToJsonString());
        seed?.Invoke(configDir, data);
        var env = new Dictionary<string, string> { ["SELVEDEX_CONFIG_DIR"] = configDir, ["SELVEDEX_DATA_DIR"] = data };
        if (withToken) env["TELEGRAM_BOT_TOKEN"] = TelegramStubProcess.Token;
        foreach (var (k, v) in environment ?? new Dictionary<string, string>()) env[k] = v;
        if (etoro is not null)
        {
            env["ETORO_API_KEY"] = "chiave-api";
            env["ETORO_USER_KEY"] = "chiave-utente";
        }
        var server = ServerProcess.Start(etoro is null ? "--port {port} --no-autostart" : "--port {port}", env);
        var run = new TelegramServer(server, tg, root);
        try
        {
            await server.WaitReadyAsync();
        }
        catch
        {
            await run.DisposeAsync();
            throw;
        }
        return run;
    }

    /// <summary>The JSON reply of a web API call, with its status.</summary>
    public async Task<(int Status, JsonElement Body)> CallAsync(HttpMethod method, string path, string? json = null)
    {
        using var request = new HttpRequestMessage(method, path);
        // Every POST and DELETE carries a JSON content type, as the web UI sends them.
        if (method != HttpMethod.Get) request.Content = new StringContent(json ?? "{}", System.Text.Encoding.UTF8, "application/json");
        using var reply = await Server.Http.SendAsync(request);
        using var doc = JsonDocument.Parse(await reply.Content.ReadAsStringAsync());
        return ((int)reply.StatusCode, doc.RootElement.Clone());
    }

    /// <summary>Writes the factory strategy.json into <paramref name="configDir"/> with <paramref name="changes"/> applied.</summary>
    public static void Strategy(string configDir, Dictionary<string, JsonNode> changes)
    {
        string path = Path.Combine(configDir, "strategy.json");
        Selvedex.Engine.Configuration.AppPaths.SeedStrategyFile(path);
        Selvedex.Engine.Configuration.ConfigWriter.Apply(path, changes, []);
    }

    /// <summary>The server's and the stand-ins' output, for an assertion message.</summary>
    public string Output => Server.Output + Environment.NewLine + "--- telegram" + Environment.NewLine + Telegram.Output;

    public async ValueTask DisposeAsync()
    {
        Server.Dispose();
        await Telegram.DisposeAsync();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
