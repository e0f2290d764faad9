using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Selvedex.Core.Baskets;
using Selvedex.Engine.Baskets;
using Selvedex.Tests.Engine;

namespace Selvedex.Tests.Settings;

/// <summary>
/// The settings page's jobs through the web API of the server program, its engine trading on the
/// eToro stand-in: describe, save with scopes, per-field errors, a strategy change on the running
/// engine, the switch to Live with its phrase, and the factory restore.
/// </summary>
public class SettingsJobsTests
{
    private static JsonNode? Read(string path, string dotted)
    {
        JsonNode? node = JsonNode.Parse(File.ReadAllText(path));
        foreach (var part in dotted.Split('.')) node = node?[part];
        return node;
    }

    private static Dictionary<string, string> Applied(JsonElement reply) =>
        reply.GetProperty("results").EnumerateArray().ToDictionary(r => r.GetProperty("path").GetString()!, r => r.GetProperty("applied").GetString()!);

    [Fact]
    public async Task Settings_describe_save_with_scopes_live_phrase_and_restore()
    {
        await using var stub = await EtoroStubProcess.StartAsync(1);
        using var folders = new ServerFolders();
        folders.WriteConfig(stub.BaseUrl);
        using var server = await folders.StartAsync("--port {port}",
            env: new Dictionary<string, string> { ["ETORO_API_KEY"] = "chiave-api", ["ETORO_USER_KEY"] = "chiave-utente" });
        await server.WaitLogAsync("in ascolto:");
        string strategyPath = Path.Combine(folders.ConfigDir, "strategy.json");

        // GET: the groups with their fields, each field with its scope.
        var described = await server.GetJsonAsync("/api/settings");
        Assert.Equal(folders.ConfigPath, described.GetProperty("configPath").GetString());
        var fields = described.GetProperty("groups").EnumerateArray()
            .SelectMany(g => g.GetProperty("fields").EnumerateArray())
            .ToDictionary(f => f.GetProperty("path").GetString()!);
        Assert.Contains(described.GetProperty("groups").EnumerateArray(), g => g.GetProperty("key").GetString() == "conto");
        Assert.Equal("restart", fields["run.executionMode"].GetProperty("scope").GetString());
        Assert.Equal("engine", fields["strategy:volScaleMin"].GetProperty("scope").GetString());
        Assert.Equal("immediate", fields["logging.level"].GetProperty("scope").GetString());
        Assert.Equal("running", described.Str("engine.state"));

        // POST: an immediate field and a strategy field the running engine takes at once.
        var (status, saved) = await server.PostAsync("/api/settings", """{"run.autostart":false,"strategy:volScaleMin":"0.9"}""");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(saved.GetProperty("ok").GetBoolean(), saved.ToString());
        var applied = Applied(saved);
        Assert.Equal("immediate", applied["run.autostart"]);
        Assert.Equal("engine", applied["strategy:volScaleMin"]);
        Assert.Equal(0.9, Read(strategyPath, "volScaleMin")!.GetValue<double>());
        var log = await server.GetJsonAsync("/api/log?q=impostazioni%20applicate&limit=10");
        Assert.Contains(log.GetProperty("rows").EnumerateArray(), r => r.GetProperty("message").GetString()!.Contains("strategy:volScaleMin"));

        // Bad fields: one error each, 400, and nothing written.
        byte[] before = File.ReadAllBytes(folders.ConfigPath);
        (status, var refused) = await server.PostAsync("/api/settings", """{"run.pollSeconds":"99","strategy:volScaleMin":"x"}""");
        Assert.Equal(HttpStatusCode.BadRequest, status);
        var errors = refused.GetProperty("errors");
        Assert.Contains("fra 2 e 30", errors.GetProperty("run.pollSeconds").GetString());
        Assert.Contains("numero", errors.GetProperty("strategy:volScaleMin").GetString());
        Assert.Equal(before, File.ReadAllBytes(folders.ConfigPath));

        // A restart-scope field: the engine stops and starts again by itself.
        (status, var restarted) = await server.PostAsync("/api/settings", """{"strategy:preferDirectCross":true}""");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("done", restarted.GetProperty("restart").GetString());
        Assert.Equal("restart", Applied(restarted)["strategy:preferDirectCross"]);
        // The decision loop of the restarted engine (a switch of account waits for it).
        await server.WaitLogAsync("in ascolto:", 2);

        // Live: the real account's keys are checked with eToro and saved; the switch then asks
        // for CONFERMO LIVE and nothing is written until the phrase comes.
        (status, var keys) = await server.PostAsync("/api/settings/keys", """{"account":"live","apiKey":"reale-api","userKey":"reale-utente"}""");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains("stub-user", keys.GetProperty("detail").GetString());
        const string toLive = """{"run.allowLive":true,"run.executionMode":"Live"}""";
        before = File.ReadAllBytes(folders.ConfigPath);
        (status, var asks) = await server.PostAsync("/api/settings", toLive);
        Assert.Equal(HttpStatusCode.Conflict, status);
        Assert.True(asks.GetProperty("needsPhrase").GetBoolean());
        Assert.Equal(before, File.ReadAllBytes(folders.ConfigPath));
        (status, var live) = await server.PostAsync("/api/settings", toLive.Replace("}", ""","confirm":"CONFERMO LIVE"}"""));
        Assert.True(status == HttpStatusCode.OK, live.ToString());
        Assert.Equal("done", live.GetProperty("restart").GetString());
        Assert.Equal("Live", Read(folders.ConfigPath, "run.executionMode")!.GetValue<string>());
        await server.WaitStateAsync("running");
        Assert.Equal("live", (await server.GetJsonAsync("/api/settings")).Str("engine.account"));

        // No restore under a running engine; a stopped Live engine starts only with the phrase.
        Assert.Equal(HttpStatusCode.Conflict, (await server.PostAsync("/api/settings/restore")).Status);
        Assert.True((await server.PostAsync("/api/commands/stop")).Body.GetProperty("ok").GetBoolean());
        var start = (await server.PostAsync("/api/commands/start")).Body;
        Assert.False(start.GetProperty("ok").GetBoolean());
        Assert.True(start.GetProperty("needsPhrase").GetBoolean());

        // Something still open on the real account: the restore (back to Demo) is refused, the mode stays Live.
        string liveState = AccountStateFiles.PathFor(Path.Combine(folders.DataDir, "data"), ExecutionMode.Live);
        byte[]? liveBytes = File.Exists(liveState) ? File.ReadAllBytes(liveState) : null;
        File.WriteAllText(liveState, """{"mode":"Live","slots":[{"name":"EURUSD/USDCHF","state":"Open","position":{}}]}""");
        Assert.Equal(HttpStatusCode.Conflict, (await server.PostAsync("/api/settings/restore")).Status);
        Assert.Equal("Live", Read(folders.ConfigPath, "run.executionMode")!.GetValue<string>());
        if (liveBytes is null) File.Delete(liveState); else File.WriteAllBytes(liveState, liveBytes);

        // Restore: the factory configuration, the previous one kept as a backup.
        (status, var restored) = await server.PostAsync("/api/settings/restore");
        Assert.Equal(HttpStatusCode.OK, status);
        string backup = restored.GetProperty("detail").GetString()!;
        Assert.Equal("Live", Read(backup, "run.executionMode")!.GetValue<string>());
        Assert.Equal("Demo", Read(folders.ConfigPath, "run.executionMode")!.GetValue<string>());
        Assert.Equal("https://public-api.etoro.com", Read(folders.ConfigPath, "etoro.baseUrl")!.GetValue<string>());
        Assert.Equal("demo", (await server.GetJsonAsync("/api/settings")).Str("engine.account"));
    }
}
