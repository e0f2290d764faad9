using System.Text.Json;
using Selvedex.Tests.Engine;

namespace Selvedex.Tests.Trading;

/// <summary>The commands of the web UI's buttons (<c>POST /api/commands/{name}</c>) on an engine trading on the stand-in.</summary>
public class TradingWebCommandTests
{
    [Fact]
    public async Task Pause_close_resume_kill_with_and_without_foreign_positions_residue_and_reset_from_the_web_API()
    {
        await using var stub = await EtoroStubProcess.StartAsync(timeScale: 300, FakeClock.ForEntries);
        await using var server = await TradingServer.RunningAsync(stub, strategy: TradingServer.HeldStrategy());
        var legs = await EnterAsync(stub, server);

        // Pause: no new entries, the open basket stays.
        var paused = await server.CommandAsync("pause");
        Assert.True(paused.GetProperty("ok").GetBoolean(), paused.ToString());
        var snapshot = await server.WaitSnapshotAsync(s => s.GetProperty("alarms").GetProperty("paused").GetBoolean(), "paused");
        Assert.True(TradingServer.IsOpen(snapshot));

        // Close <basket>: both legs closed on the account.
        var unknown = await server.CommandAsync("close", new { arg = "EURUSD/GBPUSD" });
        Assert.False(unknown.GetProperty("ok").GetBoolean());
        var closed = await server.CommandAsync("close", new { arg = TradingServer.Basket, reason = "chiusura di prova" });
        Assert.True(closed.GetProperty("ok").GetBoolean(), closed + "\n" + server.Tail);
        Assert.Empty((await stub.PositionIdsAsync()).Intersect(legs));

        // Paused, the signal still standing does not open it again over two bar closes.
        int mark = server.Mark;
        await server.WaitSnapshotAsync(_ => server.Lines("[EURUSD] barra ", mark).Count >= 2, "two bar closes");
        snapshot = await server.SnapshotAsync();
        Assert.False(TradingServer.BasketRow(snapshot).GetProperty("isOpen").GetBoolean(), server.Tail);
        Assert.Contains("pausa", snapshot.GetProperty("alarms").GetProperty("entriesBlockedReason").GetString());

        // Resume: the strategy enters again.
        var resumed = await server.CommandAsync("resume");
        Assert.True(resumed.GetProperty("ok").GetBoolean(), resumed.ToString());
        Assert.False((await server.CommandAsync("resume")).GetProperty("ok").GetBoolean());
        legs = await EnterAsync(stub, server);
        // Paused again: the pause holds through the kill-switch and the reset below.
        Assert.True((await server.CommandAsync("pause")).GetProperty("ok").GetBoolean());

        // A position opened in the eToro app is foreign; the kill-switch for the bot alone leaves it.
        long foreign = await stub.OpenOutsideAsync("GBPUSD", isBuy: true, units: 1000, leverage: 10);
        await server.WaitSnapshotAsync(s => s.GetProperty("foreignPositions").GetInt32() == 1, "foreign position seen", 30);
        var kill = await server.CommandAsync("kill", new { foreign = "false" });
        Assert.True(kill.GetProperty("ok").GetBoolean(), kill + "\n" + server.Tail);
        var onVenue = await stub.PositionIdsAsync();
        Assert.Empty(onVenue.Intersect(legs));
        Assert.Contains(foreign, onVenue);
        snapshot = await server.WaitSnapshotAsync(s => s.GetProperty("alarms").GetProperty("haltKind").GetString() == "kill", "kill-switch shown", 5);
        Assert.True(snapshot.GetProperty("alarms").GetProperty("halted").GetBoolean());
        Assert.False(TradingServer.BasketRow(snapshot).GetProperty("isOpen").GetBoolean());

        // Nothing left behind by the kill-switch: no residue to close.
        var residue = await server.CommandAsync("residue");
        Assert.False(residue.GetProperty("ok").GetBoolean());
        Assert.Contains("nessun residuo", residue.GetProperty("message").GetString());

        // Reset wants a reason of at least ten characters.
        Assert.False((await server.CommandAsync("reset", new { reason = "ok" })).GetProperty("ok").GetBoolean());
        var reset = await server.CommandAsync("reset", new { reason = "controllato il conto dopo il kill-switch" });
        Assert.True(reset.GetProperty("ok").GetBoolean(), reset + "\n" + server.Tail);
        await server.WaitNotHaltedAsync();

        // Past the reset's warm-up, still paused: a drift's signal opens nothing over two bar closes.
        await stub.DriftAsync("EURUSD", 1.5);
        await server.WaitSnapshotAsync(s => TradingServer.BasketRow(s).GetProperty("z") is { ValueKind: JsonValueKind.Number } z
                                            && Math.Abs(z.GetDouble()) > 2.5, "signal after the reset", 60);
        mark = server.Mark;
        await server.WaitSnapshotAsync(_ => server.Lines("[EURUSD] barra ", mark).Count >= 2, "two bar closes");
        snapshot = await server.SnapshotAsync();
        Assert.False(TradingServer.BasketRow(snapshot).GetProperty("isOpen").GetBoolean(), server.Tail);
        Assert.True(snapshot.GetProperty("alarms").GetProperty("paused").GetBoolean());
        Assert.Contains("pausa", snapshot.GetProperty("alarms").GetProperty("entriesBlockedReason").GetString());
        await stub.DriftAsync("EURUSD", 0);

        // The kill-switch with the foreign positions closes them too.
        kill = await server.CommandAsync("kill", new { foreign = "true" });
        Assert.True(kill.GetProperty("ok").GetBoolean(), kill + "\n" + server.Tail);
        Assert.DoesNotContain(foreign, await stub.PositionIdsAsync());
        Assert.False((await server.CommandAsync("kill", new { foreign = "forse" })).GetProperty("ok").GetBoolean());
    }

    /// <summary>Pushes EURUSD up until the strategy holds the basket, then stops the drift; returns the legs' position ids.</summary>
    internal static async Task<HashSet<long>> EnterAsync(EtoroStubProcess stub, TradingServer server)
    {
        await stub.DriftAsync("EURUSD", 1.5);
        await server.WaitOpenAsync();
        await stub.DriftAsync("EURUSD", 0);
        var legs = await server.LegsAsync();
        Assert.Superset(legs, await stub.PositionIdsAsync());
        return legs;
    }
}

/// <summary>The commands typed at the program's terminal (its standard input).</summary>
public class TradingTerminalCommandTests
{
    [Fact]
    public async Task Status_close_kill_residue_reset_bonifica_and_stop_at_the_terminal()
    {
        await using var stub = await EtoroStubProcess.StartAsync(timeScale: 300, FakeClock.ForEntries);
        await using var server = await TradingServer.RunningAsync(stub, strategy: TradingServer.HeldStrategy());
        var legs = await TradingWebCommandTests.EnterAsync(stub, server);

        int mark = server.Mark;
        server.Type("status");
        Assert.True(await server.SaysAsync("BALANCE", mark, 5), server.Tail);

        mark = server.Mark;
        server.Type("close " + TradingServer.Basket);
        Assert.True(await server.SaysAsync($"ok: {TradingServer.Basket} chiuso", mark), server.Tail);
        Assert.Empty((await stub.PositionIdsAsync()).Intersect(legs));

        legs = await TradingWebCommandTests.EnterAsync(stub, server);
        long foreign = await stub.OpenOutsideAsync("GBPUSD", isBuy: true, units: 1000, leverage: 10);
        await server.WaitSnapshotAsync(s => s.GetProperty("foreignPositions").GetInt32() == 1, "foreign position seen", 30);

        // Kill asks about the foreign positions: "n" keeps them.
        mark = server.Mark;
        server.Type("kill");
        server.Type("n");
        Assert.True(await server.SaysAsync("ok: kill-switch eseguito", mark), server.Tail);
        Assert.Contains("sul conto ci sono 1 posizioni esterne: chiudere anche quelle? [s/N]", server.Output);
        var onVenue = await stub.PositionIdsAsync();
        Assert.Empty(onVenue.Intersect(legs));
        Assert.Contains(foreign, onVenue);

        mark = server.Mark;
        server.Type("residuo");
        Assert.True(await server.SaysAsync("NO: nessun residuo da chiudere", mark), server.Tail);

        mark = server.Mark;
        server.Type("reset controllato il conto dopo il kill-switch");
        Assert.True(await server.SaysAsync("ok: ", mark), server.Tail);
        await server.WaitNotHaltedAsync();

        // Bonifica lists the foreign position and has no bot orphan to offer.
        mark = server.Mark;
        server.Type("bonifica");
        Assert.True(await server.SaysAsync("── bonifica: 0 gambe orfane del bot, 1 posizioni esterne", mark), server.Tail);
        Assert.True(await server.SaysAsync("bonifica conclusa", mark), server.Tail);
        Assert.Contains(server.Lines(foreign.ToString(), mark), l => l.Contains("esterna", StringComparison.Ordinal));

        mark = server.Mark;
        server.Type("stop");
        Assert.Equal(0, await server.WaitExitAsync());
        Assert.Contains(server.Lines("bot fermo", mark), _ => true);
    }
}
