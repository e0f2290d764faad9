namespace Selvedex.Tests.Telegram;

/// <summary>The bot token and the test message through the web API of the server program, on the Telegram stand-in.</summary>
public class TelegramSettingsTests
{
    [Fact]
    public async Task Bot_token_is_checked_with_getMe_saved_and_deleted_through_the_web_api()
    {
        await using var run = await TelegramServer.StartAsync(withToken: false);

        // A token Telegram does not know is refused with its reason, and nothing is stored.
        var (status, body) = await run.CallAsync(HttpMethod.Post, "/api/settings/telegram-token",
            "{\"token\":\"7012345678:AAF1b2C3d4E5f6G7h8I9j0KlMnOpQrStUvX\"}");
        Assert.Equal(400, status);
        Assert.Contains("Unauthorized", body.GetProperty("message").GetString());
        Assert.Equal(400, (await run.CallAsync(HttpMethod.Post, "/api/settings/telegram-test")).Status);

        // The right one: getMe names the bot, and the bot starts answering in the chat.
        (status, body) = await run.CallAsync(HttpMethod.Post, "/api/settings/telegram-token", $"{{\"token\":\"{TelegramStubProcess.Token}\"}}");
        Assert.True(status == 200, body.ToString() + run.Output);
        Assert.Contains("@" + TelegramStubProcess.BotName, body.GetProperty("message").GetString());
        Assert.Contains("Telegram attivo", body.GetProperty("message").GetString());
        await run.Telegram.AskAsync("/help", "Comandi:");

        // Deleted: Telegram is off, nothing answers any more.
        (status, body) = await run.CallAsync(HttpMethod.Delete, "/api/settings/telegram-token");
        Assert.Equal(200, status);
        Assert.Contains("token rimosso", body.GetProperty("message").GetString());
        var seen = (await run.Telegram.MessagesAsync()).Count;
        await run.Telegram.PostAsync("/help");
        await Task.Delay(3000);
        Assert.Equal(seen, (await run.Telegram.MessagesAsync()).Count);
        Assert.Equal(400, (await run.CallAsync(HttpMethod.Post, "/api/settings/telegram-test")).Status);
    }

    [Fact]
    public async Task Test_message_reaches_the_chat()
    {
        await using var run = await TelegramServer.StartAsync(withToken: true);

        var (status, body) = await run.CallAsync(HttpMethod.Post, "/api/settings/telegram-test");
        Assert.True(status == 200, body.ToString() + run.Output);
        Assert.Contains("consegnato", body.GetProperty("message").GetString());
        var sent = Assert.Single(await run.Telegram.MessagesAsync(), m => m.Plain.Contains("Messaggio di prova", StringComparison.Ordinal));
        Assert.Contains("pagina Impostazioni", sent.Plain);
    }
}
