using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Selvedex.Core.Baskets.Learning;
using Selvedex.Engine.Baskets;
using Selvedex.Engine.Configuration;
using Selvedex.Tests.Engine;

namespace Selvedex.Tests.Settings;

/// <summary>
/// The learning cycle: the web command runs it in the running engine, or offline with the engine
/// stopped, and /api/learning reports it; the engine's weekly schedule starts one when due.
/// </summary>
public class LearningJobsTests
{
    /// <summary>Polls /api/learning until its last cycle came from <paramref name="trigger"/> and none is running.</summary>
    private static async Task<JsonElement> ReportAfterAsync(Server.ServerProcess server, string trigger)
    {
        JsonElement report = default;
        for (var end = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < end; await Task.Delay(200))
        {
            report = await server.GetJsonAsync("/api/learning");
            var schedule = report.GetProperty("schedule");
            if (schedule.GetProperty("lastTrigger").GetString() == trigger && !schedule.GetProperty("running").GetBoolean()
                && schedule.GetProperty("lastCycleUtc").ValueKind == JsonValueKind.String)
                return report;
        }
        Assert.Fail($"nessun ciclo «{trigger}» concluso: {report}\n{server.Output}");
        return report;
    }

    [Fact]
    public async Task Learn_runs_in_the_engine_then_offline_and_the_report_shows_each()
    {
        await using var stub = await EtoroStubProcess.StartAsync(1);
        using var folders = new ServerFolders();
        folders.WriteConfig(stub.BaseUrl);
        using var server = await folders.StartAsync("--port {port}",
            env: new Dictionary<string, string> { ["ETORO_API_KEY"] = "chiave-api", ["ETORO_USER_KEY"] = "chiave-utente" });
        await server.WaitStateAsync("running");

        // Engine running: the command becomes the engine's own cycle, the engine keeps trading.
        JsonElement learn = default;
        for (var end = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < end; await Task.Delay(300))
        {
            learn = (await server.PostAsync("/api/commands/learn")).Body;
            if (learn.GetProperty("ok").GetBoolean() || !learn.GetProperty("message").GetString()!.Contains("avvi")) break;
        }
        Assert.True(learn.GetProperty("ok").GetBoolean(), learn.ToString());
        Assert.Contains("il motore continua", learn.GetProperty("message").GetString());
        var report = await ReportAfterAsync(server, "manuale");
        Assert.Equal("engine", report.GetProperty("source").GetString());
        Assert.Equal("running", (await server.GetJsonAsync("/api/health")).GetProperty("state").GetString());

        // Engine stopped: the supervisor runs the offline cycle on the data folder.
        Assert.True((await server.PostAsync("/api/commands/stop")).Body.GetProperty("ok").GetBoolean());
        learn = (await server.PostAsync("/api/commands/learn")).Body;
        Assert.True(learn.GetProperty("ok").GetBoolean(), learn.ToString());
        Assert.Contains("a motore fermo", learn.GetProperty("message").GetString());
        report = await ReportAfterAsync(server, "offline");
        Assert.Equal("stopped", report.GetProperty("engineState").GetString());
        Assert.True(await server.SaysAsync("ciclo di apprendimento a motore fermo applicato"), server.Output);
    }

    [Fact]
    public async Task A_change_listener_reading_the_status_from_another_thread_does_not_block_the_start()
    {
        var runner = new CycleRunner { Trainer = (_, _, _) => null! };
        runner.Changed = () =>
        {
            var reader = new Thread(() => _ = runner.Status) { IsBackground = true };
            reader.Start();
            reader.Join();
        };
        var inputs = new CycleInputs("data", "knowledge", 0.5, false, "manuale", DateTime.UtcNow);
        var start = Task.Run(() => runner.TryStart(inputs, CancellationToken.None, out _));
        Assert.True(await start.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task Weekly_schedule_starts_a_cycle_only_when_due()
    {
        // An engine built but not started, learning and the weekly cycle switched on in its strategy.
        string root = Directory.CreateTempSubdirectory("selvedex-settimanale-").FullName;
        try
        {
            string configPath = Path.Combine(root, "selvedex.json");
            File.WriteAllText(configPath, "{}");
            var config = ConfigLoader.Load(configPath, out _);
            AppPaths.SeedStrategyFile(config.Run.StrategyPath);
            ConfigWriter.Apply(config.Run.StrategyPath, new Dictionary<string, JsonNode>
            {
                ["learning.enabled"] = true,
                ["learning.weeklyCycle"] = true,
            });
            await using var engine = new BasketEngine(config, null, false);
            // The engine loop's learning step, driven here with chosen clocks (the loop passes DateTime.UtcNow).
            const BindingFlags inside = BindingFlags.Instance | BindingFlags.NonPublic;
            typeof(BasketEngine).GetMethod("StartLearning", inside)!.Invoke(engine, null);
            var tick = typeof(BasketEngine).GetMethod("LearningTick", inside)!;
            CycleSchedule Tick(DateTime now)
            {
                tick.Invoke(engine, [now]);
                return engine.Learning.Schedule!;
            }

            var friday = new DateTime(2026, 12, 18, 12, 0, 0, DateTimeKind.Utc);
            var sunday = new DateTime(2026, 12, 20, 10, 30, 0, DateTimeKind.Utc);
            var before = Tick(friday);
            Assert.False(before.Running);
            Assert.Null(before.LastCycleUtc);
            Assert.Equal(new DateTime(2026, 12, 20, 10, 0, 0, DateTimeKind.Utc), before.NextDueUtc);

            // Sunday after 10:00 UTC with no cycle yet: due, so the tick starts the weekly cycle.
            var started = Tick(sunday);
            Assert.True(started.Running || started.LastTrigger == "settimanale", started.ToString());
            CycleSchedule done = started;
            for (int i = 1; i <= 100 && done.LastCycleUtc is null; i++)
            {
                await Task.Delay(100);
                done = Tick(sunday.AddSeconds(i));
            }
            Assert.Equal("settimanale", done.LastTrigger);
            Assert.NotNull(done.LastCycleUtc);

            // Just done: the next one is a week on, so an hour later nothing starts.
            var later = Tick(sunday.AddHours(1));
            Assert.False(later.Running);
            Assert.Equal(done.LastCycleUtc, later.LastCycleUtc);
            Assert.True(later.NextDueUtc >= sunday.AddDays(7), later.ToString());
        }
        finally
        {
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }
}
