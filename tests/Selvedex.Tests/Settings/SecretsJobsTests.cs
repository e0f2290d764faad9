using System.Net;
using Selvedex.Tests.Engine;

namespace Selvedex.Tests.Settings;

/// <summary>
/// The secret store's jobs through the web API: eToro keys checked with the stand-in and saved,
/// refused for the account of the running engine and deleted; the store locked by a new interface
/// password and unlocked with the previous one; the emergency reset with its backup.
/// </summary>
public class SecretsJobsTests
{
    private const string First = "password-prima-123", Second = "password-dopo-456";

    [Fact]
    public async Task Keys_checked_saved_refused_while_in_use_deleted_then_lock_unlock_and_reset()
    {
        await using var stub = await EtoroStubProcess.StartAsync(1);
        using var folders = new ServerFolders();
        folders.WriteConfig(stub.BaseUrl);

        using (var server = await folders.StartAsync("--no-autostart --port {port}", First))
        {
            // Saved only after eToro (the stand-in) has answered for the pair; unknown account refused.
            var (status, demo) = await server.PostAsync("/api/settings/keys", """{"account":"demo","apiKey":"demo-api","userKey":"demo-utente"}""");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains("stub-user", demo.GetProperty("detail").GetString());
            Assert.Equal(HttpStatusCode.BadRequest, (await server.PostAsync("/api/settings/keys", """{"account":"carta","apiKey":"a","userKey":"b"}""")).Status);
            Assert.Equal(HttpStatusCode.OK, (await server.PostAsync("/api/settings/keys", """{"account":"live","apiKey":"reale-api","userKey":"reale-utente"}""")).Status);
            var secrets = (await server.GetJsonAsync("/api/settings")).GetProperty("secrets");
            Assert.Equal("open", secrets.GetProperty("state").GetString());
            Assert.True(secrets.GetProperty("etoro").GetProperty("demo").GetProperty("present").GetBoolean());

            // While the engine trades on demo, the demo keys stay; the other account's go.
            Assert.True((await server.PostAsync("/api/commands/start")).Body.GetProperty("ok").GetBoolean(), server.Output);
            await server.WaitStateAsync("running");
            (status, var inUse) = await server.SendAsync(HttpMethod.Delete, "/api/settings/keys?account=demo");
            Assert.Equal(HttpStatusCode.Conflict, status);
            Assert.False(inUse.GetProperty("ok").GetBoolean());
            (status, var removed) = await server.SendAsync(HttpMethod.Delete, "/api/settings/keys?account=live");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("chiavi rimosse", removed.GetProperty("message").GetString());
            Assert.False((await server.GetJsonAsync("/api/settings")).GetProperty("secrets").GetProperty("etoro").GetProperty("live").GetProperty("present").GetBoolean());

            server.Terminate();
            Assert.Equal(0, await server.WaitExitAsync(TimeSpan.FromSeconds(30)));
        }

        // A new interface password: the store stays locked, the engine cannot start, the
        // previous password unlocks it and the demo keys are back.
        using (var server = await folders.StartAsync("--no-autostart --port {port}", Second))
        {
            var secrets = (await server.GetJsonAsync("/api/settings")).GetProperty("secrets");
            Assert.Equal("locked", secrets.GetProperty("state").GetString());
            var start = (await server.PostAsync("/api/commands/start")).Body;
            Assert.False(start.GetProperty("ok").GetBoolean());
            Assert.Contains("non leggibili", start.GetProperty("message").GetString());
            Assert.Equal(HttpStatusCode.BadRequest, (await server.PostAsync("/api/settings/secrets/unlock", $$"""{"previous":"{{Second}}"}""")).Status);
            var (status, unlocked) = await server.PostAsync("/api/settings/secrets/unlock", $$"""{"previous":"{{First}}"}""");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.True(unlocked.GetProperty("ok").GetBoolean());
            secrets = (await server.GetJsonAsync("/api/settings")).GetProperty("secrets");
            Assert.Equal("open", secrets.GetProperty("state").GetString());
            Assert.True(secrets.GetProperty("etoro").GetProperty("demo").GetProperty("present").GetBoolean());

            // Emergency reset: an empty store, the old file kept as a backup.
            (status, var reset) = await server.PostAsync("/api/settings/secrets/reset");
            Assert.Equal(HttpStatusCode.OK, status);
            string backup = reset.GetProperty("detail").GetString()!;
            Assert.True(File.Exists(backup), backup);
            Assert.StartsWith(Path.Combine(folders.ConfigDir, "secrets.enc."), backup);
            secrets = (await server.GetJsonAsync("/api/settings")).GetProperty("secrets");
            Assert.False(secrets.GetProperty("etoro").GetProperty("demo").GetProperty("present").GetBoolean());
        }
    }
}
