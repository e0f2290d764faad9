/*
 * Keeps one live Telegram bot in step with a shared, mutable settings object and a token read
 * through a delegate, while callers always talk to one stable notifier. ReconfigureAsync runs
 * under a one-slot semaphore and rebuilds a private options copy from the shared settings and the
 * trimmed token, then shuts down, replaces or updates the bot. Notify, IsActive and Status read
 * whichever channel is current and fall back to the null notifier. The command handler is stored
 * here so every bot created later inherits it. DisposeAsync takes the same gate to stop the bot.
 */
namespace Selvedex.Core.Notifications;

/// <summary>
/// Notificatore che inoltra al bot Telegram attivo oppure al canale nullo; il bot è creato,
/// ricreato o spento a ogni riconfigurazione delle impostazioni.
/// </summary>
/// <remarks>
/// Il token è letto a ogni riconfigurazione e non è posseduto dall’hub; quando cambia, il bot
/// in corsa è sostituito da uno nuovo.
/// </remarks>
public sealed class NotifierHub : INotifier, IAsyncDisposable
{
    /// <summary>
    /// Settings owned by the caller and read on every reconfiguration; the hub only copies from
    /// this object and never writes to it.
    /// </summary>
    private readonly TelegramOptions _shared;
    /// <summary>
    /// Called afresh on each use instead of being cached, so the next ReconfigureAsync or Describe
    /// sees a changed token.
    /// </summary>
    private readonly Func<string?> _token;
    private readonly Action<string> _log;
    private readonly Func<TelegramOptions, TelegramNotifier> _factory;
    /// <summary>
    /// Serializes ReconfigureAsync and DisposeAsync so that two overlapping calls cannot both
    /// create or dispose a bot.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Volatile so that Notify and IsActive on other threads see a swap made inside the gate
    /// without taking it. It is always switched to the null channel before the bot it pointed at is
    /// disposed.
    /// </summary>
    private volatile INotifier _inner = NullNotifier.Instance;
    private TelegramNotifier? _telegram;
    /// <summary>
    /// The instance handed to the factory; later reconfigurations update it in place with
    /// CopySettingsFrom instead of replacing it.
    /// </summary>
    private TelegramOptions? _options;
    /// <summary>
    /// Token the current bot was built with, compared ordinally to decide whether the next
    /// reconfiguration must recreate the bot.
    /// </summary>
    private string _tokenInUse = string.Empty;
    private Func<string, CancellationToken, Task<string>>? _commandHandler;

    /// <param name="log">Registro dei messaggi dell’hub; se assente i messaggi sono scartati.</param>
    /// <param name="factory">Crea il bot dalle opzioni; se assente si usa <see cref="TelegramNotifier"/>.</param>
    public NotifierHub(
        TelegramOptions shared, Func<string?> token, Action<string>? log = null,
        Func<TelegramOptions, TelegramNotifier>? factory = null)
    {
        _shared = shared ?? throw new ArgumentNullException(nameof(shared));
        _token = token ?? throw new ArgumentNullException(nameof(token));
        _log = log ?? (_ => { });
        // The default factory captures _log, so bots built without a custom factory write to the
        // same sink, including the discarding lambda when no log was given.
        _factory = factory ?? (o => new TelegramNotifier(o, log: _log));
    }

    /// <summary>
    /// Gestore dei comandi della chat (stesso contratto di
    /// <see cref="TelegramNotifier.CommandHandler"/>): vale per le istanze che nasceranno e per
    /// quella già in corsa, così non conta l’ordine tra
    /// questa assegnazione e <see cref="ReconfigureAsync"/>.
    /// </summary>
    public Func<string, CancellationToken, Task<string>>? CommandHandler
    {
        get => _commandHandler;
        set
        {
            _commandHandler = value;
            // Read into a local so a reconfiguration clearing _telegram between the null check and
            // the assignment cannot cause a null dereference.
            var live = _telegram;
            if (live != null) live.CommandHandler = value;
        }
    }

    /// <summary>Destinazione Telegram attiva, per le diagnostiche della shell; <see langword="null"/> se spenta.</summary>
    public TelegramNotifier? Telegram => _telegram;

    /// <summary>Attività del canale corrente.</summary>
    public bool IsActive => _inner.IsActive;

    /// <summary>Stato del bot attivo; senza bot spiega perché nessun messaggio parte.</summary>
    public string Status => _telegram?.Status
        ?? (_shared.Enabled ? "Telegram attivo nelle impostazioni ma senza token o chat id: nessun messaggio parte" : NullNotifier.Instance.Status);

    /// <summary>Inoltra la notifica al canale corrente.</summary>
    public void Notify(NotificationKind kind, string title, string text) => _inner.Notify(kind, title, text);

    /// <summary>
    /// Fotografia delle impostazioni attive per la diagnostica: il token non è mai esposto, se ne
    /// riporta solo la presenza insieme al chat id.
    /// </summary>
    public TelegramStatus Describe()
    {
        var notifier = _telegram;
        // Trimmed as in ReconfigureAsync, so a token made only of spaces counts as absent. The
        // first status field is true only when both token and chat id are non-empty, whatever
        // Enabled says.
        var live = (_token() ?? string.Empty).Trim();
        var chat = _shared.ChatId ?? string.Empty;
        return new TelegramStatus(
            live.Length > 0 && chat.Length > 0,
            _shared.Enabled,
            notifier?.IsActive ?? false,
            _shared.Commands,
            notifier?.CommandsRunning ?? false,
            _shared.HourlyStatus,
            _shared.EventAlerts,
            _shared.DailySummaryUtcHour,
            chat,
            notifier?.Queued ?? 0,
            notifier?.Sent ?? 0,
            notifier?.Failed ?? 0,
            notifier?.LastDeliveredUtc,
            notifier?.LastError ?? string.Empty);
    }

    /// <summary>
    /// Allinea il bot alle impostazioni attuali: senza token o chat id, o se disattivato, spegne
    /// quello in corsa; cambiato il token lo ricrea; altrimenti ne aggiorna le impostazioni e
    /// avvia o ferma i comandi dalla chat.
    /// </summary>
    public async Task ReconfigureAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The trimmed value is also what ends up in _tokenInUse, so adding or removing
            // surrounding spaces never forces a recreation.
            var token = (_token() ?? string.Empty).Trim();
            var candidate = new TelegramOptions { BotToken = token };
            // The token is set first because CopySettingsFrom copies everything except it.
            // IsUsable then needs Enabled plus a non-empty token and chat id.
            candidate.CopySettingsFrom(_shared);
            if (!candidate.IsUsable)
            {
                var stale = _telegram;
                if (stale != null)
                {
                    // The public channel goes to null and the fields are cleared before disposal,
                    // so notifications arriving meanwhile are dropped instead of reaching a bot
                    // being torn down.
                    _inner = NullNotifier.Instance;
                    _telegram = null;
                    _options = null;
                    _tokenInUse = string.Empty;
                    await stale.DisposeAsync().ConfigureAwait(false);
                    _log(candidate.Enabled ? "Telegram spento: manca il token o il chat id" : "Telegram spento dalle impostazioni");
                }
                else if (candidate.Enabled)
                {
                    // With no bot running, only a warning is logged, and it repeats on each
                    // reconfiguration while the settings stay incomplete.
                    _log("Telegram attivo nelle impostazioni ma senza token o chat id: notifiche disattivate");
                }
                return;
            }

            var replaced = _telegram;
            // Example: a bot is running with token A and the settings now carry B, so the old bot
            // is disposed here and the block below builds one with B. With the same token A, the
            // bot is kept and only its settings are refreshed.
            if (replaced != null && !token.Equals(_tokenInUse, StringComparison.Ordinal))
            {
                _inner = NullNotifier.Instance;
                _telegram = null;
                _options = null;
                await replaced.DisposeAsync().ConfigureAwait(false);
            }

            if (_telegram == null)
            {
                _options = candidate;
                var fresh = _factory(_options);
                // Set before the bot is published in _telegram, so this line and the
                // CommandHandler setter together cover either order of assignment and
                // reconfiguration.
                fresh.CommandHandler = _commandHandler;
                _telegram = fresh;
                _tokenInUse = token;
                _inner = fresh;
                // Invariant formatting keeps the line culture-independent; the hour is padded to
                // two digits, so 7 prints as 07:00.
                _log(FormattableString.Invariant($"Telegram attivo: chat {candidate.ChatId}, stato orario {(candidate.HourlyStatus ? "sì" : "no")}, eventi {(candidate.EventAlerts ? "sì" : "no")}, riepilogo alle {candidate.DailySummaryUtcHour:00}:00 UTC, comandi {(candidate.Commands ? "sì" : "no")}"));
            }
            else
            {
                // Refreshed in place; the token stays as it was because CopySettingsFrom skips it,
                // and on this path it already equals _tokenInUse.
                _options!.CopySettingsFrom(_shared);
            }

            // Runs for both a fresh and a reused bot, so toggling Commands starts or stops the
            // chat commands without recreating the bot. Stopping happens only if they are running.
            if (_options!.Commands)
            {
                _telegram.StartCommands();
            }
            else if (_telegram.CommandsRunning)
            {
                await _telegram.StopCommandsAsync().ConfigureAwait(false);
                _log("Telegram: comandi dalla chat spenti");
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Invia subito un messaggio di prova alla chat del bot attivo e riporta l’esito della consegna.
    /// </summary>
    public async Task<(bool Ok, string Detail)> SendTestAsync(CancellationToken ct)
    {
        // Read once so that the null check and the delivery use the same bot.
        var notifier = _telegram;
        if (notifier == null)
        {
            return (false, _shared.Enabled ? "Telegram non è pronto: manca il token o il chat id" : "Telegram è spento nelle impostazioni");
        }

        const NotificationKind kind = NotificationKind.Info;
        const string title = "Messaggio di prova";
        // Composed like a regular Info notification but sent directly with DeliverAsync rather
        // than through Notify. A failure is reported with the bot's LastError.
        var text = TelegramNotifier.Compose(kind, title, FormattableString.Invariant($"Selvedex ti scrive dalla pagina Impostazioni ({DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC)."));
        var ok = await notifier.DeliverAsync(text, ct).ConfigureAwait(false);
        return ok ? (true, "messaggio di prova consegnato") : (false, $"messaggio di prova non consegnato: {notifier.LastError}");
    }

    /// <summary>Ferma il bot attivo e torna al canale nullo.</summary>
    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Switched before the null check, so after disposal Notify always reaches the null
            // channel, even when no bot ever ran.
            _inner = NullNotifier.Instance;
            var active = _telegram;
            if (active != null)
            {
                _telegram = null;
                await active.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }

        // Disposed only after the release in the finally block, because releasing a disposed
        // SemaphoreSlim throws.
        _gate.Dispose();
    }
}
