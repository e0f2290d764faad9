using System.Text.Json;
using Selvedex.Tests.Engine;

namespace Selvedex.Tests.Trading;

/// <summary>
/// Positions opened or closed on the account outside the engine (in the eToro app, here the stand-in's hooks) are
/// seen at the reconciliation (every 20 s). A position on a leg's instrument and side within 90 s of the bot's order
/// carries the bot's signature: a bot orphan. Anything else is foreign and left alone.
/// </summary>
public class TradingReconcileTests
{
    [Fact]
    public async Task Positions_opened_and_closed_outside_are_seen_orphans_closed_foreign_kept_and_a_lone_leg_closed()
    {
        await using var stub = await EtoroStubProcess.StartAsync(timeScale: 300, FakeClock.ForEntries);
        await using var server = await TradingServer.RunningAsync(stub);
        var legs = await TradingWebCommandTests.EnterAsync(stub, server);
        var eurusd = await LegAsync(server, "EURUSD");

        // Same instrument and side as the bot's EURUSD order, a moment later: an orphan of the bot.
        long orphan = await stub.OpenOutsideAsync("EURUSD", eurusd.IsBuy, units: 1000, leverage: 10);
        long foreign = await stub.OpenOutsideAsync("GBPUSD", isBuy: true, units: 1000, leverage: 10);

        // Default orphan policy: adopted and closed at the reconciliation; the foreign one stays, counted.
        await server.WaitSnapshotAsync(_ => server.Lines($"GAMBA ORFANA del bot: posizione {orphan}").Count > 0, "orphan seen", 30);
        await server.WaitSnapshotAsync(s => s.GetProperty("foreignPositions").GetInt32() == 1, "foreign counted", 30);
        for (var end = DateTime.UtcNow.AddSeconds(10); (await stub.PositionIdsAsync()).Contains(orphan) && DateTime.UtcNow < end;)
            await Task.Delay(250);
        var onVenue = await stub.PositionIdsAsync();
        Assert.DoesNotContain(orphan, onVenue);
        Assert.Contains(foreign, onVenue);
        Assert.Superset(legs, onVenue);
        var positions = await server.WaitPositionsAsync(rows => rows.Any(r => r.GetProperty("positionId").GetInt64() == foreign), "foreign in /api/positions");
        Assert.Equal("esterna", positions.GetProperty("rows").EnumerateArray().Single(r => r.GetProperty("positionId").GetInt64() == foreign)
            .GetProperty("origin").GetString());

        // The orphan is closed once: one row with the stand-in's order id, none more at the next ticks.
        await Task.Delay(TimeSpan.FromSeconds(5));
        var closes = (await server.GetAsync("/api/history/orders")).GetProperty("rows").EnumerateArray()
            .Where(r => r.GetProperty("positionId").GetInt64() == orphan).ToList();
        Assert.True(closes.Count == 1 && closes[0].GetProperty("orderId").GetInt64() > 0, string.Join('\n', closes) + "\n" + server.Tail);

        // A leg closed in the app: the other leg is closed at once (leg risk), the basket is over.
        var usdchf = await LegAsync(server, "USDCHF");
        await stub.CloseOutsideAsync(usdchf.Id);
        await stub.CloseOutsideAsync(foreign);
        var snapshot = await server.WaitSnapshotAsync(s => !TradingServer.BasketRow(s).GetProperty("isOpen").GetBoolean()
                                                           && s.GetProperty("foreignPositions").GetInt32() == 0, "lone leg closed", 30);
        Assert.True(server.Lines("la gamba USDCHF non è più sul conto").Count > 0, server.Tail);
        Assert.DoesNotContain(eurusd.Id, await stub.PositionIdsAsync());
        Assert.Equal(0, snapshot.GetProperty("openBaskets").GetInt32());
        // The leg the engine has just closed is not taken for an orphan of its own.
        Assert.Empty(server.Lines($"GAMBA ORFANA del bot: posizione {eurusd.Id}"));
    }

    internal static async Task<(long Id, bool IsBuy)> LegAsync(TradingServer server, string symbol)
    {
        var detail = await server.GetAsync("/api/baskets/detail?name=" + Uri.EscapeDataString(TradingServer.Basket));
        var leg = detail.GetProperty("position").GetProperty("legs").EnumerateArray().Single(l => l.GetProperty("symbol").GetString() == symbol);
        return (leg.GetProperty("positionIds")[0].GetInt64(), leg.GetProperty("side").GetString() == "buy");
    }
}

/// <summary>
/// With <c>--bonifica</c> the bot's orphans wait for the operator: listed, closed one by one on request (web API or
/// terminal prompt), then "done" hands them back to the ordinary policy.
/// </summary>
public class TradingBonificaTests
{
    [Fact]
    public async Task Bonifica_lists_orphans_closes_on_request_from_web_and_terminal_and_writes_the_report()
    {
        await using var stub = await EtoroStubProcess.StartAsync(timeScale: 300, FakeClock.ForEntries);
        await using var server = await TradingServer.RunningAsync(stub, "--bonifica");
        var legs = await TradingWebCommandTests.EnterAsync(stub, server);
        var eurusd = await TradingReconcileTests.LegAsync(server, "EURUSD");
        long first = await stub.OpenOutsideAsync("EURUSD", eurusd.IsBuy, units: 1000, leverage: 10);
        long second = await stub.OpenOutsideAsync("EURUSD", eurusd.IsBuy, units: 1500, leverage: 10);
        long foreign = await stub.OpenOutsideAsync("GBPUSD", isBuy: true, units: 1000, leverage: 10);

        // Reported, not closed.
        await server.WaitSnapshotAsync(s => s.GetProperty("orphanLegs").GetInt32() == 2, "two orphans reported", 30);
        Assert.True(server.Lines("in attesa della bonifica").Count >= 2, server.Tail);
        Assert.Superset(new HashSet<long>([first, second, foreign, .. legs]), await stub.PositionIdsAsync());

        var list = await server.CommandAsync("bonifica");
        Assert.True(list.GetProperty("ok").GetBoolean(), list.ToString());
        var rows = list.GetProperty("positions").EnumerateArray().ToDictionary(r => r.GetProperty("positionId").GetInt64(), r => r.GetProperty("origin").GetString());
        Assert.Equal(new Dictionary<long, string?> { [first] = "orfana-bot", [second] = "orfana-bot", [foreign] = "esterna" }, rows);

        // Only bot orphans are closed by the bonifica.
        var refused = await server.CommandAsync("bonifica", new { arg = $"close:{foreign}" });
        Assert.False(refused.GetProperty("ok").GetBoolean());
        Assert.Contains("esterna", refused.GetProperty("message").GetString());
        var closed = await server.CommandAsync("bonifica", new { arg = $"close:{first}" });
        Assert.True(closed.GetProperty("ok").GetBoolean(), closed + "\n" + server.Tail);
        Assert.DoesNotContain(first, await stub.PositionIdsAsync());

        // At the terminal: the remaining orphan is offered, "s" closes it, then the bonifica is done.
        int mark = server.Mark;
        server.Type("bonifica");
        server.Type("s");
        Assert.True(await server.SaysAsync($"posizione {second} chiusa", mark), server.Tail);
        Assert.True(await server.SaysAsync("bonifica conclusa: rapporto in reports/bonifica_", mark), server.Tail);
        var onVenue = await stub.PositionIdsAsync();
        Assert.DoesNotContain(second, onVenue);
        Assert.Superset(new HashSet<long>([foreign, .. legs]), onVenue);

        var report = Path.Combine(server.DataDir, "reports", $"bonifica_{stub.UtcNow:yyyyMMdd}.csv");
        Assert.True(File.Exists(report), string.Join('\n', Directory.EnumerateFiles(server.DataDir, "*", SearchOption.AllDirectories)));
        var text = File.ReadAllText(report);
        Assert.Contains(first.ToString(), text);
        Assert.Contains(second.ToString(), text);

        var done = await server.CommandAsync("bonifica", new { arg = "done" });
        Assert.True(done.GetProperty("ok").GetBoolean(), done.ToString());
        Assert.False((await server.CommandAsync("bonifica", new { arg = "chiudi tutto" })).GetProperty("ok").GetBoolean());
    }
}
