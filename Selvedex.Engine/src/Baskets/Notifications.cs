/*
 * Chooses the notifier the bot runs with from its Telegram options: unusable options yield the
 * shared no-op instance, and usable ones yield a Telegram notifier whose reported messages go to
 * the log as warnings.
 */
using System.Globalization;
using Selvedex.Core.Notifications;
using Selvedex.Engine.Configuration;
using Selvedex.Engine.Logging;

namespace Selvedex.Engine.Baskets;

/// <summary>Costruisce il notificatore di runtime: Telegram se abilitato e completamente configurato, altrimenti il no-op.</summary>
public static class Notifications
{
    /// <summary>
    /// Restituisce un <see cref="INotifier"/> basato sulla configurazione: se Telegram è abilitato ma manca il token o la chat id
    /// si torna al no-op, così il bot non fallisce mai per una notifica.
    /// </summary>
    /// <param name="config">Configurazione del bot.</param>
    /// <returns>Notificatore attivo.</returns>
    public static INotifier Create(BotConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);

        TelegramOptions options = config.Notifications.Telegram;
        if (!options.IsUsable)
        {
            // Warns only when Telegram was switched on, so a deliberately disabled setup stays
            // silent.
            if (options.Enabled)
                Log.Warn("Telegram abilitato ma senza token o chat id (TELEGRAM_BOT_TOKEN / TELEGRAM_CHAT_ID): notifiche disattivate");
            return NullNotifier.Instance;
        }

        // Invariant culture keeps the log line stable, and the hour pads to two digits, so 7
        // prints as 07:00 UTC.
        Log.Info(string.Create(CultureInfo.InvariantCulture,
            $"Telegram attivo: chat {options.ChatId}, stato orario {(options.HourlyStatus ? "sì" : "no")}, eventi {(options.EventAlerts ? "sì" : "no")}, riepilogo alle {options.DailySummaryUtcHour:00}:00 UTC, comandi {(options.Commands ? "sì" : "no")}"));

        // The lambda turns each message the notifier reports into a log warning.
        return new TelegramNotifier(options, null, message => Log.Warn(message));
    }
}
