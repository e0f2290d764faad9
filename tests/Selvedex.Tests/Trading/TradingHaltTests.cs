using System.Text.Json;
using System.Text.Json.Nodes;
using Selvedex.Tests.Engine;

namespace Selvedex.Tests.Trading;

/// <summary>What the halts share: a foreign position opened in the app before the start, the engine started on it.</summary>
internal static class Halts
{
    public static async Task<(TradingServer Server, long Foreign)> StartWithForeignAsync(EtoroStubProcess stub, JsonObject strategy, double units = 1000)
    {
        long foreign = await stub.OpenOutsideAsync("GBPUSD", isBuy: true, units, leverage: 30);
        var server = await TradingServer.RunningAsync(stub, strategy: strategy);
        await server.WaitSnapshotAsync(s => s.GetProperty("foreignPositions").GetInt32() == 1, "foreign position seen", 20);
        return (server, foreign);
    }

    /// <summary>The reason codes of the basket's last decision.</summary>
    public static async Task<List<string>> LastCodesAsync(TradingServer server)
    {
        var detail = await server.GetAsync("/api/baskets/detail?name=" + Uri.EscapeDataString(TradingServer.Basket));
        return detail.GetProperty("lastDecision").GetProperty("reasonCodes").EnumerateArray().Select(c => c.GetString()!).ToList();
    }

    /// <summary>Pushes the signal over two bar closes and checks that the halted engine does not enter.</summary>
    public static async Task NoEntryAsync(EtoroStubProcess stub, TradingServer server, string code)
    {
        await stub.DriftAsync("EURUSD", 1.5);
        int mark = server.Mark;
        await server.WaitSnapshotAsync(_ => server.Lines("[EURUSD] barra ", mark).Count >= 3, "three bar closes");
        await stub.DriftAsync("EURUSD", 0);
        Assert.False(TradingServer.BasketRow(await server.SnapshotAsync()).GetProperty("isOpen").GetBoolean(), server.Tail);
        Assert.Contains(code, await LastCodesAsync(server));
    }
}

/// <summary>The STOP file in the configuration folder fires the kill-switch.</summary>
public class TradingStopFileTests
{
    [Fact]
    public async Task Stop_file_fires_the_kill_switch_closing_the_bot_basket_but_not_the_foreign_position_until_the_reset()
    {
        await using var stub = await EtoroStubProcess.StartAsync(timeScale: 300, FakeClock.ForEntries);
        var (server, foreign) = await Halts.StartWithForeignAsync(stub, TradingServer.Strategy());
        await using var _ = server;
        var legs = await TradingWebCommandTests.EnterAsync(stub, server);

        string stopFile = Path.Combine(server.ConfigDir, "STOP");
        await File.WriteAllTextAsync(stopFile, "fermo");
        var snapshot = await server.WaitSnapshotAsync(s => s.GetProperty("alarms").GetProperty("haltKind").GetString() == "kill", "kill-switch by STOP", 15);
        Assert.True(server.Lines("file STOP trovato: KILL-SWITCH").Count > 0, server.Tail);
        var onVenue = await stub.WaitClosedAsync(legs, () => server.Tail);
        Assert.Contains(foreign, onVenue);   // risk.closeForeignOnKill is off
        await server.WaitSnapshotAsync(s => s.GetProperty("openBaskets").GetInt32() == 0, "no basket open", 5);
        await Halts.NoEntryAsync(stub, server, "kill_switch");

        // The reset removes the STOP file and lifts the halt.
        var reset = await server.CommandAsync("reset", new { reason = "file STOP controllato e tolto" });
        Assert.True(reset.GetProperty("ok").GetBoolean(), reset + "\n" + server.Tail);
        Assert.False(File.Exists(stopFile));
        await server.WaitNotHaltedAsync();
    }
}

/// <summary>The equity stop: a drawdown from the peak past equityStopPct closes the bot's baskets and halts.</summary>
public class TradingEquityStopTests
{
    [Fact]
    public async Task Equity_stop_closes_the_basket_and_halts_until_a_reset_with_a_reason()
    {
        await using var stub = await EtoroStubProcess.StartAsync(timeScale: 300, FakeClock.ForEntries);
        var strategy = TradingServer.Strategy();
        strategy["equityStopPct"] = 1;
        strategy["dailyLossPct"] = 50;
        var (server, foreign) = await Halts.StartWithForeignAsync(stub, strategy, units: 20000);
        await using var _ = server;
        var legs = await TradingWebCommandTests.EnterAsync(stub, server);

        // The foreign position loses about 10 USD a second: past 1 % of 10 000 within seconds.
        await stub.DriftAsync("GBPUSD", -1);
        var snapshot = await server.WaitSnapshotAsync(s => s.GetProperty("alarms").GetProperty("haltKind").GetString() == "equity", "equity stop", 45);
        await stub.DriftAsync("GBPUSD", 0);
        Assert.True(server.Lines("EQUITY STOP:").Count > 0, server.Tail);
        Assert.True(snapshot.GetProperty("alarms").GetProperty("halted").GetBoolean());
        var onVenue = await stub.WaitClosedAsync(legs, () => server.Tail);
        Assert.Contains(foreign, onVenue);
        await Halts.NoEntryAsync(stub, server, "equity_stop");

        Assert.False((await server.CommandAsync("reset", new { reason = "breve" })).GetProperty("ok").GetBoolean());
        var reset = await server.CommandAsync("reset", new { reason = "perdita della posizione esterna verificata" });
        Assert.True(reset.GetProperty("ok").GetBoolean(), reset + "\n" + server.Tail);
        await server.WaitNotHaltedAsync();
    }
}

/// <summary>The daily loss limit: past dailyLossPct from the day's start no new entries until 00:00 UTC, exits still on.</summary>
public class TradingDailyLossTests
{
    [Fact]
    public async Task Daily_loss_limit_latches_and_blocks_new_entries_even_after_the_equity_recovers()
    {
        await using var stub = await EtoroStubProcess.StartAsync(timeScale: 300, FakeClock.ForEntries);
        var strategy = TradingServer.Strategy();
        strategy["dailyLossPct"] = 0.5;
        strategy["equityStopPct"] = 50;
        var (server, foreign) = await Halts.StartWithForeignAsync(stub, strategy, units: 20000);
        await using var _ = server;
        // Paused until the limit latches, so the walk alone opens no basket before it.
        Assert.True((await server.CommandAsync("pause")).GetProperty("ok").GetBoolean());

        await stub.DriftAsync("GBPUSD", -1);
        for (var end = DateTime.UtcNow.AddSeconds(20); (await stub.StateAsync()).GetProperty("equity").GetDouble() > 9920;)
        {
            Assert.True(DateTime.UtcNow < end, (await stub.StateAsync()).ToString());
            await Task.Delay(200);
        }
        await stub.DriftAsync("GBPUSD", 0);
        var snapshot = await server.WaitSnapshotAsync(s => s.GetProperty("dailyLossLatched").GetBoolean(), "daily loss latched", 30);
        Assert.True((await server.CommandAsync("resume")).GetProperty("ok").GetBoolean());
        // Then the loss is won back: the limit stays latched.
        await stub.DriftAsync("GBPUSD", 1);
        for (var end = DateTime.UtcNow.AddSeconds(20); (await stub.StateAsync()).GetProperty("equity").GetDouble() < 9990;)
        {
            Assert.True(DateTime.UtcNow < end, (await stub.StateAsync()).ToString());
            await Task.Delay(200);
        }
        await stub.DriftAsync("GBPUSD", 0);
        Assert.True(server.Lines("perdita giornaliera raggiunta").Count > 0, server.Tail);
        Assert.False(snapshot.GetProperty("alarms").GetProperty("halted").GetBoolean());
        Assert.Contains(foreign, await stub.PositionIdsAsync());

        await Halts.NoEntryAsync(stub, server, "daily_loss");
        Assert.True((await server.SnapshotAsync()).GetProperty("dailyLossLatched").GetBoolean());
        // Not a halt: no reset to do.
        Assert.False((await server.CommandAsync("reset", new { reason = "perdita giornaliera vista" })).GetProperty("ok").GetBoolean());
    }
}
