using System.Text.Json.Nodes;
using Selvedex.Core.Baskets;
using Selvedex.Engine.Baskets;
using Selvedex.Tests.Engine;

namespace Selvedex.Tests.Telegram;

/// <summary>
/// The chat commands, written on the Telegram stand-in to the server program whose engine trades on the eToro stand-in
/// and holds one open basket (EURUSD/USDCHF, taken up from a saved state at the start).
/// </summary>
public class TelegramChatTests
{
    private const string Basket = "EURUSD/USDCHF";

    [Fact]
    public async Task Commands_that_read_or_explain_answer_without_acting()
    {
        await using var etoro = await EtoroStubProcess.StartAsync(timeScale: 1);
        await using var run = await StartWithBasketAsync(etoro);
        var tg = run.Telegram;

        foreach (var status in new[] { "/stato", "/status", "/STATO@" + TelegramStubProcess.BotName })
        {
            var s = await tg.AskAsync(status, "Equity");
            Assert.StartsWith("attivo · DEMO", s.Plain);
            Assert.Contains("Basket aperti 1/", s.Plain);
        }
        Assert.Contains($"{Basket} aperto · 2 gambe", (await tg.AskAsync("/posizioni", "gambe")).Plain);
        var week = await tg.AskAsync("/storico", "basket chiusi");
        Assert.StartsWith("✅ ultimi 7 giorni: 0 basket chiusi", week.Plain);
        Assert.Contains("<b>ultimi 7 giorni</b>", week.Text);
        Assert.StartsWith("✅ ultimi 30 giorni:", (await tg.AskAsync("/storico 30d", "basket chiusi")).Plain);
        foreach (var help in new[] { "/help", "/start", "/aiuto" })
            Assert.StartsWith("Comandi: /stato, /posizioni", (await tg.AskAsync(help, "Comandi:")).Plain);
        Assert.StartsWith("comando non riconosciuto. Comandi:", (await tg.AskAsync("/vendi tutto", "Comandi:")).Plain);

        // Guards: nothing reaches the engine without the basket, the exact phrase or a reason of ten characters.
        Assert.StartsWith("indica il basket", (await tg.AskAsync("/chiudi", "basket")).Plain);
        foreach (var kill in new[] { "/kill", "/kill confermo" })
            Assert.Contains("scrivi /kill CONFERMO per confermare", (await tg.AskAsync(kill, "kill")).Plain);
        Assert.StartsWith("serve una motivazione di almeno dieci caratteri", (await tg.AskAsync("/reset breve", "motivazione")).Plain);

        // Another chat is not obeyed, nor answered.
        await tg.PostAsync("/kill CONFERMO", chatId: "999");
        Assert.True(await run.Server.SaysAsync("comando ignorato da una chat non autorizzata (999)"), run.Output);
        Assert.Empty(await tg.MessagesAsync(chatId: "999"));
        var after = await tg.AskAsync("/stato", "Equity");
        Assert.StartsWith("attivo", after.Plain);
        Assert.Contains("Basket aperti 1/", after.Plain);
        Assert.Single((await etoro.StateAsync()).GetProperty("positions").EnumerateArray(), p => p.GetProperty("symbol").GetString() == "EURUSD");
    }

    [Fact]
    public async Task Commands_that_act_pause_resume_close_kill_and_reset()
    {
        await using var etoro = await EtoroStubProcess.StartAsync(timeScale: 1);
        await using var run = await StartWithBasketAsync(etoro);
        var tg = run.Telegram;

        Assert.StartsWith("✅ in pausa", (await tg.AskAsync("/pausa", "pausa")).Plain);
        Assert.Contains("Entrate bloccate: pausa dell'operatore", (await tg.AskAsync("/stato", "Equity")).Plain);
        Assert.StartsWith("✅ entrate riabilitate", (await tg.AskAsync("/riprendi", "entrate")).Plain);
        Assert.DoesNotContain("pausa dell'operatore", (await tg.AskAsync("/stato", "Equity")).Plain);

        // Closing the basket: the answer, then the exit notice once eToro's history settles it.
        var mark = await tg.MarkAsync();
        Assert.Equal($"✅ {Basket} chiuso", (await tg.AskAsync($"/chiudi {Basket}", "chiuso")).Plain);
        var exit = await tg.WaitForAsync($"Basket chiuso: {Basket}", mark);
        Assert.True(exit is not null, run.Output);
        Assert.Contains("motivo manual", exit.Plain);
        Assert.Empty((await etoro.StateAsync()).GetProperty("positions").EnumerateArray());

        // Kill-switch: answer, halt notice, blocked state; the reset with its reason lifts it.
        mark = await tg.MarkAsync();
        Assert.StartsWith("✅", (await tg.AskAsync("/kill CONFERMO", "kill-switch eseguito")).Plain);
        var halt = await tg.WaitForAsync("Kill-switch\nkill-switch (kill-switch da Telegram)", mark);
        Assert.True(halt is not null, run.Output);
        Assert.StartsWith("BLOCCATO", (await tg.AskAsync("/stato", "Equity")).Plain);
        mark = await tg.MarkAsync();
        Assert.StartsWith("✅ 1. stato: kill-switch", (await tg.AskAsync("/reset verificato il conto, riparto", "✅ 1. stato")).Plain);
        Assert.NotNull(await tg.WaitForAsync("Reset\n1. stato", mark));
        Assert.True(await run.Server.SaysAsync("RESET concluso dall'operatore: verificato il conto, riparto"), run.Output);
        Assert.StartsWith("attivo", (await tg.AskAsync("/stato", "Equity")).Plain);
    }

    /// <summary>
    /// Two positions opened on the stand-in and a saved state that holds them as an open basket; exits only at a take-profit
    /// it cannot reach, so only the commands close it.
    /// </summary>
    private static async Task<TelegramServer> StartWithBasketAsync(EtoroStubProcess etoro)
    {
        long a = await etoro.OpenAsync("EURUSD", isBuy: true, units: 1000);
        long b = await etoro.OpenAsync("USDCHF", isBuy: true, units: 1300);
        var venue = await etoro.StateAsync();
        var run = await TelegramServer.StartAsync(withToken: true, etoro, seed: (config, data) =>
        {
            TelegramServer.Strategy(config, new Dictionary<string, JsonNode> { ["exitMode"] = "FixedPips" });
            string state = AccountStateFiles.PathFor(Path.Combine(data, "data"), ExecutionMode.Demo);
            Directory.CreateDirectory(Path.GetDirectoryName(state)!);
            File.WriteAllBytes(state, EngineRunTests.SavedBasket(Basket, venue, a, b));
        });
        Assert.True(await run.Telegram.WaitForAsync("Bot avviato", seconds: 60) is { } started && started.Plain.Contains("1 basket aperti"), run.Output);
        return run;
    }
}
