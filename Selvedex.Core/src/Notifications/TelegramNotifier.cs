/*
 * Queues alert and status messages in a bounded channel that a background task drains, formatting
 * each one as HTML, splitting it into pieces that fit Telegram's limit and sending them with
 * pacing and retries. An optional second task long-polls for incoming updates and answers commands
 * from the configured chat through the same DeliverAsync path, so both tasks share the pacing
 * timestamp, the counters and the last error. Disposal closes the queue, stops the poller, cancels
 * the shared token and then waits up to 5 s for the sender.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace Selvedex.Core.Notifications;

/// <summary>
/// Notificatore Telegram. I messaggi (id + testo) finiscono in una coda limitata e vengono
/// inviati da un task dedicato: il giro di scan non aspetta mai la rete. Rispetta il rate-limit di
/// Telegram (almeno <see cref="MinInterval"/> tra due messaggi) e ritenta i guasti transitori
/// (rete, 5xx) coi ritardi di <see cref="RetryDelays"/>; “too many requests” dà la pausa che Telegram
/// chiede (<c>retry_after</c>). Se parte il bot dei comandi, un secondo task long-polla
/// <c>getUpdates</c> e gira gli /-comandi alla chat autorizzata tramite <see cref="CommandHandler"/>.
/// </summary>
public sealed class TelegramNotifier : INotifier, IAsyncDisposable
{
	/// <summary>Tetto di Telegram per il testo di un messaggio: in eccesso il messaggio viene rifiutato.</summary>
	public const int MaxMessageLength = 4096;

	/// <summary>
	/// With capacity 500 and DropOldest, TryWrite makes room by discarding the oldest entry, so
	/// Notify never blocks. A burst of 501 messages leaves only the newest 500 queued.
	/// </summary>
	private readonly Channel<(NotificationKind Kind, string Title, string Text)> _queue =
		Channel.CreateBounded<(NotificationKind, string, string)>(new BoundedChannelOptions(500)
		{
			FullMode = BoundedChannelFullMode.DropOldest
		});

	private readonly TelegramOptions _options;
	private readonly HttpClient _client;
	private readonly Action<string> _log;
	/// <summary>
	/// Cancels the sender loop directly and the poller through the linked source. Once it is
	/// cancelled, StartCommands refuses to start a new poller.
	/// </summary>
	private readonly CancellationTokenSource _cts = new();
	private readonly Task _sender;
	/// <summary>
	/// Guards _poller and _pollCts, which Start and Stop always swap as a pair.
	/// </summary>
	private readonly Lock _pollGate = new();
	private Task? _poller;
	private CancellationTokenSource? _pollCts;
	/// <summary>
	/// MinValue means the first send never waits. Both tasks read and stamp it through
	/// DeliverAsync.
	/// </summary>
	private DateTime _lastSentUtc = DateTime.MinValue;
	/// <summary>Serialises the pacing check and the stamp of _lastSentUtc between the two tasks.</summary>
	private readonly SemaphoreSlim _paceGate = new(1, 1);
	private DateTime? _lastDeliveredUtc;
	/// <summary>
	/// Next update_id to request. Passing it to getUpdates confirms the earlier updates, so
	/// Telegram does not return them again.
	/// </summary>
	private long _offset;
	private int _sent;
	private int _failed;
	private string _lastError = string.Empty;

	/// <summary>Pausa minima tra due messaggi consecutivi (rate-limit).</summary>
	public TimeSpan MinInterval { get; init; } = TimeSpan.FromSeconds(1);

	/// <summary>Pause prima di ognuno dei tentativi di rinvio dopo un guasto transitorio.</summary>
	public TimeSpan[] RetryDelays { get; init; } =
		[TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15)];

	/// <summary>Attesa lato server di <c>getUpdates</c> per il long-poll, in secondi.</summary>
	public int PollTimeoutSeconds { get; init; } = 25;

	/// <summary>
	/// Gestore dei comandi ricevuti dalla chat autorizzata: riceve il testo del comando e restituisce
	/// la risposta da inviare. Senza gestore installato i comandi hanno risposta fissa “non attivi”.
	/// </summary>
	public Func<string, CancellationToken, Task<string>>? CommandHandler { get; set; }

	/// <summary>Messaggi in coda in attesa di invio.</summary>
	public int Queued => _queue.Reader.Count;

	/// <summary>Messaggi consegnati a Telegram dall’avvio del notificatore.</summary>
	public int Sent => _sent;

	/// <summary>Messaggi scartati (rifiuto definitivo o tentativi esauriti) dall’avvio.</summary>
	public int Failed => _failed;

	/// <summary>Ora UTC dell’ultimo invio riuscito, o null se non ce n’è ancora stato.</summary>
	public DateTime? LastDeliveredUtc => _lastDeliveredUtc;

	/// <summary>Ultimo errore di trasporto visto (per la diagnostica nelle impostazioni).</summary>
	public string LastError => _lastError;

	/// <summary>Se il bot dei comandi sta long-pollando.</summary>
	public bool CommandsRunning
	{
		get
		{
			using (_pollGate.EnterScope())
			{
				// Null or completed both count as not running, so a poller that ended on an error
				// reports false.
				return _poller is { IsCompleted: false };
			}
		}
	}

	public bool IsActive => _options.IsUsable;

	/// <summary>Riga di stato: ultimo invio, coda, esiti, eventuale errore.</summary>
	public string Status
	{
		get
		{
			if (!_options.IsUsable)
			{
				return "Telegram non configurato (token o chat mancanti)";
			}

			var last = _lastDeliveredUtc is { } t
				? string.Create(CultureInfo.InvariantCulture, $"ultimo invio {t:HH:mm:ss} UTC")
				: "nessun invio";
			// The error suffix is added only while a transport error is recorded, because a
			// successful send clears it.
			return string.Create(CultureInfo.InvariantCulture,
				$"Telegram: {last}, coda {Queued}, inviati {_sent}, falliti {_failed}")
				+ (_lastError.Length > 0 ? ", ultimo errore: " + _lastError : string.Empty);
		}
	}

	/// <param name="options">Token/chat e preferenze (stessa sostanza salvata nelle impostazioni).</param>
	/// <param name="handler">Trasporto HTTP opzionale (i test ne passano uno che non tocca la rete).</param>
	/// <param name="log">Destinazione del log raccolto dall’app; null scarta i messaggi.</param>
	public TelegramNotifier(TelegramOptions options, HttpMessageHandler? handler = null,
		Action<string>? log = null)
	{
		ArgumentNullException.ThrowIfNull(options);
		_options = options;
		// A null log becomes a no-op, so the rest of the class calls _log without null checks.
		_log = log ?? (_ => { });
		_client = handler == null ? new HttpClient() : new HttpClient(handler, disposeHandler: true);
		// The 40 s client timeout is longer than the default 25 s server-side wait of getUpdates,
		// so an empty long-poll returns before the client gives up.
		_client.Timeout = TimeSpan.FromSeconds(40);
		// The sender starts even with unusable options; it simply waits on a queue that Notify
		// never fills.
		_sender = Task.Run(SendLoopAsync);
	}

	public void Notify(NotificationKind kind, string title, string text)
	{
		if (!_options.IsUsable)
		{
			return;
		}

		// Only Alert and Hourly have their own switches; Daily and other kinds pass once the
		// options are usable.
		if (kind == NotificationKind.Alert && !_options.EventAlerts)
		{
			return;
		}

		if (kind == NotificationKind.Hourly && !_options.HourlyStatus)
		{
			return;
		}

		// Null title or text become empty strings so Compose can read Length. The result of
		// TryWrite is ignored; after disposal completes the writer, it returns false and the
		// message is lost.
		_queue.Writer.TryWrite((kind, title ?? string.Empty, text ?? string.Empty));
	}

	/// <summary>Avvia il long-poll dei comandi (no-op se già in corso, se il bot non è utilizzabile o se i comandi sono disabilitati).</summary>
	public void StartCommands()
	{
		using (_pollGate.EnterScope())
		{
			// no-op finché il long-poll gira o se non c’è la configurazione/permesso; un giro
			// precedente che si è concluso per un errore ricomincia qui
			if (!_options.IsUsable || !_options.Commands || _poller is { IsCompleted: false }
				|| _cts.IsCancellationRequested)
			{
				return;
			}

			// A poller only gets here after it has completed, so its old token source is no longer
			// observed and can be disposed.
			_pollCts?.Dispose();
			// Linked to _cts so that disposing the notifier also ends the long-poll.
			_pollCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
			var token = _pollCts.Token;
			_poller = Task.Run(() => PollLoopAsync(token));
		}
	}

	/// <summary>
	/// Ferma il long-poll dei comandi aspettando che la richiesta in corso si concluda (max ~5 s):
	/// un poll orfano moltiplicherebbe le connessioni tra un cambio di token e l’altro.
	/// </summary>
	public async Task StopCommandsAsync()
	{
		Task? poller;
		CancellationTokenSource? cts;
		// The pair is detached under the lock and cancelled outside it, so the lock is never held
		// across an await.
		using (_pollGate.EnterScope())
		{
			poller = _poller;
			cts = _pollCts;
			_poller = null;
			_pollCts = null;
		}

		// A null source means commands were never started or were already stopped, so a second
		// call returns at once.
		if (cts == null)
		{
			return;
		}

		await cts.CancelAsync().ConfigureAwait(false);
		try
		{
			if (poller != null)
			{
				// The loop breaks on cancellation and normally completes. WaitAsync throws
				// TimeoutException only if the request outlives 5 s.
				await poller.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
			}
		}
		catch (Exception ex) when (ex is OperationCanceledException or TimeoutException)
		{
			// interrotto: il trasporto scade entro il timeout del client
		}
		finally
		{
			cts.Dispose();
		}
	}

	/// <summary>
	/// Verifica un token chiamando <c>getMe</c>: restituisce l’username del bot o lancia
	/// <see cref="InvalidOperationException"/> con il motivo di Telegram (token errato, rete assente…).
	/// </summary>
	public static async Task<string> GetMeAsync(string token, string? baseUrl,
		HttpMessageHandler? handler, CancellationToken ct)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(token);
		// disposeHandler false leaves the caller's handler usable after this temporary client is
		// disposed.
		using var client = handler == null ? new HttpClient() : new HttpClient(handler, false);
		client.Timeout = TimeSpan.FromSeconds(20);
		// A trailing slash is trimmed so that appending "/bot" never produces a double slash.
		var root = (string.IsNullOrWhiteSpace(baseUrl) ? "https://api.telegram.org" : baseUrl!)
			.TrimEnd('/');
		using var response = await client.GetAsync(root + "/bot" + token.Trim() + "/getMe", ct)
			.ConfigureAwait(false);
		var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
		if (!response.IsSuccessStatusCode)
		{
			throw new InvalidOperationException(
				$"Telegram ha rifiutato il token (HTTP {(int)response.StatusCode}: {Describe(body)})");
		}

		try
		{
			using var doc = JsonDocument.Parse(body);
			// Expects {"result":{"username":...}}. An empty or missing username falls through to
			// the final throw.
			if (doc.RootElement.TryGetProperty("result", out var result)
				&& result.TryGetProperty("username", out var user)
				&& user.GetString() is { Length: > 0 } username)
			{
				return username;
			}
		}
		catch (JsonException)
		{
			// 200 senza JSON valido: trattato sotto come risposta non riconosciuta
		}

		throw new InvalidOperationException("risposta di getMe non riconosciuta: " + Truncate(body));
	}

	/// <summary>Invia un messaggio già pronto rispettando pacing e ritenti. True se è arrivato.</summary>
	public async Task<bool> DeliverAsync(string html, CancellationToken ct)
	{
		var attempt = 0;
		// The attempt counter runs from 0 to RetryDelays.Length, so three delays allow up to four
		// tries.
		while (attempt <= RetryDelays.Length)
		{
			// Pacing applies to retries too. For example, with the last send 0.3 s ago and
			// MinInterval at 1 s, the wait is 0.7 s.
			await _paceGate.WaitAsync(ct).ConfigureAwait(false);
			try
			{
				var wait = DateTime.UtcNow - _lastSentUtc;
				if (wait < MinInterval)
				{
					await Task.Delay(MinInterval - wait, ct).ConfigureAwait(false);
				}

				// The stamp is set before the request, so failed attempts also count toward the
				// interval.
				_lastSentUtc = DateTime.UtcNow;
			}
			finally
			{
				_paceGate.Release();
			}
			TimeSpan? retryAfter = null;
			try
			{
				using var content = new StringContent(SendMessageJson(_options.ChatId, html),
					Encoding.UTF8, "application/json");
				using var response = await _client.PostAsync(
					_options.BaseUrl.TrimEnd('/') + "/bot" + _options.BotToken + "/sendMessage",
					content, ct).ConfigureAwait(false);
				var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
				if (response.IsSuccessStatusCode)
				{
					Interlocked.Increment(ref _sent);
					_lastDeliveredUtc = DateTime.UtcNow;
					_lastError = string.Empty;
					return true;
				}

				_lastError = $"HTTP {(int)response.StatusCode}: {Describe(body)}";
				// A 429 takes Telegram's pause, any other 4xx is final, and 5xx or other statuses
				// fall through to a retry.
				if (response.StatusCode == HttpStatusCode.TooManyRequests)
				{
					retryAfter = RetryAfter(body);
				}
				else if ((int)response.StatusCode is >= 400 and < 500)
				{
					Interlocked.Increment(ref _failed);
					_log("Telegram: messaggio rifiutato (" + _lastError + ")");
					return false;
				}
			}
			catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
				&& !ct.IsCancellationRequested)
			{
				_lastError = ex.Message; // guasto transitorio: si ritenta
			}

			// No delay follows the last attempt. A retry_after value replaces the scheduled delay:
			// 30 s on attempt 0 waits 30 s instead of 2 s.
			if (attempt < RetryDelays.Length)
			{
				await Task.Delay(retryAfter ?? RetryDelays[attempt], ct).ConfigureAwait(false);
			}

			attempt++;
		}

		Interlocked.Increment(ref _failed);
		_log($"Telegram: invio fallito dopo {RetryDelays.Length + 1} tentativi ({_lastError})");
		return false;
	}

	/// <summary>Corpo JSON della <c>sendMessage</c> (testo in HTML, preview dei link spente).</summary>
	public static string SendMessageJson(string chatId, string html)
	{
		// The writer is disposed, which flushes it, before the buffer is read. Utf8JsonWriter
		// escapes the string values.
		using var buffer = new MemoryStream();
		using (var json = new Utf8JsonWriter(buffer))
		{
			json.WriteStartObject();
			json.WriteString("chat_id", chatId);
			json.WriteString("text", html);
			json.WriteString("parse_mode", "HTML");
			json.WriteBoolean("disable_web_page_preview", true);
			json.WriteEndObject();
		}

		return Encoding.UTF8.GetString(buffer.ToArray());
	}

	private async Task SendLoopAsync()
	{
		try
		{
			// The loop ends when the writer is completed and the queue is empty, or when the token
			// is cancelled. Pieces of one message go out in order, and failures are already
			// counted inside DeliverAsync.
			await foreach (var (kind, title, text) in _queue.Reader.ReadAllAsync(_cts.Token)
				               .ConfigureAwait(false))
			{
				foreach (var chunk in Chunks(Compose(kind, title, text)))
				{
					await DeliverAsync(chunk, _cts.Token).ConfigureAwait(false);
				}
			}
		}
		catch (OperationCanceledException)
		{
			// notificatore spento: i messaggi ancora in coda restano non consegnati
		}
	}

	private async Task PollLoopAsync(CancellationToken ct)
	{
		// A non-success status does not throw from PollOnceAsync, so the next poll starts
		// immediately. Only the exceptions listed below trigger the 10 s pause.
		while (!ct.IsCancellationRequested)
		{
			try
			{
				await PollOnceAsync(ct).ConfigureAwait(false);
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested)
			{
				break;
			}
			catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
				or JsonException)
			{
				_lastError = ex.Message;
				try
				{
					await Task.Delay(TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
				}
				catch (OperationCanceledException)
				{
					break;
				}
			}
		}
	}

	/// <summary>Un giro di long-poll: prende gli aggiornamenti, gira i comandi e risponde. Restituisce quanti se n’è gestiti.</summary>
	public async Task<int> PollOnceAsync(CancellationToken ct)
	{
		// allowed_updates is the percent-encoded JSON array ["message"]. timeout is how long the
		// server holds the request open when there are no updates.
		var url = string.Create(CultureInfo.InvariantCulture,
			$"{_options.BaseUrl.TrimEnd('/')}/bot{_options.BotToken}/getUpdates?offset={_offset}"
			+ $"&timeout={PollTimeoutSeconds}&allowed_updates=%5B%22message%22%5D");
		using var response = await _client.GetAsync(url, ct).ConfigureAwait(false);
		var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
		if (!response.IsSuccessStatusCode)
		{
			_lastError = $"getUpdates HTTP {(int)response.StatusCode}: {Describe(body)}";
			return 0;
		}

		var handled = 0;
		// Malformed JSON throws JsonException, which PollLoopAsync catches before pausing.
		using var doc = JsonDocument.Parse(body);
		if (!doc.RootElement.TryGetProperty("result", out var updates)
			|| updates.ValueKind != JsonValueKind.Array)
		{
			return 0;
		}

		foreach (var update in updates.EnumerateArray())
		{
			if (update.TryGetProperty("update_id", out var idEl))
			{
				// The offset advances before any filtering, so ignored, unauthorized and non-text
				// updates are also confirmed. Max keeps it monotonic: update_id 41 gives offset
				// 42.
				_offset = Math.Max(_offset, idEl.GetInt64() + 1);
			}

			if (!update.TryGetProperty("message", out var msg)
				|| !msg.TryGetProperty("text", out var textEl))
			{
				continue;
			}

			// GetRawText returns the JSON number's digits, and Trim('"') also accepts a quoted id.
			// The comparison is ordinal, so "-100123" must match the configured value exactly.
			var chat = msg.TryGetProperty("chat", out var chatEl)
				&& chatEl.TryGetProperty("id", out var idChat)
					? idChat.GetRawText().Trim('"')
					: string.Empty;
			var textIn = textEl.GetString() ?? string.Empty;
			if (!chat.Equals(_options.ChatId, StringComparison.Ordinal))
			{
				_log("Telegram: comando ignorato da una chat non autorizzata (" + chat + "): "
					+ Truncate(textIn));
				continue;
			}

			string answer;
			try
			{
				// Handler exceptions become the reply, while cancellation propagates to the loop.
				answer = CommandHandler == null
					? "comandi non attivi"
					: await CommandHandler(textIn, ct).ConfigureAwait(false);
			}
			catch (Exception ex) when (ex is not OperationCanceledException)
			{
				// The exception text is escaped because replies are sent with parse_mode HTML.
				// Handler answers are sent exactly as returned.
				answer = "errore: " + Escape(ex.Message);
			}

			// Every authorized text message counts, whether the handler succeeded or not.
			handled++;
			foreach (var chunk in Chunks(answer))
			{
				await DeliverAsync(chunk, ct).ConfigureAwait(false);
			}
		}

		return handled;
	}

	/// <summary>Titolo e corpo in HTML per Telegram (l’avviso porta icona e titolo in grassetto).</summary>
	public static string Compose(NotificationKind kind, string title, string text)
	{
		var prefix = kind switch
		{
			NotificationKind.Alert => "⚠️ ",
			NotificationKind.Hourly => "🕐 ",
			NotificationKind.Daily or NotificationKind.DailySummary => "📅 ",
			_ => string.Empty
		};
		// Only the title is escaped; text is passed through as HTML the caller supplies. An empty
		// title drops both the prefix and the bold header.
		return title.Length == 0
			? text
			: prefix + "<b>" + Escape(title) + "</b>\n" + text;
	}

	/// <summary>
	/// Divide il testo in pezzi ≤ <see cref="MaxMessageLength"/> senza spezzare le righe
	/// (una riga più lunga del tetto, in pratica solo un URL, viene comunque tagliata).
	/// </summary>
	public static IEnumerable<string> Chunks(string text)
	{
		if (text.Length <= MaxMessageLength)
		{
			yield return text;
			yield break;
		}

		var sb = new StringBuilder();
		foreach (var line in text.Split('\n'))
		{
			// The buffer is flushed when adding the line plus its newline would exceed the cap.
			// For example, a 4000-character buffer and a 100-character line give 4101 > 4096, so
			// the buffer is emitted first.
			if (sb.Length > 0 && sb.Length + line.Length + 1 > MaxMessageLength)
			{
				yield return sb.ToString();
				sb.Clear();
			}

			if (line.Length > MaxMessageLength)
			{
				// Only the first MaxMessageLength characters of an overlong line are sent. Because
				// the buffer was flushed just above, pieces stay in order.
				yield return line[..MaxMessageLength];
			}
			else
			{
				if (sb.Length > 0)
				{
					sb.Append('\n');
				}

				sb.Append(line);
			}
		}

		if (sb.Length > 0)
		{
			yield return sb.ToString();
		}
	}

	/// <summary>Escape HTML degli elementi generati da noi (il dominio può contenere &lt; e &amp;).</summary>
	public static string Escape(string text)
		=> (text ?? string.Empty)
			.Replace("&", "&amp;", StringComparison.Ordinal)
			.Replace("<", "&lt;", StringComparison.Ordinal)
			.Replace(">", "&gt;", StringComparison.Ordinal);

	private static TimeSpan? RetryAfter(string body)
	{
		try
		{
			using var doc = JsonDocument.Parse(body);
			if (doc.RootElement.TryGetProperty("parameters", out var parameters)
				&& parameters.TryGetProperty("retry_after", out var seconds))
			{
				// The pause is clamped to between 1 and 120 s: retry_after 300 waits 120 s, and 0
				// waits 1 s.
				return TimeSpan.FromSeconds(Math.Clamp(seconds.GetDouble(), 1, 120));
			}
		}
		catch (JsonException)
		{
			// niente corpo utile: si usa la pausa normale
		}

		return null;
	}

	/// <summary>Testo leggibile del corpo di una risposta Telegram: il campo description se c’è.</summary>
	private static string Describe(string body)
	{
		try
		{
			using var doc = JsonDocument.Parse(body);
			// The description field is returned in full; only the raw body is cut to 120
			// characters.
			return doc.RootElement.TryGetProperty("description", out var d)
				? d.GetString() ?? body
				: Truncate(body);
		}
		catch (JsonException)
		{
			return Truncate(body);
		}
	}

	private static string Truncate(string s) => s.Length <= 120 ? s : s[..120] + "…";

	public async ValueTask DisposeAsync()
	{
		// Completing the writer first rejects new notifications. The sender keeps draining while
		// the poller stops, until the token is cancelled on the next step.
		_queue.Writer.TryComplete();
		await StopCommandsAsync().ConfigureAwait(false);
		await _cts.CancelAsync().ConfigureAwait(false);
		try
		{
			// SendLoopAsync catches its own cancellation, so this catch mostly absorbs the 5 s
			// timeout.
			await _sender.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is OperationCanceledException or TimeoutException)
		{
			// chiusura: la coda non drenata è il comportamento accettato
		}

		// The token source and client are disposed only after both tasks have stopped or the waits
		// have timed out.
		_cts.Dispose();
		_client.Dispose();
	}
}
