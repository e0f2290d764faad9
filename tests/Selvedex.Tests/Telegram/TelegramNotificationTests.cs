using System.Net.Http.Json;
using Selvedex.Tests.Engine;

namespace Selvedex.Tests.Telegram;

/// <summary>
/// Notices of the engine's events in the chat: the server program trading on the eToro stand-in, Telegram on the Telegram
/// stand-in. Both the server and the eToro stand-in run on one fake wall clock (<see cref="FakeClock"/>) set to a Wednesday,
/// so the test can bring an hour near and no weekend window holds entries back.
/// </summary>
public class TelegramNotificationTests
{
    [Fact]
    public async Task Start_then_hourly_status_and_daily_summary_when_their_hour_comes()
    {
        // Started a few minutes before 11:00 (fake), whatever time the start takes; the daily summary is set for 11 UTC.
        var day = FakeClock.NextWednesday(TimeSpan.Zero);
        using var clock = new FakeClock(day + new TimeSpan(10, 56, 0));
        await using var etoro = await EtoroStubProcess.StartAsync(timeScale: 1, clock);
        await using var run = await TelegramServer.StartAsync(withToken: true, etoro,
            new() { ["dailySummaryUtcHour"] = 11, ["hourlyStatus"] = true }, environment: clock.Environment);
        var tg = run.Telegram;

        var started = await tg.WaitForAsync("Bot avviato", seconds: 60);
        Assert.True(started is not null, "no start notice:" + Environment.NewLine + run.Output);
        Assert.Contains("Demo su eToro", started.Plain);

        // Then the clock is moved (by less than the inactivity threshold) to 8 s before the hour.
        clock.Set(day + new TimeSpan(10, 59, 52));
        var hourly = await tg.WaitForAsync("Stato delle 11:00 UTC", seconds: 30);
        Assert.True(hourly is not null, "no hourly status:" + Environment.NewLine + run.Output);
        Assert.Contains("Equity", hourly.Plain);
        Assert.Contains("Basket aperti 0/", hourly.Plain);
        var daily = await tg.WaitForAsync("Riepilogo del", seconds: 10);
        Assert.True(daily is not null, "no daily summary at 11:00:" + Environment.NewLine + run.Output);
        Assert.Contains("oggi: 0 basket chiusi", daily.Plain);
        Assert.Contains(day.ToString("dd/MM", System.Globalization.CultureInfo.InvariantCulture), daily.Plain);
        // Nothing scheduled went out before the hour: only the start notice precedes the hourly status.
        var before = (await tg.MessagesAsync()).TakeWhile(m => m.Id != hourly.Id).ToList();
        Assert.All(before, m => Assert.StartsWith("Bot avviato", m.Plain));
    }
}

/// <summary>Its own class, so its minute runs alongside <see cref="TelegramNotificationTests"/>.</summary>
public class TelegramTradeNoticeTests
{
    [Fact]
    public async Task An_entry_and_its_exit_are_notified()
    {
        // A 15-minute bar every 7.5 s; a cost gate the stand-in's spreads pass.
        using var clock = new FakeClock(FakeClock.NextWednesday(new TimeSpan(12, 5, 0)));
        await using var etoro = await EtoroStubProcess.StartAsync(timeScale: 120, clock);
        await using var run = await TelegramServer.StartAsync(withToken: true, etoro, environment: clock.Environment,
            seed: (config, _) => TelegramServer.Strategy(config, new() { ["costMultiple"] = 1 }));
        var tg = run.Telegram;
        Assert.True(await tg.WaitForAsync("Bot avviato", seconds: 60) is not null, run.Output);

        // EURUSD climbs: the EURUSD/USDCHF cross leaves its mean and the engine sells it.
        await Drift(etoro, 1);
        var opened = await tg.WaitForAsync("Basket aperto: EURUSD/USDCHF", seconds: 75);
        Assert.True(opened is not null, "no entry notice:" + Environment.NewLine + run.Output);
        Assert.Contains("eseguito: A @", opened.Plain);

        // EURUSD falls back: the basket exits (mostly at its take-profit).
        await Drift(etoro, -1);
        var closed = await tg.WaitForAsync("Basket chiuso: EURUSD/USDCHF", opened.Id, seconds: 75);
        Assert.True(closed is not null, "no exit notice:" + Environment.NewLine + run.Output);
        Assert.Contains("netto", closed.Plain);
        Assert.Contains("motivo", closed.Plain);
    }

    private static async Task Drift(EtoroStubProcess etoro, double pipsPerMinute)
    {
        using var reply = await etoro.Http.PostAsJsonAsync("stub/drift", new { symbol = "EURUSD", pipsPerMinute });
        Assert.True(reply.IsSuccessStatusCode);
    }
}
