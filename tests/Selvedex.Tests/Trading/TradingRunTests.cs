using System.Text.Json;
using Selvedex.Tests.Engine;

namespace Selvedex.Tests.Trading;

/// <summary>
/// One trading session as a user runs it: the stand-in at 300 simulated seconds per second (a 15-minute bar every
/// 3 s), the server started with the autostart off, demo keys saved and the engine started through the web API.
/// A drift of EURUSD pushes the EURCHF cross past zIn, the strategy enters; the drift turned round brings it back
/// and the strategy exits. What the web API showed meanwhile is kept for the tests.
/// </summary>
public sealed class TradingSession : IAsyncLifetime
{
    internal EtoroStubProcess Stub { get; private set; } = null!;
    internal TradingServer Server { get; private set; } = null!;
    public JsonElement OpenSnapshot { get; private set; }
    public JsonElement OpenPositions { get; private set; }
    public JsonElement OpenDetail { get; private set; }
    public HashSet<long> Legs { get; private set; } = [];
    public JsonElement ClosedSnapshot { get; private set; }
    public Exception? Failure { get; private set; }

    public async Task InitializeAsync()
    {
        Stub = await EtoroStubProcess.StartAsync(timeScale: 300, FakeClock.ForEntries);
        Server = await TradingServer.RunningAsync(Stub);
        try
        {
            await Stub.DriftAsync("EURUSD", 1.5);
            OpenSnapshot = await Server.WaitOpenAsync();
            OpenDetail = await Server.GetAsync("/api/baskets/detail?name=" + Uri.EscapeDataString(TradingServer.Basket));
            Legs = await Stub.PositionIdsAsync();
            // The positions table follows the account at the next reconciliation (every 20 s).
            OpenPositions = await Server.WaitPositionsAsync(rows => rows.Count(r => r.GetProperty("origin").GetString() == "basket") == 2,
                "both legs in /api/positions");

            await Stub.DriftAsync("EURUSD", -4);
            ClosedSnapshot = await Server.WaitSnapshotAsync(s => !TradingServer.BasketRow(s).GetProperty("isOpen").GetBoolean()
                                                                 && TradingServer.BasketRow(s).GetProperty("state").GetString() == "Idle",
                "basket closed by the strategy", 40);
            await Stub.DriftAsync("EURUSD", 0);
        }
        catch (Exception e)
        {
            Failure = e;
        }
    }

    /// <summary>Rethrows what went wrong in the session, so every test shows it.</summary>
    public void Check()
    {
        if (Failure is not null) throw new Xunit.Sdk.XunitException("the session failed: " + Failure.Message);
    }

    public async Task DisposeAsync()
    {
        await Server.DisposeAsync();
        await Stub.DisposeAsync();
    }
}

public class TradingRunTests(TradingSession session) : IClassFixture<TradingSession>
{
    [Fact]
    public async Task Engine_start_on_demo_reads_instruments_warms_up_polls_quotes_closes_bars_and_prints_the_status_line()
    {
        var server = session.Server;
        // The start reads the account and the instruments, warms the series up from the API candles.
        foreach (var text in new[] { "eToro: utente stub-user, conto DEMO", "[EURUSD] id 1:", "[USDCHF] id 2:",
                                     "[EURUSD] riscaldamento:", "[USDCHF] riscaldamento:", "in ascolto: 1 basket attivi su 1" })
            Assert.True(await server.SaysAsync(text, seconds: 1), $"missing «{text}»\n{server.Tail}");
        var warmup = server.Lines("[EURUSD] riscaldamento:").First();
        Assert.Matches(@"\+ \d{3,} dall'API", warmup);

        // Quotes polled into 15-minute bars, each bar close evaluated.
        Assert.True(server.Lines("[EURUSD] barra ").Count >= 3, server.Tail);
        Assert.Contains(server.Lines("[EURUSD] barra "), l => l.Contains("chiusa: bid", StringComparison.Ordinal));
        var decisions = Path.Combine(server.DataDir, "data", "ledger", "decisions.jsonl");
        Assert.True(File.Exists(decisions), server.Tail);
        Assert.Contains(File.ReadLines(decisions), l => l.Contains("\"basket\":\"EURUSD/USDCHF\"", StringComparison.Ordinal));

        // The terminal status line comes every run.statusSeconds (10 s).
        await server.WaitSnapshotAsync(_ => server.Lines(" UTC · DEMO · preset").Count >= 2, "two status lines", 25);
        var stamps = server.Lines(" UTC · DEMO · preset")
            .Select(l => TimeSpan.Parse(l[(l.IndexOf("── ", StringComparison.Ordinal) + 3)..][..8], System.Globalization.CultureInfo.InvariantCulture))
            .ToList();
        Assert.All(stamps.Zip(stamps.Skip(1)), p => Assert.InRange((p.Second - p.First).TotalSeconds, 9.5, 14));
        Assert.Contains(server.Lines("BALANCE"), l => l.Contains("EQUITY", StringComparison.Ordinal));

        var health = await server.GetAsync("/api/health");
        Assert.Equal("running", health.GetProperty("state").GetString());
    }

    [Fact]
    public void Drift_makes_the_strategy_enter_a_basket_and_turned_round_exit_it()
    {
        session.Check();
        var server = session.Server;
        // Entered: two legs on the account, shown in the snapshot, the positions and the basket detail.
        Assert.Equal(2, session.Legs.Count);
        var row = TradingServer.BasketRow(session.OpenSnapshot);
        Assert.Equal(2, row.GetProperty("openLegs").GetInt32());
        Assert.Equal(1, session.OpenSnapshot.GetProperty("openBaskets").GetInt32());

        var legs = session.OpenPositions.GetProperty("rows").EnumerateArray().ToList();
        Assert.Equal(session.Legs, legs.Select(p => p.GetProperty("positionId").GetInt64()).ToHashSet());
        Assert.All(legs, p => Assert.Equal("basket", p.GetProperty("origin").GetString()));
        Assert.All(legs, p => Assert.Equal(TradingServer.Basket, p.GetProperty("basket").GetString()));
        Assert.Equal(["EURUSD", "USDCHF"], legs.Select(p => p.GetProperty("symbol").GetString()).Order());

        var position = session.OpenDetail.GetProperty("position");
        var detailIds = position.GetProperty("legs").EnumerateArray().SelectMany(l => l.GetProperty("positionIds").EnumerateArray().Select(x => x.GetInt64()));
        Assert.Equal(session.Legs, detailIds.ToHashSet());
        // EURUSD pushed up: the cross is sold, both legs short.
        Assert.False(position.GetProperty("buyCross").GetBoolean());
        Assert.Contains(session.OpenDetail.GetProperty("lastDecision").GetProperty("kind").GetString(), new[] { "Enter", "Hold" });
        Assert.NotEqual(string.Empty, position.GetProperty("entryMotivazione").GetString());

        // Exited by the strategy (take-profit or z back under zOut), the legs closed on the account.
        var closed = TradingServer.BasketRow(session.ClosedSnapshot);
        Assert.Equal(0, closed.GetProperty("openLegs").GetInt32());
        Assert.True(server.Lines("take-profit").Count + server.Lines("convergenza").Count > 0, server.Tail);
    }

    [Fact]
    public async Task History_lists_the_basket_orders_positions_and_periods_from_the_trade_history_and_the_ledger()
    {
        session.Check();
        var server = session.Server;
        var closedOnVenue = await session.Stub.ClosedIdsAsync();
        Assert.Superset(session.Legs, closedOnVenue);

        var orders = await server.GetAsync("/api/history/orders");
        var opens = orders.GetProperty("rows").EnumerateArray().Where(o => o.GetProperty("basket").GetString() == TradingServer.Basket).ToList();
        Assert.Superset(session.Legs, opens.Select(o => o.GetProperty("positionId").GetInt64()).ToHashSet());

        JsonElement positions = default;
        for (var end = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < end; await Task.Delay(500))
        {
            positions = await server.GetAsync("/api/history/positions");
            if (session.Legs.All(id => positions.GetProperty("rows").EnumerateArray().Any(p => p.GetProperty("positionId").GetInt64() == id && !p.GetProperty("isOpen").GetBoolean())))
                break;
        }
        var rows = positions.GetProperty("rows").EnumerateArray().Where(p => session.Legs.Contains(p.GetProperty("positionId").GetInt64())).ToList();
        Assert.Equal(2, rows.Count);
        Assert.All(rows, p =>
        {
            Assert.False(p.GetProperty("isOpen").GetBoolean(), p.ToString());
            Assert.Equal(TradingServer.Basket, p.GetProperty("basket").GetString());
            Assert.Equal("basket", p.GetProperty("origin").GetString());
            Assert.NotEqual(string.Empty, p.GetProperty("exitReason").GetString());
        });
        // The net of each leg is the stand-in's closed trade less its overnight fees (a rollover on the stand-in's clock).
        var trades = (await session.Stub.StateAsync()).GetProperty("trades").EnumerateArray().ToDictionary(t => t.GetProperty("positionId").GetInt64());
        Assert.All(rows, p =>
        {
            var trade = trades[p.GetProperty("positionId").GetInt64()];
            Assert.Equal(trade.GetProperty("netProfit").GetDouble() - trade.GetProperty("fees").GetDouble(), p.GetProperty("pnlNetUsd").GetDouble(), 2);
        });

        var periods = await server.GetAsync("/api/history/periods");
        var today = periods.GetProperty("rows").EnumerateArray().First();
        Assert.True(today.GetProperty("nBasket").GetInt32() >= 1, periods.ToString());
        Assert.True(today.GetProperty("nPosizioni").GetInt32() >= 2, periods.ToString());

        foreach (var kind in new[] { "orders", "positions", "periods" })
        {
            var csv = (await server.GetTextAsync($"/api/history/{kind}?format=csv")).Split('\n', StringSplitOptions.RemoveEmptyEntries);
            Assert.True(csv.Length >= 2, kind + ": " + string.Join('\n', csv));
        }
        var positionsCsv = await server.GetTextAsync("/api/history/positions?format=csv");
        Assert.All(session.Legs, id => Assert.Contains(id.ToString(), positionsCsv));
    }
}
