/*
 * The notification contract: a kind, a title and a text handed to whichever channel is active.
 * NullNotifier is the channel that sends nothing. TelegramStatus is the diagnostic picture of the
 * Telegram bot that the hub describes; Health folds it into one word for the health block.
 */
namespace Selvedex.Core.Notifications;

public enum NotificationKind { Info, Warning, Error, Alert, Safety, System, Hourly, Daily, DailySummary, DailyLoss }

public interface INotifier
{
    bool IsActive { get; }
    string Status { get; }
    void Notify(NotificationKind kind, string title, string text);
}

public sealed class NullNotifier : INotifier
{
    public static readonly NullNotifier Instance = new();

    public bool IsActive => false;
    public string Status => "notifiche spente: nessun canale configurato";
    public void Notify(NotificationKind kind, string title, string text) { }
}

public sealed record TelegramStatus(
    bool Configured,
    bool Enabled,
    bool Active,
    bool Commands,
    bool CommandsRunning,
    bool HourlyStatus,
    bool EventAlerts,
    int DailySummaryUtcHour,
    string ChatId,
    int Queued,
    int Sent,
    int Failed,
    DateTime? LastDeliveredUtc,
    string LastError)
{
    public static readonly TelegramStatus Off = new(false, false, false, false, false, false, false, 0, string.Empty, 0, 0, 0, null, string.Empty);

    /// <summary>"off" when not enabled or not configured, "error" when the last send failed, else "ok".</summary>
    public string Health => !Enabled || !Configured ? "off" : !Active || LastError.Length > 0 ? "error" : "ok";
}
