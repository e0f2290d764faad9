using System.Text.Json.Nodes;
using Selvedex.Engine.Configuration;
using Selvedex.Tests.Engine;

namespace Selvedex.Tests.Settings;

/// <summary>
/// The one-time import of the 5.0 environment at the server's start (marker import-5.1.json) and
/// the 5.0 files it migrates: etoro.keys.enc into the secret store, baskets_state.json into the
/// demo account's state file at the engine's start.
/// </summary>
public class ImportJobsTests
{
    [Fact]
    public async Task Environment_and_legacy_files_are_imported_once()
    {
        await using var stub = await EtoroStubProcess.StartAsync(1);
        using var folders = new ServerFolders();
        folders.WriteConfig(stub.BaseUrl);
        // 5.0 files: the keys file sealed with its passphrase (real account), the single state file (paused).
        const string passphrase = "frase-della-5.0";
        new EncryptedFileKeyStore(Path.Combine(folders.ConfigDir, "etoro.keys.enc"), passphrase)
            .Save(demo: false, new EtoroKeys("reale-api", "reale-utente", DateTime.UtcNow));
        string stateDir = Path.Combine(folders.DataDir, "data", "state");
        Directory.CreateDirectory(stateDir);
        File.WriteAllText(Path.Combine(stateDir, "baskets_state.json"),
            """{"mode":"Demo","savedUtc":"2026-01-05T10:00:00Z","pausedByOperator":true,"slots":[]}""");
        var env = new Dictionary<string, string>
        {
            ["ETORO_API_KEY"] = "demo-api",
            ["ETORO_USER_KEY"] = "demo-utente",
            ["ETORO_ENVIRONMENT"] = "demo",
            ["SELVEDEX_KEY_PASSPHRASE"] = passphrase,
            ["SELVEDEX_LOG_LEVEL"] = "debug",
            ["TELEGRAM_CHAT_ID"] = "4242",
        };
        string marker = Path.Combine(folders.ConfigDir, EnvironmentImport.MarkerFileName);

        using (var server = await folders.StartAsync("--port {port}", env: env))
        {
            // The demo keys from the environment let the engine start; the 5.0 state is taken by the demo account.
            await server.WaitStateAsync("running");
            Assert.True(await server.SaysAsync("stato ripreso da baskets_state.demo.json"), server.Output);
            Assert.Contains(", in pausa", server.Output);

            var imported = JsonNode.Parse(File.ReadAllText(marker))!["imported"]!.AsArray().Select(n => n!.GetValue<string>()).ToList();
            Assert.Contains("ETORO_API_KEY", imported);
            Assert.Contains("etoro.keys.enc", imported);
            Assert.Contains("SELVEDEX_LOG_LEVEL", imported);
            Assert.Contains("TELEGRAM_CHAT_ID", imported);
            var config = JsonNode.Parse(File.ReadAllText(folders.ConfigPath))!;
            Assert.Equal("debug", config["logging"]!["level"]!.GetValue<string>());
            Assert.Equal("4242", config["notifications"]!["telegram"]!["chatId"]!.GetValue<string>());
            Assert.False(File.Exists(Path.Combine(folders.ConfigDir, "etoro.keys.enc")));
            Assert.True(File.Exists(Path.Combine(folders.ConfigDir, "etoro.keys.enc.migrato")));
            Assert.False(File.Exists(Path.Combine(stateDir, "baskets_state.json")));
            Assert.True(File.Exists(Path.Combine(stateDir, "baskets_state.demo.json")));

            var secrets = (await server.GetJsonAsync("/api/settings")).GetProperty("secrets");
            Assert.True(secrets.GetProperty("etoro").GetProperty("demo").GetProperty("present").GetBoolean());
            Assert.True(secrets.GetProperty("etoro").GetProperty("live").GetProperty("present").GetBoolean());
            Assert.Contains(secrets.GetProperty("ignoredEnv").EnumerateArray(), e => e.GetString() == "ETORO_API_KEY");

            server.Terminate();
            Assert.Equal(0, await server.WaitExitAsync(TimeSpan.FromSeconds(30)));
        }

        // A restart with the same environment: the marker stops a second import, the variables are only reported.
        byte[] markerBefore = File.ReadAllBytes(marker);
        using (var server = await folders.StartAsync("--no-autostart --port {port}", env: env))
        {
            Assert.True(await server.SaysAsync("variabile d'ambiente ETORO_API_KEY ignorata"), server.Output);
            Assert.DoesNotContain("importazione una tantum", server.Output);
            Assert.Equal(markerBefore, File.ReadAllBytes(marker));
        }
    }
}
