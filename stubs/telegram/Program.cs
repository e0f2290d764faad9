/*
 * Local stand-in for the Telegram Bot API, used for tests and local runs: the HTTPS host and the
 * routes. It answers the calls the Selvedex notifier makes, `{base}/bot{token}/{method}` with
 * getMe, sendMessage and getUpdates (parameters in the query, a form or a JSON body; replies
 * {"ok":true,"result":…} or {"ok":false,"error_code","description"}), from one bot's Chats, plus a
 * few /stub/* hooks with which a test or a person plays the user: post a message in a chat, read
 * what the bot sent, read a whole conversation.
 *
 * Options (command line --name value, or environment TELEGRAM_STUB_NAME):
 *   --urls https://127.0.0.1:5444   listening address (also ASPNETCORE_URLS)
 *   --token 123:abc…                if set, the only token accepted (else any token of the usual shape)
 *   --username selvedex_stub_bot    the bot's username that getMe returns
 *   --cert stubs/certs/server.pfx   server certificate (PKCS#12) made by stubs/cert.sh; --cert-password
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Selvedex.Stubs;
using Selvedex.Stubs.Telegram;

var builder = WebApplication.CreateBuilder(args);
builder.Configuration.AddEnvironmentVariables("TELEGRAM_STUB_");
string? Opt(string name) => builder.Configuration[name] ?? builder.Configuration[name.Replace("-", "_")];

var configured = Opt("token") ?? "";
var username = Opt("username") ?? "selvedex_stub_bot";
var certPath = Certificates.Use(builder, Opt("cert"), Opt("cert-password"));

if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("https://127.0.0.1:5444");
builder.Logging.AddFilter("Microsoft", LogLevel.Warning);

var app = builder.Build();
var logger = app.Logger;
var chats = new Chats(m => logger.LogInformation("{Message}", m));
var api = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var hooks = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var shape = new Regex(@"^\d{1,20}:[A-Za-z0-9_-]{30,60}$", RegexOptions.CultureInvariant);
logger.LogInformation("Telegram stand-in: bot @{Username}, {Tokens}, certificate {Cert}",
    username, configured.Length > 0 ? "one configured token" : "any token of the usual shape", certPath);

// ---------------------------------------------------------------- Bot API

app.Map("/bot{token}/{method}", async (HttpContext http, string token, string method) =>
{
    try
    {
        if (!TokenOk(token))
            throw new ApiException(401, "Unauthorized");
        var p = await Parameters(http.Request);
        object result = method.ToLowerInvariant() switch
        {
            "getme" => Bot(token),
            "sendmessage" => Message(chats.Send(p.GetValueOrDefault("chat_id"), p.GetValueOrDefault("text"), p.GetValueOrDefault("parse_mode")), token),
            "getupdates" => (await chats.UpdatesAsync(Long(p, "offset"), (int)Long(p, "limit"), (int)Long(p, "timeout"), http.RequestAborted))
                .Select(m => new Update(m.UpdateId, Message(m, token))).ToList(),
            _ => throw new ApiException(404, "Not Found"),
        };
        return Results.Json(new { ok = true, result }, api);
    }
    catch (ApiException e)
    {
        if (e.Status != 404) logger.LogInformation("{Method}: {Status} {Description}", method, e.Status, e.Message);
        return Results.Json(new
        {
            ok = false, error_code = e.Status, description = e.Message,
            parameters = e.RetryAfter is { } s ? new { retry_after = s } : null,
        }, new JsonSerializerOptions(api) { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull }, statusCode: e.Status);
    }
});

// ---------------------------------------------------------------- test hooks (not part of the Bot API)

// A user writes to the bot: {chatId, text}.
app.MapPost("/stub/chat", async (HttpRequest req) =>
{
    var p = await Parameters(req);
    var chatId = p.GetValueOrDefault("chatId") ?? p.GetValueOrDefault("chat_id");
    var text = p.GetValueOrDefault("text");
    if (string.IsNullOrWhiteSpace(chatId) || string.IsNullOrEmpty(text))
        return Results.Json(new { error = "body must be {chatId, text}" }, hooks, statusCode: 400);
    var m = chats.Post(chatId.Trim(), text);
    return Results.Json(new { updateId = m.UpdateId, messageId = m.MessageId }, hooks);
});

// What the bot sent (to one chat, or to all), after message id `after`.
app.MapGet("/stub/messages", (string? chatId, long? after) =>
    Results.Json(new { messages = chats.Read(chatId, true, after ?? 0).Select(Hook) }, hooks));

// The whole conversation of a chat, both sides in order; a user's message tells whether the bot took it (confirmed).
app.MapGet("/stub/chat", (string? chatId, long? after) =>
    Results.Json(new { messages = chats.Read(chatId, null, after ?? 0).Select(Hook) }, hooks));

app.Run();

// ---------------------------------------------------------------- helpers

bool TokenOk(string t) => configured.Length > 0 ? t == configured : shape.IsMatch(t);

object Bot(string t) => new
{
    id = BotId(t), is_bot = true, first_name = "Selvedex (stand-in)", username,
    can_join_groups = true, can_read_all_group_messages = false, supports_inline_queries = false,
};

object Message(ChatMessage m, string t)
{
    var chatId = long.TryParse(m.ChatId, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n) ? (object)n : m.ChatId;
    var from = m.FromBot
        ? (object)new { id = BotId(t), is_bot = true, first_name = "Selvedex (stand-in)", username }
        : new { id = chatId, is_bot = false, first_name = "Utente", language_code = "it" };
    return new
    {
        message_id = m.MessageId,
        from,
        chat = new { id = chatId, type = chatId is long and < 0 ? "group" : "private", first_name = "Utente" },
        date = new DateTimeOffset(m.DateUtc).ToUnixTimeSeconds(),
        text = m.Plain,
    };
}

static object Hook(ChatMessage m) => new
{
    messageId = m.MessageId, chatId = m.ChatId, from = m.FromBot ? "bot" : "user", text = m.Text, plain = m.Plain,
    parseMode = m.ParseMode, date = m.DateUtc, updateId = m.FromBot ? (long?)null : m.UpdateId, confirmed = m.FromBot ? (bool?)null : m.Confirmed,
};

static long BotId(string t) => long.TryParse(t.Split(':')[0], NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? id : 0;

static long Long(Dictionary<string, string> p, string name) =>
    p.TryGetValue(name, out var v) && long.TryParse(v, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n) ? n : 0;

// The Bot API takes parameters from the query string, a form or a JSON object; the body wins.
static async Task<Dictionary<string, string>> Parameters(HttpRequest req)
{
    var p = req.Query.ToDictionary(q => q.Key, q => q.Value.ToString(), StringComparer.Ordinal);
    if (req.HasFormContentType)
    {
        foreach (var f in await req.ReadFormAsync()) p[f.Key] = f.Value.ToString();
    }
    else if (req.ContentType?.Contains("json", StringComparison.OrdinalIgnoreCase) == true)
    {
        try
        {
            using var doc = await JsonDocument.ParseAsync(req.Body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                throw new ApiException(400, "Bad Request: parameters must be a JSON object");
            foreach (var f in doc.RootElement.EnumerateObject())
                p[f.Name] = f.Value.ValueKind == JsonValueKind.String ? f.Value.GetString()! : f.Value.GetRawText();
        }
        catch (JsonException)
        {
            throw new ApiException(400, "Bad Request: can't parse JSON object");
        }
    }
    return p;
}

/// <summary>An update as getUpdates hands it over.</summary>
sealed record Update(long UpdateId, object Message);
