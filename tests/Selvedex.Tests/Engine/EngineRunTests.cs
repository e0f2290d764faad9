/*
 * Runs the trading engine end to end against a child eToro stub process, starting it through the
 * host's settings runtime. The first test runs the stub at 300 times real speed so that polled
 * quotes close 15-minute bars, then checks the bar CSV and the first row of the decision journal.
 * The second test seeds the account-state file with an open two-leg basket, checks that the first
 * engine writes it back with its known positions, and checks that a second engine over the same
 * root takes it up. The third test reads entry signatures from a folder of rotated journals, with
 * no engine involved. All classes in the "Engine" collection run one after another under xUnit.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Selvedex.Core.Baskets;
using Selvedex.Core.Baskets.Data;
using Selvedex.Engine;
using Selvedex.Engine.Baskets;
using Selvedex.Engine.Configuration;

namespace Selvedex.Tests.Engine;

/// <summary>The engine started through the settings runtime, as the server starts it, trading on the eToro stand-in.</summary>
[Collection("Engine")]
public class EngineRunTests
{
    /// <summary>
    /// Budget for each WaitAsync probe. At scale 300, 25 real seconds are 7500 simulated seconds
    /// (125 minutes), which is about eight 15-minute bars.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(25);

    [Fact]
    public async Task Quote_polls_close_a_15_minute_bar_and_the_baskets_decide_on_it()
    {
        // 300 simulated seconds per second: a 15-minute bar every 3 s, two polls per bar.
        await using var stub = await EtoroStubProcess.StartAsync(timeScale: 300);
        await using var host = EngineHost.OverStub(stub);
        // The result carries Ok and Message, and the host log is appended so that a failed start
        // shows the engine's own output.
        var started = await host.Settings.StartEngineAsync();
        Assert.True(started.Ok, started.Message + Environment.NewLine + host.Log);

        string decisions = Path.Combine(host.Config.Run.DataPath, "ledger", "decisions.jsonl");
        string bars = Path.Combine(host.Config.Run.DataPath, "market", BidAskBarCsv.FileName("EURUSD"));
        // File.Exists is checked first because ReadAllLines would throw while the engine has not
        // yet created the journal. One line is enough to prove that a bar close produced a
        // decision.
        bool decided = await host.WaitAsync(() => File.Exists(decisions) && File.ReadAllLines(decisions).Length > 0, Limit);
        Assert.True(decided, "no decision at a bar close:" + Environment.NewLine + host.Log);
        // The supervisor must still be Running after deciding, so a bar close did not stop it.
        Assert.Equal(BotState.Running, host.Supervisor.State);

        // The bar was built from the polled quotes (API candles carry no quote count).
        var fromQuotes = BidAskBarCsv.Read(bars).Where(b => b.Ticks > 0).ToList();
        // Bars with Ticks > 0 were built from polled quotes, because API candles carry zero.
        Assert.NotEmpty(fromQuotes);
        // Every bar must start on a quarter hour: 15 minutes is 9,000,000,000 ticks, so 10:15:00
        // passes and 10:07:00 leaves a remainder.
        Assert.All(fromQuotes, b => Assert.Equal(0, b.TimeUtc.Ticks % TimeSpan.FromMinutes(15).Ticks));

        // A bar-close decision for a configured basket, with its z-score and its outcome.
        var row = JsonDocument.Parse(File.ReadAllLines(decisions)[0]).RootElement;
        // The journal's basket name must match one of the baskets the running supervisor reports.
        Assert.Contains(row.GetProperty("basket").GetString(), host.Supervisor.Snapshot().Baskets.Select(b => b.Name));
        Assert.Contains(row.GetProperty("evento").GetString(), new[] { "skip", "segnale_ingresso" });
        // z must be written as a JSON number, not as a string.
        Assert.Equal(JsonValueKind.Number, row.GetProperty("z").ValueKind);
        Assert.NotEqual(string.Empty, row.GetProperty("decision").GetString());
    }

    [Fact]
    public async Task An_open_basket_saved_by_one_engine_is_taken_up_by_the_next()
    {
        // Real-time speed, because this test waits on no bars.
        await using var stub = await EtoroStubProcess.StartAsync(timeScale: 1);
        // The positions are opened on the stub directly, outside the engine. Their ids are used to
        // build the saved basket and to check what survives.
        long a = await stub.OpenAsync("EURUSD", isBuy: true, units: 1000);
        long b = await stub.OpenAsync("USDCHF", isBuy: true, units: 1300);
        const string basket = "EURUSD/USDCHF";

        // The first engine starts from a saved basket holding the two positions; exits only at a
        // take-profit it cannot reach, so nothing closes it meanwhile.
        var first = EngineHost.OverStub(stub);
        // The Demo-mode state path under the run's data folder is where the engine looks for its
        // saved state.
        string statePath = AccountStateFiles.PathFor(first.Config.Run.DataPath, ExecutionMode.Demo);
        ConfigWriter.Apply(first.Config.Run.StrategyPath, new Dictionary<string, JsonNode> { ["exitMode"] = "FixedPips" }, []);
        // The folder may not exist before any engine has run. The ! is there because
        // GetDirectoryName can return null.
        Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);
        // Built from the stub's current positions, so the legs' symbols, instrument ids, units and
        // open rates match the account.
        File.WriteAllBytes(statePath, SavedBasket(basket, await stub.StateAsync(), a, b));
        // first is not await-using. The finally block stops it even when an assertion fails, so it
        // no longer runs when the state file is read and the next engine starts over the same
        // folders.
        try
        {
            Assert.True((await first.Settings.StartEngineAsync()).Ok, first.Log);
            Assert.True(await first.WaitAsync(() => IsOpen(first, basket), Limit), "basket not taken from the saved state:" + Environment.NewLine + first.Log);
        }
        finally
        {
            await first.StopAsync();
        }

        // What the first engine saved: the basket with both legs, and the positions it knows.
        var saved = JsonDocument.Parse(File.ReadAllBytes(statePath)).RootElement;
        // Single fails if the basket is missing or listed twice.
        var slot = saved.GetProperty("slots").EnumerateArray().Single(s => s.GetProperty("name").GetString() == basket);
        Assert.Equal("Open", slot.GetProperty("state").GetString());
        Assert.Equal(a, slot.GetProperty("position").GetProperty("a").GetProperty("positionId").GetInt64());
        Assert.Equal(b, slot.GetProperty("position").GetProperty("b").GetProperty("positionId").GetInt64());
        // SavedBasket writes no knownPositions, so the property shows that the file was rewritten
        // by the engine and not left as seeded.
        Assert.True(saved.TryGetProperty("knownPositions", out var known), "the state file is not the one the engine saves");
        // Superset(expected, actual) requires the known ids to include both a and b. Other ids are
        // allowed.
        Assert.Superset(new HashSet<long> { a, b }, known.EnumerateArray().Select(x => x.GetInt64()).ToHashSet());

        // The next engine (a new process over the same folders) holds the same basket, legs still on the account.
        await using var next = EngineHost.OverStub(stub, first.Root);
        Assert.True((await next.Settings.StartEngineAsync()).Ok, next.Log);
        Assert.True(await next.WaitAsync(() => IsOpen(next, basket), Limit), "basket lost across the restart:" + Environment.NewLine + next.Log);
        var onVenue = (await stub.StateAsync()).GetProperty("positions").EnumerateArray().Select(p => p.GetProperty("positionID").GetInt64());
        // Both positions are still on the stub, so the restart closed neither leg.
        Assert.Superset(new HashSet<long> { a, b }, onVenue.ToHashSet());
        Assert.Equal(2, next.Supervisor.Snapshot().Baskets.Single(r => r.Name == basket).OpenLegs);
    }

    [Fact]
    public void Entry_signatures_are_read_from_every_journal_rotated_since_the_month_then_the_current_one()
    {
        // A fresh temporary folder per run, so no earlier journals are read.
        string dir = Directory.CreateTempSubdirectory("selvedex-ledger-").FullName;
        // names[i] holds one entry dated days[i]. The _02 suffix is a second rotation within
        // January, and the bare name is the current journal.
        string[] names = ["decisions_202512", "decisions_202601", "decisions_202601_02", "decisions_202602", "decisions"];
        string[] days = ["2025-12-20", "2026-01-20", "2026-01-25", "2026-02-10", "2026-03-05"];
        for (int i = 0; i < names.Length; i++)
            File.WriteAllText(Path.Combine(dir, names[i] + ".jsonl"),
                $$"""{"evento":"ingresso","ts":"{{days[i]}}T10:00:00Z","basket":"EURUSD/GBPUSD","buy_cross":true,"unitsA":1000,"unitsB":2000}""" + "\n");
        using var ledger = new Ledger(dir);
        // Cut at 2026-01-15: the 2025-12-20 entry is left out, and January's two files, February
        // and then the current file follow in that order.
        var read = ledger.ReadEntrySignatures(new DateTime(2026, 1, 15, 0, 0, 0, DateTimeKind.Utc));
        // Deleted before asserting, so a failing assertion still leaves no folder behind.
        Directory.Delete(dir, true);
        // Two legs per entry, January (both files), February, then the current file.
        Assert.Equal(days[1..].SelectMany(d => new[] { d, d }), read.Select(s => s.TimeUtc.ToString("yyyy-MM-dd")));
    }

    /// <summary>
    /// Probe for WaitAsync. It needs the supervisor Running and a row for the basket that is both
    /// IsOpen and in state "Open".
    /// </summary>
    private static bool IsOpen(EngineHost host, string basket)
        => host.Supervisor.State == BotState.Running
           && host.Supervisor.Snapshot().Baskets.Any(r => r.Name == basket && r.IsOpen && r.State == "Open");

    /// <summary>A saved state (the format SaveState writes) with one open basket on two positions of the stand-in.</summary>
    internal static byte[] SavedBasket(string name, JsonElement venue, long a, long b)
    {
        // Finds the stub position by id. Single throws if the venue state does not list it.
        BasketLeg Leg(long id)
        {
            var p = venue.GetProperty("positions").EnumerateArray().Single(x => x.GetProperty("positionID").GetInt64() == id);
            return new BasketLeg
            {
                Symbol = p.GetProperty("symbol").GetString()!, InstrumentId = p.GetProperty("instrumentID").GetInt64(),
                IsBuy = p.GetProperty("isBuy").GetBoolean(), Units = p.GetProperty("units").GetDouble(),
                EntryPrice = p.GetProperty("openRate").GetDouble(), PositionId = id, OpenedUtc = DateTime.UtcNow,
            };
        }
        using var buffer = new MemoryStream();
        // The inner using disposes the writer, which flushes it, before ToArray. Without this the
        // buffer could be missing the buffered JSON.
        using (var w = new Utf8JsonWriter(buffer))
        {
            w.WriteStartObject();
            w.WriteString("mode", "Demo");
            w.WriteString("savedUtc", DateTime.UtcNow.ToString("O"));
            w.WriteStartArray("slots");
            w.WriteStartObject();
            w.WriteString("name", name);
            w.WriteString("state", "Open");
            w.WriteString("positionBasketId", "B-prova");
            w.WriteStartObject("position");
            w.WriteString("basketId", "B-prova");
            w.WriteString("name", name);
            w.WriteBoolean("buyCross", true);
            w.WriteString("openedUtc", DateTime.UtcNow.ToString("O"));
            // The limits below are set far beyond anything the stub's prices can reach, so no exit
            // fires while the tests wait.
            w.WriteNumber("entryZ", -2.1);
            w.WriteNumber("tpPips", 100_000);
            w.WriteNumber("maxLossUsd", 1_000_000);
            w.WriteNumber("zStop", 1_000);
            w.WriteNumber("equityAtEntry", 10_000);
            // The legs are written under "a" and "b", the names the first test reads back as
            // position.a and position.b.
            BasketLeg.Write(w, "a", Leg(a));
            BasketLeg.Write(w, "b", Leg(b));
            w.WriteEndObject();
            w.WriteEndObject();
            w.WriteEndArray();
            w.WriteEndObject();
        }
        return buffer.ToArray();
    }
}
