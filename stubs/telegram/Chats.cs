/*
 * Local stand-in for the Telegram Bot API, used for tests and local runs: the bot's conversations.
 * It keeps every message of every chat in order (those the bot sent and those a user posted), the
 * queue of updates the bot has not confirmed yet, and the long-poll of getUpdates: a call with no
 * update waits until one is posted or its timeout ends, and a newer call ends an older one that is
 * still waiting with 409 Conflict, as Telegram does when two bot instances poll.
 */
using System.Globalization;
using System.Text;

namespace Selvedex.Stubs.Telegram;

/// <summary>One message of a chat: sent by the bot (<see cref="FromBot"/>) or posted by the user.</summary>
public sealed record ChatMessage(long MessageId, string ChatId, bool FromBot, string Text, string? ParseMode, string Plain, DateTime DateUtc)
{
    /// <summary>For a user's message: the update that carries it, and whether the bot has confirmed it (offset past it).</summary>
    public long UpdateId { get; init; }
    public bool Confirmed { get; set; }
}

/// <summary>An error the Bot API answers with: HTTP status and description.</summary>
public sealed class ApiException(int status, string description, int? retryAfter = null) : Exception(description)
{
    public int Status { get; } = status;
    public int? RetryAfter { get; } = retryAfter;
}

public sealed class Chats
{
    /// <summary>Telegram's limit on a message text, counted after the entities are parsed.</summary>
    public const int MaxText = 4096;

    private readonly Lock _gate = new();
    private readonly List<ChatMessage> _messages = [];
    private readonly List<ChatMessage> _pending = [];
    private readonly Dictionary<string, long> _lastMessageId = new(StringComparer.Ordinal);
    private readonly Action<string> _log;
    private long _nextUpdateId = 1;
    private TaskCompletionSource _posted = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private CancellationTokenSource? _waiting;

    public Chats(Action<string> log) => _log = log;

    /// <summary>A user writes <paramref name="text"/> in chat <paramref name="chatId"/>: the message becomes an update for the bot.</summary>
    public ChatMessage Post(string chatId, string text)
    {
        ChatMessage m;
        using (_gate.EnterScope())
        {
            m = new ChatMessage(NextMessageId(chatId), chatId, false, text, null, text, Now()) { UpdateId = _nextUpdateId++ };
            _messages.Add(m);
            _pending.Add(m);
            _posted.TrySetResult();
            _posted = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        _log($"chat {chatId} <- utente: {text}");
        return m;
    }

    /// <summary>sendMessage: checks the chat and the text as Telegram does, then keeps the message.</summary>
    public ChatMessage Send(string? chatId, string? text, string? parseMode)
    {
        if (string.IsNullOrWhiteSpace(chatId))
            throw new ApiException(400, "Bad Request: chat_id is empty");
        chatId = chatId.Trim();
        if (!chatId.StartsWith('@') && !long.TryParse(chatId, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _))
            throw new ApiException(400, "Bad Request: chat not found");
        if (string.IsNullOrEmpty(text))
            throw new ApiException(400, "Bad Request: message text is empty");
        var plain = string.Equals(parseMode, "HTML", StringComparison.OrdinalIgnoreCase) ? Html.Parse(text) : text;
        if (plain.Trim().Length == 0)
            throw new ApiException(400, "Bad Request: text must be non-empty");
        if (plain.Length > MaxText)
            throw new ApiException(400, "Bad Request: message is too long");
        ChatMessage m;
        using (_gate.EnterScope())
        {
            m = new ChatMessage(NextMessageId(chatId), chatId, true, text, parseMode, plain, Now());
            _messages.Add(m);
        }
        _log($"chat {chatId} -> bot: {(plain.Length > 200 ? plain[..200] + "…" : plain)}");
        return m;
    }

    /// <summary>
    /// getUpdates: updates below a positive <paramref name="offset"/> are confirmed and forgotten; a negative one keeps only
    /// the last -offset. With nothing to hand over, waits up to <paramref name="timeout"/> seconds for a posted message.
    /// </summary>
    public async Task<IReadOnlyList<ChatMessage>> UpdatesAsync(long offset, int limit, int timeout, CancellationToken aborted)
    {
        limit = limit is < 1 or > 100 ? 100 : limit;
        var end = DateTime.UtcNow + TimeSpan.FromSeconds(Math.Clamp(timeout, 0, 50));
        using var mine = CancellationTokenSource.CreateLinkedTokenSource(aborted);
        using (_gate.EnterScope())
        {
            // A newer poll ends the one still waiting (two instances of one bot).
            _waiting?.Cancel();
            _waiting = mine;
        }
        try
        {
            while (true)
            {
                Task posted;
                using (_gate.EnterScope())
                {
                    if (mine.IsCancellationRequested && !aborted.IsCancellationRequested)
                        throw new ApiException(409, "Conflict: terminated by other getUpdates request; make sure that only one bot instance is running");
                    Confirm(offset);
                    if (_pending.Count > 0)
                        return _pending.Take(limit).ToList();
                    posted = _posted.Task;
                }
                var left = end - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                    return [];
                try
                {
                    await posted.WaitAsync(left, mine.Token).ConfigureAwait(false);
                }
                catch (TimeoutException) { return []; }
                catch (OperationCanceledException) when (!aborted.IsCancellationRequested) { }
            }
        }
        finally
        {
            using (_gate.EnterScope())
                if (_waiting == mine) _waiting = null;
        }
    }

    /// <summary>The messages of a chat (all chats when <paramref name="chatId"/> is empty) after message <paramref name="after"/>.</summary>
    public IReadOnlyList<ChatMessage> Read(string? chatId, bool? fromBot, long after)
    {
        using (_gate.EnterScope())
            return _messages.Where(m => (string.IsNullOrEmpty(chatId) || m.ChatId == chatId)
                                        && (fromBot is null || m.FromBot == fromBot) && m.MessageId > after).ToList();
    }

    private void Confirm(long offset)
    {
        if (offset > 0)
        {
            foreach (var m in _pending.Where(m => m.UpdateId < offset)) m.Confirmed = true;
            _pending.RemoveAll(m => m.UpdateId < offset);
        }
        else if (offset < 0 && _pending.Count > -offset)
        {
            var drop = _pending.Count - (int)Math.Min(-offset, int.MaxValue);
            foreach (var m in _pending.Take(drop)) m.Confirmed = true;
            _pending.RemoveRange(0, drop);
        }
    }

    private long NextMessageId(string chatId)
    {
        var id = _lastMessageId.GetValueOrDefault(chatId) + 1;
        _lastMessageId[chatId] = id;
        return id;
    }

    private static DateTime Now() => DateTime.UtcNow;
}

/// <summary>
/// Telegram's HTML parse mode: the tags it knows, nested and closed in order; the entities &amp;lt; &amp;gt; &amp;amp;
/// &amp;quot; and numeric ones. A text it cannot parse is refused with "can't parse entities", as Telegram refuses it.
/// </summary>
public static class Html
{
    private static readonly HashSet<string> Tags = new(StringComparer.OrdinalIgnoreCase)
    {
        "b", "strong", "i", "em", "u", "ins", "s", "strike", "del", "span", "tg-spoiler", "a", "code", "pre", "blockquote", "tg-emoji",
    };

    /// <summary>The text the user sees: tags removed, entities decoded.</summary>
    public static string Parse(string html)
    {
        var plain = new StringBuilder(html.Length);
        var open = new Stack<string>();
        var i = 0;
        while (i < html.Length)
        {
            var c = html[i];
            if (c == '<')
            {
                var close = html.IndexOf('>', i + 1);
                if (close < 0)
                    throw Fail($"Unclosed start tag at byte offset {Bytes(html, i)}");
                var inner = html[(i + 1)..close];
                var end = inner.StartsWith('/');
                var name = (end ? inner[1..] : inner).Split([' ', '\t', '\n', '\r'], 2)[0].Trim();
                if (name.Length == 0 || !Tags.Contains(name))
                    throw Fail($"Unsupported {(end ? "end" : "start")} tag \"{name}\" at byte offset {Bytes(html, i)}");
                if (end)
                {
                    if (open.Count == 0 || !open.Peek().Equals(name, StringComparison.OrdinalIgnoreCase))
                        throw Fail($"Unmatched end tag at byte offset {Bytes(html, i)}, expected \"</{(open.Count > 0 ? open.Peek() : "")}>\", found \"</{name}>\"");
                    open.Pop();
                }
                else
                {
                    open.Push(name);
                }
                i = close + 1;
            }
            else if (c == '&' && Entity(html, i, out var decoded, out var length))
            {
                plain.Append(decoded);
                i += length;
            }
            else
            {
                plain.Append(c);
                i++;
            }
        }
        if (open.Count > 0)
            throw Fail($"Can't find end tag corresponding to start tag \"{open.Peek()}\"");
        return plain.ToString();
    }

    private static bool Entity(string s, int at, out string decoded, out int length)
    {
        decoded = string.Empty;
        length = 0;
        var semi = s.IndexOf(';', at);
        if (semi < 0 || semi - at > 12) return false;
        var body = s[(at + 1)..semi];
        length = semi - at + 1;
        string? named = body switch { "lt" => "<", "gt" => ">", "amp" => "&", "quot" => "\"", _ => null };
        if (named is not null)
        {
            decoded = named;
            return true;
        }
        if (body.StartsWith('#'))
        {
            var hex = body.StartsWith("#x", StringComparison.OrdinalIgnoreCase);
            if (int.TryParse(hex ? body[2..] : body[1..], hex ? NumberStyles.AllowHexSpecifier : NumberStyles.None,
                    CultureInfo.InvariantCulture, out var code) && code is > 0 and <= 0x10FFFF and not (>= 0xD800 and <= 0xDFFF))
            {
                decoded = char.ConvertFromUtf32(code);
                return true;
            }
        }
        return false;
    }

    private static int Bytes(string s, int index) => Encoding.UTF8.GetByteCount(s.AsSpan(0, index));

    private static ApiException Fail(string why) => new(400, "Bad Request: can't parse entities: " + why);
}
