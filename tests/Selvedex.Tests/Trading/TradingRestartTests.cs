using System.Text.Json;
using System.Text.Json.Nodes;
using Selvedex.Tests.Engine;

namespace Selvedex.Tests.Trading;

/// <summary>
/// The program stopped and started again over the same folders: the state saved by one run is loaded by the next,
/// which keeps the open basket; <c>--bonifica</c> at the console offers the bot's orphan; with
/// <c>run.closeOnShutdown</c> the shutdown closes the basket; a basket left waiting on its hedge is completed.
/// </summary>
public class TradingRestartTests
{
    [Fact]
    public async Task Restart_keeps_the_open_basket_console_bonifica_closes_the_orphan_and_shutdown_closes_on_request()
    {
        await using var stub = await EtoroStubProcess.StartAsync(timeScale: 300, FakeClock.ForEntries);
        string root;
        HashSet<long> legs;
        long orphan;
        await using (var first = await FirstRunAsync(stub, "--bonifica"))
        {
            root = first.Root;
            legs = await TradingWebCommandTests.EnterAsync(stub, first);
            var eurusd = await TradingReconcileTests.LegAsync(first, "EURUSD");
            orphan = await stub.OpenOutsideAsync("EURUSD", eurusd.IsBuy, units: 1000, leverage: 10);

            // "stop" at the terminal: the engine stops, the basket stays on the account (closeOnShutdown off).
            int mark = first.Mark;
            first.Type("stop");
            Assert.Equal(0, await first.WaitExitAsync());
            Assert.True(first.Lines("bot fermo", mark).Count > 0, first.Tail);
        }
        Assert.Superset(new HashSet<long>([orphan, .. legs]), await stub.PositionIdsAsync());
        var state = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(root, "data", "data", "state", "baskets_state.demo.json"))).RootElement;
        var slot = state.GetProperty("slots").EnumerateArray().Single(s => s.GetProperty("name").GetString() == TradingServer.Basket);
        Assert.Equal("Open", slot.GetProperty("state").GetString());

        try
        {
            await using var next = await TradingServer.StartAsync(stub, "--bonifica", root: root);
            // Autostart, then the console bonifica offers the orphan: "s" closes it.
            Assert.True(await next.SaysAsync("── bonifica: 1 gambe orfane del bot", seconds: 40), next.Tail);
            next.Type("s");
            Assert.True(await next.SaysAsync($"posizione {orphan} chiusa", seconds: 20), next.Tail);
            Assert.True(await next.SaysAsync("bonifica conclusa"), next.Tail);
            Assert.DoesNotContain(orphan, await stub.PositionIdsAsync());

            // The basket of the first run, with its legs.
            await next.WaitOpenAsync(seconds: 20);
            Assert.Equal(legs, await next.LegsAsync());
            Assert.True(next.Lines("nessuno stato salvato").Count == 0, next.Tail);

            // Close on shutdown: SIGTERM closes the basket before the program ends.
            var saved = await next.PostAsync("/api/settings", new Dictionary<string, string> { ["run.closeOnShutdown"] = "true" });
            Assert.True(saved.GetProperty("ok").GetBoolean(), saved.ToString());
            next.Terminate();
            Assert.Equal(0, await next.WaitExitAsync());
            Assert.True(next.Lines("SIGTERM: arresto").Count > 0, next.Tail);
            Assert.Empty((await stub.PositionIdsAsync()).Intersect(legs));
            Assert.Superset(legs, await stub.ClosedIdsAsync());
        }
        finally
        {
            try { Directory.Delete(root, recursive: true); } catch (IOException) { }
        }
    }

    [Fact]
    public async Task A_restart_waiting_on_a_hedge_the_registry_settled_completes_the_basket()
    {
        await using var stub = await EtoroStubProcess.StartAsync(timeScale: 300, FakeClock.ForEntries);
        string root;
        HashSet<long> legs;
        await using (var first = await FirstRunAsync(stub))
        {
            root = first.Root;
            legs = await TradingWebCommandTests.EnterAsync(stub, first);
            first.Type("stop");
            Assert.Equal(0, await first.WaitExitAsync());
        }

        // The state a stop leaves when it comes after the hedge was sent and before its answer was applied: the
        // basket waits on leg B, whose order the registry holds as filled.
        string path = Path.Combine(root, "data", "data", "state", "baskets_state.demo.json");
        var state = JsonNode.Parse(File.ReadAllText(path))!;
        var slot = state["slots"]!.AsArray().Select(s => s!.AsObject()).Single(s => (string?)s["name"] == TradingServer.Basket);
        var position = slot["position"]!.AsObject();
        double Num(string key) => position[key]?.GetValue<double>() ?? 0;
        slot.Remove("position");
        slot["state"] = "PendingB";
        slot["pending"] = new JsonObject
        {
            ["basketId"] = (string?)position["basketId"], ["buyCross"] = (bool?)position["buyCross"], ["entryZ"] = Num("entryZ"),
            ["unitsA"] = position["a"]!["units"]!.DeepClone(), ["unitsB"] = position["b"]!["units"]!.DeepClone(),
            ["tpPips"] = Num("tpPips"), ["maxLossUsd"] = Num("maxLossUsd"), ["entryCostPips"] = Num("entryCostPips"),
            ["equityAtEntry"] = Num("equityAtEntry"), ["motivazione"] = "", ["decidedUtc"] = (string?)position["openedUtc"],
            ["clientRefA"] = (string?)position["a"]!["clientRef"], ["clientRefB"] = (string?)position["b"]!["clientRef"],
            ["legA"] = position["a"]!.DeepClone(),
        };
        File.WriteAllText(path, state.ToJsonString());

        try
        {
            await using var next = await TradingServer.StartAsync(stub, root: root);
            await next.WaitOpenAsync();
            Assert.Equal(legs, await next.LegsAsync());
            Assert.Superset(legs, await stub.PositionIdsAsync());
        }
        finally
        {
            try { Directory.Delete(root, recursive: true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// A first run that keeps its folders, with the engine started and set to start by itself next time; its basket
    /// stays open however long the restart takes on a busy machine.
    /// </summary>
    private static async Task<TradingServer> FirstRunAsync(EtoroStubProcess stub, string args = "")
    {
        var first = await TradingServer.StartAsync(stub, args, strategy: TradingServer.HeldStrategy());
        first.KeepFolders();
        await first.SaveKeysAsync();
        var saved = await first.PostAsync("/api/settings", new Dictionary<string, string> { ["run.autostart"] = "true" });
        Assert.True(saved.GetProperty("ok").GetBoolean(), saved.ToString());
        await first.StartEngineAsync();
        return first;
    }
}
