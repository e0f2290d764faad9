using System.Text.Json;
using System.Text.Json.Nodes;
using Selvedex.Alpaca;
using Selvedex.Alpaca.Streaming;
using Selvedex.Bot.Configuration;
using Selvedex.Bot.Engine;
using Selvedex.Bot.Logging;
using Selvedex.Core.Market;

namespace Selvedex.Tests.Bot;

/// <summary>
/// The Alpaca bot (003) joined as its shell joins it — config load, credentials, log, BotSupervisor, and through
/// it the TradingEngine — against the Alpaca stand-in (stubs/alpaca).
/// </summary>
public sealed class BotJobsTests : IDisposable
{
    private const string KeyId = "PKSTUB0000000001";
    private const string Secret = "stub-secret";
    /// <summary>
    /// Bounds every WaitAsync; at timeScale 60, 20 real seconds are about 20 simulated one-minute
    /// bars.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(20);

    private readonly string _root = Directory.CreateTempSubdirectory("selvedex-bot-").FullName;
    /// <summary>
    /// Value before the test, put back in Dispose; setting it back to null removes the variable.
    /// </summary>
    private readonly string? _home = Environment.GetEnvironmentVariable("SELVEDEX_HOME");

    public BotJobsTests()
    {
        // The saved keys live under SELVEDEX_HOME: a fresh folder per test, so nothing of the user's is read.
        Environment.SetEnvironmentVariable("SELVEDEX_HOME", Path.Combine(_root, "home"));
    }

    [Fact]
    public async Task Keys_are_checked_on_the_account_and_saved_for_the_next_start()
    {
        await using var stub = await AlpacaStubProcess.StartAsync(KeyId, Secret);
        // No keys in the file, so Resolve finds nothing until a pair is applied and saved.
        string path = WriteConfig(stub, withKeys: false);
        var config = ConfigLoader.Load(path, out _);
        Assert.False(CredentialResolver.Resolve(config).Found);

        // A refused pair: the HTTP status, and the paper/live hint from the key prefix.
        var (ok, message, account) = await CredentialResolver.VerifyAsync("AKLIVE01", Secret, paper: true, config.Alpaca.TradingBaseUrlOverride, default);
        Assert.False(ok, message);
        Assert.Contains("HTTP 401", message);
        Assert.Contains("LIVE", message);
        Assert.Null(account);

        // The pair as typed (LoginWindow cleans it first), checked on the configured host, applied and saved.
        string key = CredentialStore.Clean("  " + KeyId + " ")!;
        (ok, message, account) = await CredentialResolver.VerifyAsync(key, Secret, config.Alpaca.Paper, config.Alpaca.TradingBaseUrlOverride, default);
        Assert.True(ok, message);
        Assert.Equal("ACTIVE", account!.Status);
        Assert.Contains(account.AccountNumber, message);
        // save: true writes the pair into CredentialStore, so the origin becomes SavedStore rather
        // than ConfigFile.
        CredentialResolver.Apply(config, key, Secret, save: true);
        Assert.Equal(CredentialSource.SavedStore, config.CredentialOrigin);

        // The next start finds them for paper only.
        var next = ConfigLoader.Load(path, out _);
        // The reloaded file still has no keys, so finding them proves they came from the store.
        var lookup = CredentialResolver.Resolve(next);
        Assert.True(lookup.Found);
        Assert.Equal(CredentialSource.SavedStore, lookup.Source);
        Assert.Equal((KeyId, Secret), (next.Alpaca.KeyId, next.Alpaca.SecretKey));
        // The mask keeps the first four of the key's 16 characters and replaces the other 12 with
        // asterisks.
        Assert.Equal("PKST************", lookup.MaskedKey);
        // The pair was saved under the config's paper flag (true), so a live lookup finds nothing.
        Assert.Null(CredentialStore.Load(paper: false));

        // Outside Windows there is no DPAPI: the file is plain JSON readable by its owner only.
        byte[] stored = File.ReadAllBytes(CredentialStore.FilePath);
        Assert.Equal(OperatingSystem.IsWindows(), CredentialStore.IsEncrypted);
        if (OperatingSystem.IsWindows())
        {
            // On Windows the stored bytes are encrypted, so reading them as JSON must throw.
            Assert.ThrowsAny<JsonException>(() => JsonDocument.Parse(stored));
        }
        else
        {
            Assert.Equal(KeyId, JsonDocument.Parse(stored).RootElement.GetProperty("paper").GetProperty("keyId").GetString());
            // Mode 0600: read and write for the owner, nothing for group or others.
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(CredentialStore.FilePath));
        }
        // Clears the saved pair so the store is left empty; Exists is then false.
        Assert.True(CredentialStore.Clear(paper: true));
        Assert.False(CredentialStore.Exists);
    }

    [Fact]
    public async Task The_supervisor_starts_the_engine_which_warms_up_trades_a_signal_closes_on_request_and_stops()
    {
        // 60 simulated seconds per second: a one-minute bar every second. The price falls until the engine runs.
        await using var stub = await AlpacaStubProcess.StartAsync(KeyId, Secret, timeScale: 60);
        // A falling price before the start keeps the fast average below the slow one through
        // warm-up; the later +0.3 turn makes the cross.
        await stub.DriftAsync("AAPL", -1);
        string path = WriteConfig(stub, withKeys: true);

        // The written config holds only recognised settings, so any warning is a failure.
        var config = ConfigLoader.Load(path, out var warnings);
        Assert.Empty(warnings);
        Assert.Equal(CredentialSource.ConfigFile, CredentialResolver.Resolve(config).Source);
        // Logging must be initialised before the supervisor attaches its sink, or the engine's
        // events would not reach Snapshot().Events used by Events().
        Log.Initialize(config.Logging);
        await using var supervisor = new BotSupervisor(config);
        supervisor.AttachLogSink();
        string Events() => string.Join(Environment.NewLine, supervisor.Snapshot().Events.Select(e => $"{e.Time} {e.Level} {e.Message}"))
                           + Environment.NewLine + "stand-in:" + Environment.NewLine + stub.Output;

        var started = await supervisor.StartAsync();
        Assert.True(started.Ok, started.Message + Environment.NewLine + Events());

        // Warm-up bars from REST, then both streams live and live bars arriving.
        Assert.True(await WaitAsync(() => supervisor.Snapshot() is { MarketDataState: "live", TradeStreamState: "live" } s
                                          && s.Symbols.Single().Ready && s.Symbols.Single().BarsSeen > 60 && s.Bars > 0 && s.Quotes > 0),
                    "not warmed up and live:" + Environment.NewLine + Events());
        var live = supervisor.Snapshot();
        Assert.Equal(BotState.Running, live.State);
        Assert.Equal(stub.BaseUrl, live.Endpoint);
        Assert.Equal(100_000, live.Account!.Equity, 0);
        Assert.Empty(live.Positions);

        // The turn upwards makes the fast average cross the slow one: a buy, filled by the stand-in.
        await stub.DriftAsync("AAPL", +0.3);
        // One position means the entry order was filled and reached the engine's book.
        Assert.True(await WaitAsync(() => supervisor.Snapshot().Positions.Count == 1), "no entry filled:" + Environment.NewLine + Events());
        var held = supervisor.Snapshot();
        var position = held.Positions.Single();
        Assert.Equal(("AAPL", "long"), (position.Symbol, position.Side));
        Assert.True(held.Signals >= 1 && held.Orders >= 1 && held.Fills >= 1);
        var atStub = (await stub.StateAsync()).GetProperty("positions").EnumerateArray().Single();
        Assert.Equal(position.Quantity, double.Parse(atStub.GetProperty("qty").GetString()!, System.Globalization.CultureInfo.InvariantCulture));
        Assert.Equal(position.EntryPrice, double.Parse(atStub.GetProperty("avg_entry_price").GetString()!, System.Globalization.CultureInfo.InvariantCulture), 6);

        // Closing from the app: working orders of the symbol canceled, the position closed at the stand-in.
        var closed = await supervisor.ClosePositionAsync("AAPL", default);
        Assert.True(closed.Ok, closed.Message + Environment.NewLine + Events());
        Assert.True(await WaitAsync(() => supervisor.Snapshot().Positions.Count == 0), "position still open:" + Environment.NewLine + Events());
        var state = await stub.StateAsync();
        Assert.Empty(state.GetProperty("positions").EnumerateArray());
        // Each order is taken together with its legs (when legs is an array); none may still be
        // new, held or accepted after the close.
        Assert.DoesNotContain(state.GetProperty("orders").EnumerateArray().SelectMany(o => o.GetProperty("legs") is { ValueKind: JsonValueKind.Array } l ? l.EnumerateArray().Prepend(o) : [o]),
                              o => o.GetProperty("status").GetString() is "new" or "held" or "accepted");
        // The trade journal: the entry, its fill, the exit and the closing fill (fills are written after the book moves).
        (int, int, int) Journal()
        {
            // Reads trades.jsonl from the logs folder WriteConfig set and counts the entry, fill
            // and exit events.
            var events = File.ReadAllLines(Path.Combine(_root, "logs", "trades.jsonl"))
                             .Select(l => JsonDocument.Parse(l).RootElement.GetProperty("event").GetString()).ToList();
            return (events.Count(e => e == "entry"), events.Count(e => e == "fill"), events.Count(e => e == "exit"));
        }
        // The wait's result is ignored; the next line repeats the check so a timeout fails showing
        // the actual counts (1 entry, 2 fills, 1 exit expected).
        await WaitAsync(() => Journal() == (1, 2, 1));
        Assert.Equal((1, 2, 1), Journal());

        var stopped = await supervisor.StopAsync();
        Assert.True(stopped.Ok, stopped.Message);
        Assert.Equal(BotState.Stopped, supervisor.State);
        Assert.Equal("disconnected", supervisor.Snapshot().MarketDataState);
        // With the bot stopped, a close request must be refused.
        Assert.False((await supervisor.ClosePositionAsync("AAPL", default)).Ok);
    }

    [Fact]
    public async Task A_crypto_position_listed_without_the_slash_stays_the_traded_symbol_through_the_reconcile_and_is_sold_on_exit()
    {
        await using var stub = await AlpacaStubProcess.StartAsync(KeyId, Secret, timeScale: 60);
        await stub.DriftAsync("BTC/USD", -1);
        // The slash in BTC/USD makes WriteConfig set assetClass crypto and allow fractional
        // quantities.
        var config = ConfigLoader.Load(WriteConfig(stub, withKeys: true, "BTC/USD"), out _);
        Log.Initialize(config.Logging);
        await using var supervisor = new BotSupervisor(config);
        supervisor.AttachLogSink();
        string Events() => string.Join(Environment.NewLine, supervisor.Snapshot().Events.Select(e => $"{e.Time} {e.Level} {e.Message}"));
        Assert.True((await supervisor.StartAsync()).Ok, Events());
        Assert.True(await WaitAsync(() => supervisor.Snapshot() is { MarketDataState: "live" } s && s.Symbols.Single().Ready), "not live:" + Environment.NewLine + Events());

        // The entry; then a reconcile (every 5 s) reads /v2/positions, which names it BTCUSD.
        await stub.DriftAsync("BTC/USD", +0.3);
        Assert.True(await WaitAsync(() => supervisor.Snapshot().Positions.Count == 1), "no entry filled:" + Environment.NewLine + Events());
        // Waits longer than reconcileSeconds (5), so a reconcile that reads the slash-less name
        // has had time to run.
        await Task.Delay(TimeSpan.FromSeconds(6));
        var position = supervisor.Snapshot().Positions.Single();
        // The engine must still hold the position under the configured name, not BTCUSD.
        Assert.Equal("BTC/USD", position.Symbol);
        var atStub = (await stub.StateAsync()).GetProperty("positions").EnumerateArray().Single();
        Assert.Equal(position.Quantity, double.Parse(atStub.GetProperty("qty").GetString()!, System.Globalization.CultureInfo.InvariantCulture));

        // The turn downwards: the exit signal sells the whole position, with its realised P&L.
        await stub.DriftAsync("BTC/USD", -1);
        Assert.True(await WaitAsync(() => supervisor.Snapshot().Positions.Count == 0), "position not sold:" + Environment.NewLine + Events());
        Assert.Empty((await stub.StateAsync()).GetProperty("positions").EnumerateArray());
        // Exactly one sell fill is expected in the journal, and its realizedPnl must be non-zero.
        var sold = File.ReadAllLines(Path.Combine(_root, "logs", "trades.jsonl")).Select(l => JsonDocument.Parse(l).RootElement)
                       .Single(e => e.GetProperty("event").GetString() == "fill" && e.GetProperty("side").GetString() == "sell");
        Assert.NotEqual(0, sold.GetProperty("realizedPnl").GetDouble());
        Assert.True((await supervisor.StopAsync()).Ok);
    }

    [Fact]
    public async Task A_start_after_a_failed_run_releases_the_first_engine()
    {
        // The stand-in wants another secret, so each run fails and leaves its engine behind.
        await using var stub = await AlpacaStubProcess.StartAsync(KeyId, "other-secret");
        await using var supervisor = new BotSupervisor(ConfigLoader.Load(WriteConfig(stub, withKeys: true), out _));
        // Two starts in a row: the second start has to cope with the engine the first failed run
        // left, and both end Faulted.
        for (int i = 0; i < 2; i++)
        {
            Assert.False((await supervisor.StartAsync()).Ok);
            Assert.Equal(BotState.Faulted, supervisor.State);
        }
        string journal = Path.Combine(_root, "logs", "trades.jsonl");
        // /proc/self/fd lists this process's open descriptors; only one may point at the journal,
        // so the first run's handle was closed.
        if (OperatingSystem.IsLinux())
            Assert.Single(new DirectoryInfo("/proc/self/fd").GetFileSystemInfos(), f => f.LinkTarget == journal);
    }

    [Fact]
    public async Task A_refused_trade_updates_login_is_a_rejection()
    {
        await using var stub = await AlpacaStubProcess.StartAsync(KeyId, Secret);
        await using var stream = new TradeUpdateStream(new AlpacaOptions { KeyId = KeyId, SecretKey = "other-secret", TradingBaseUrlOverride = stub.BaseUrl });
        await stream.StartAsync(CancellationToken.None);
        // The stream's state goes into the message if no rejection reason appears in time.
        Assert.True(await WaitAsync(() => stream.RejectionReason is not null), stream.State.ToString());
    }

    [Fact]
    public void A_record_after_the_journal_is_disposed_is_dropped()
    {
        var journal = new TradeJournal(Path.Combine(_root, "trades.jsonl"));
        journal.Dispose();
        // Passes only if Record on a disposed journal returns without throwing.
        journal.Record("fill", "AAPL", Side.Buy, 1, 100, "late fill");
    }

    [Fact]
    public void Settings_written_by_the_writer_are_read_back_by_the_loader()
    {
        string path = Path.Combine(_root, "bot.json");
        File.WriteAllText(path, """
            {
              // comments and trailing commas are accepted by the loader
              "alpaca": { "paper": true, "tradingBaseUrl": "http://127.0.0.1:5480", },
              "risk": { "maxOpenPositions": 5 },
              "symbols": [ { "symbol": "AAPL", "strategy": "ema-cross", "parameters": { "fast": 5, "slow": 20 } }, "MSFT" ]
            }
            """);

        // As Impostazioni ▸ Salva does: the same changes checked on a copy of the file first, then applied to it.
        var changes = new Dictionary<string, JsonNode?>
        {
            ["risk.maxOpenPositions"] = 3,
            ["engine.entryOrderType"] = "market",
            ["symbols[1]"] = new JsonObject { ["symbol"] = "MSFT", ["enabled"] = false },
            ["logging.directory"] = Path.Combine(_root, "other-logs"),
        };
        // The changes go to a copy first and are validated there, so an invalid change throws
        // before the real file is touched.
        string copy = Path.Combine(_root, "check.json");
        File.Copy(path, copy);
        ConfigWriter.Apply(copy, changes);
        var check = ConfigLoader.Load(copy, out _);
        check.Risk.Validate();
        check.Logging.Validate();
        ConfigWriter.Apply(path, changes);
        // Runs after Apply, so it overrides the logging.directory set in changes; the load below
        // expects log-dir, not other-logs.
        ConfigWriter.SetLogDirectory(path, Path.Combine(_root, "log-dir"));

        var config = ConfigLoader.Load(path, out var warnings);
        Assert.Empty(warnings);
        Assert.Equal(3, config.Risk.MaxOpenPositions);
        // entryOrderType "market" reads back as UseLimitEntries false.
        Assert.False(config.Engine.UseLimitEntries);
        Assert.Equal(Path.Combine(_root, "log-dir"), config.Logging.ResolveDirectory());
        // symbols[1] was replaced by MSFT with enabled false, leaving only AAPL enabled.
        Assert.Equal(new[] { "AAPL" }, config.EnabledSymbols.Select(s => s.Symbol));
        // The changes did not touch AAPL's parameters, so slow keeps the file's 20.
        Assert.Equal(20, config.Symbols[0].Parameters["slow"]);
        Assert.Equal("http://127.0.0.1:5480", config.Alpaca.TradingBaseUrl);

        // A path that does not exist changes nothing.
        string before = File.ReadAllText(path);
        // Index 5 is past the two-element array: Apply throws, and the text compare below shows
        // the file was not partly written.
        Assert.Throws<InvalidOperationException>(() => ConfigWriter.Apply(path, new Dictionary<string, JsonNode?> { ["symbols[5].enabled"] = true }));
        Assert.Equal(before, File.ReadAllText(path));
    }

    private string WriteConfig(AlpacaStubProcess stub, bool withKeys, string symbol = "AAPL")
    {
        var alpaca = new JsonObject { ["paper"] = true, ["tradingBaseUrl"] = stub.BaseUrl, ["dataBaseUrl"] = stub.BaseUrl };
        if (withKeys)
        {
            alpaca["keyId"] = KeyId;
            alpaca["secretKey"] = Secret;
        }
        // Short averages (2 and 4) and no minimum gap between entries let a trade follow soon
        // after the price turns.
        var root = new JsonObject
        {
            ["alpaca"] = alpaca,
            // Limit entries 0.5 % through the ask, so a price rising between quote and order still fills.
            ["engine"] = new JsonObject { ["timeFrame"] = "1Min", ["warmupBars"] = 60, ["reconcileSeconds"] = 5, ["limitOffsetBps"] = 50,
                                          ["assetClass"] = symbol.Contains('/') ? "crypto" : "us_equity", ["allowFractionalShares"] = symbol.Contains('/') },
            ["risk"] = new JsonObject { ["minSecondsBetweenEntries"] = 0 },
            ["logging"] = new JsonObject { ["directory"] = Path.Combine(_root, "logs"), ["console"] = false },
            ["ui"] = new JsonObject { ["openBrowser"] = false },
            ["symbols"] = new JsonArray(new JsonObject
            {
                ["symbol"] = symbol, ["strategy"] = "ema-cross", ["parameters"] = new JsonObject { ["fast"] = 2, ["slow"] = 4 },
            }),
        };
        string path = Path.Combine(_root, "bot.json");
        File.WriteAllText(path, root.ToJsonString());
        return path;
    }

    /// <summary>
    /// Polls every 200 ms until the condition holds or Limit passes, then checks once more, so a
    /// condition met right at the deadline still counts.
    /// </summary>
    private static async Task<bool> WaitAsync(Func<bool> condition)
    {
        for (var end = DateTime.UtcNow + Limit; DateTime.UtcNow < end; await Task.Delay(200))
            if (condition()) return true;
        return condition();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SELVEDEX_HOME", _home);
        // Restores SELVEDEX_HOME, then deletes the temp tree; IO and access errors, such as a file
        // still held open, are swallowed so cleanup never fails the test.
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
