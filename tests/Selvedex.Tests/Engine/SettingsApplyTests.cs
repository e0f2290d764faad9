/*
 * Saves settings through ApplyAsync on a host whose engine is stopped, in three rounds. First a
 * valid batch spanning the config file and the strategy file, where keys prefixed "strategy:" go
 * to the strategy file. Then a batch with one value out of range, which must leave both files
 * byte-identical. Then the switch to Live, which first fails for lack of real-account keys, then
 * succeeds, after which starting the engine is held back pending the confirmation phrase.
 */
using System.Text.Json.Nodes;
using Selvedex.Engine;
using Selvedex.Engine.Configuration;

namespace Selvedex.Tests.Engine;

/// <summary>Saves through SettingsRuntime.ApplyAsync with the engine stopped, as the settings page does.</summary>
[Collection("Engine")]
public class SettingsApplyTests
{
    /// <summary>
    /// Shorthand for the token passed to every ApplyAsync call.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Walks a dotted path such as "run.pollSeconds" into the JSON file. A missing segment yields
    /// null instead of throwing.
    /// </summary>
    private static JsonNode? Read(string path, string dotted)
    {
        JsonNode? node = JsonNode.Parse(File.ReadAllText(path));
        foreach (var part in dotted.Split('.')) node = node?[part];
        return node;
    }

    [Fact]
    public async Task Apply_writes_valid_edits_with_their_scope_refuses_bad_ones_and_live_asks_for_the_phrase()
    {
        await using var host = EngineHost.Create();
        string strategyPath = host.Settings.Strategy.Path;

        // A valid save: one field of each file, each reported with its scope.
        var saved = await host.Settings.ApplyAsync(new Dictionary<string, string>
        {
            ["run.autostart"] = "false",
            ["run.pollSeconds"] = "7",
            ["strategy:equityStopPct"] = "8.5",
        }, null, None);
        Assert.True(saved.Ok, saved.Message);
        Assert.Equal(false, Read(host.ConfigPath, "run.autostart")?.GetValue<bool>());
        Assert.Equal(7, Read(host.ConfigPath, "run.pollSeconds")?.GetValue<int>());
        Assert.Equal(8.5, Read(strategyPath, "equityStopPct")?.GetValue<double>());
        var applied = saved.Results.ToDictionary(r => r.Path, r => r.Applied);
        // Each result reports its scope: autostart is "immediate", while the other two are only
        // "stored".
        Assert.Equal("immediate", applied["run.autostart"]);
        Assert.Equal("stored", applied["run.pollSeconds"]);
        Assert.Equal("stored", applied["strategy:equityStopPct"]);
        // The stored poll interval is already visible in the host's loaded config.
        Assert.Equal(7, host.Config.Run.PollSeconds);

        // A bad field: refused with its reason, and neither file changes.
        byte[] config = File.ReadAllBytes(host.ConfigPath), strategy = File.ReadAllBytes(strategyPath);
        // 99 is out of range, so the whole batch is refused, including the valid equityStopPct of
        // 5. The byte comparisons below show that nothing was written.
        var refused = await host.Settings.ApplyAsync(new Dictionary<string, string>
        {
            ["run.pollSeconds"] = "99",
            ["strategy:equityStopPct"] = "5",
        }, null, None);
        Assert.False(refused.Ok);
        Assert.Contains("fra 2 e 30", refused.Errors["run.pollSeconds"]);
        Assert.Equal(config, File.ReadAllBytes(host.ConfigPath));
        Assert.Equal(strategy, File.ReadAllBytes(strategyPath));

        // Live: the switch needs the real account's keys, then the start asks for CONFERMO LIVE.
        var live = new Dictionary<string, string> { ["run.allowLive"] = "true", ["run.executionMode"] = "Live" };
        // Without real-account keys the switch fails, and executionMode stays Demo.
        var noKeys = await host.Settings.ApplyAsync(live, null, None);
        Assert.False(noKeys.Ok);
        Assert.Equal("Demo", Read(host.ConfigPath, "run.executionMode")?.GetValue<string>());
        host.Secrets.SaveEtoro(false, new EtoroKeys("api-reale", "user-reale", DateTime.UtcNow));
        // After SaveEtoro stores the keys, the same batch is accepted.
        var switched = await host.Settings.ApplyAsync(live, null, None);
        Assert.True(switched.Ok, switched.Message);
        Assert.Equal("Live", Read(host.ConfigPath, "run.executionMode")?.GetValue<string>());
        // The start is refused with code "needsPhrase", and the message names the phrase. The
        // supervisor never leaves Stopped.
        var start = await host.Settings.StartEngineAsync();
        Assert.False(start.Ok);
        Assert.Equal("needsPhrase", start.Code);
        Assert.Contains(LiveConfirmation.Phrase, start.Message);
        Assert.Equal(BotState.Stopped, host.Supervisor.State);
    }
}
