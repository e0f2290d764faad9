using System.Text.Json;
using Selvedex.Tests.Engine;

namespace Selvedex.Tests.Trading;

/// <summary>
/// The program stopped and started again over the same folders: the state saved by one run is loaded by the next,
/// which keeps the open basket; <c>--bonifica</c> at the console offers the bot's orphan; with
/// <c>run.closeOnShutdown</c> the shutdown closes the basket.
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
        // The basket stays open however long the restart takes on a busy machine.
        await using (var first = await TradingServer.StartAsync(stub, "--bonifica", strategy: TradingServer.HeldStrategy()))
        {
            root = first.Root;
            first.KeepFolders();
            await first.SaveKeysAsync();
            // The next start is an automatic one.
            var saved = await first.PostAsync("/api/settings", new Dictionary<string, string> { ["run.autostart"] = "true" });
            Assert.True(saved.GetProperty("ok").GetBoolean(), saved.ToString());
            await first.StartEngineAsync();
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
}
