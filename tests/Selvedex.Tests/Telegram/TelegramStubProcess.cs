using System.Net.Http.Json;
using System.Text.Json;

namespace Selvedex.Tests.Telegram;

/// <summary>A message of the stand-in's chat log: who wrote it, the text as sent (HTML) and as the user reads it.</summary>
internal sealed record StubMessage(long Id, string From, string Text, string Plain);

/// <summary>
/// The Telegram stand-in (stubs/telegram) as a child process on a free HTTPS port; killed on dispose. Its certificate
/// (stubs/certs/server.pfx) and the trusted CA come from stubs/cert.sh, which runs before the tests.
/// </summary>
internal sealed class TelegramStubProcess : StubHost
{
    /// <summary>A token of the usual shape; the stand-in started with it accepts no other.</summary>
    public const string Token = "7012345678:AAF1b2C3d4E5f6G7h8I9j0KlMnOpQrStUvW";
    public const string ChatId = "424242";
    public const string BotName = "selvedex_prova_bot";

    /// <summary>Starts the stand-in that accepts only <see cref="Token"/> and calls itself <see cref="BotName"/>.</summary>
    public static async Task<TelegramStubProcess> StartAsync()
    {
        var stub = new TelegramStubProcess();
        await stub.LaunchAsync("telegram", "TelegramStub", "https", "Telegram",
            ["--cert", Cert(), "--token", Token, "--username", BotName], () => stub.MessagesAsync());
        return stub;
    }

    /// <summary>The user writes <paramref name="text"/> to the bot from <paramref name="chatId"/>.</summary>
    public async Task PostAsync(string text, string chatId = ChatId)
    {
        using var reply = await Http.PostAsJsonAsync("stub/chat", new { chatId, text });
        Assert.True(reply.IsSuccessStatusCode, await reply.Content.ReadAsStringAsync());
    }

    /// <summary>What the bot sent to <paramref name="chatId"/> after message <paramref name="after"/>.</summary>
    public async Task<List<StubMessage>> MessagesAsync(string chatId = ChatId, long after = 0)
    {
        var body = await Http.GetFromJsonAsync<JsonElement>($"stub/messages?chatId={chatId}&after={after}");
        return body.GetProperty("messages").EnumerateArray().Select(m => new StubMessage(m.GetProperty("messageId").GetInt64(),
            m.GetProperty("from").GetString()!, m.GetProperty("text").GetString()!, m.GetProperty("plain").GetString()!)).ToList();
    }

    /// <summary>The first message of the bot after <paramref name="after"/> that holds <paramref name="text"/>; null if none comes in time.</summary>
    public async Task<StubMessage?> WaitForAsync(string text, long after = 0, double seconds = 20, string chatId = ChatId)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); ; await Task.Delay(200))
        {
            if ((await MessagesAsync(chatId, after)).FirstOrDefault(m => m.Plain.Contains(text, StringComparison.Ordinal)) is { } found)
                return found;
            if (DateTime.UtcNow > end) return null;
        }
    }

    /// <summary>The id of the chat's last message so far (the user's included): a mark to read what comes after it.</summary>
    public async Task<long> MarkAsync()
    {
        var body = await Http.GetFromJsonAsync<JsonElement>($"stub/chat?chatId={ChatId}");
        return body.GetProperty("messages").EnumerateArray().Select(m => m.GetProperty("messageId").GetInt64()).DefaultIfEmpty(0).Max();
    }

    /// <summary>Posts a command and waits for the bot's first message after it that holds <paramref name="expected"/>.</summary>
    public async Task<StubMessage> AskAsync(string command, string expected, double seconds = 20)
    {
        var last = await MarkAsync();
        await PostAsync(command);
        return await WaitForAsync(expected, last, seconds)
               ?? throw new Xunit.Sdk.XunitException($"no answer holding \"{expected}\" to {command}; the bot sent:{Environment.NewLine}"
                                                     + string.Join(Environment.NewLine, (await MessagesAsync(after: last)).Select(m => m.Plain))
                                                     + Environment.NewLine + Output);
    }
}
