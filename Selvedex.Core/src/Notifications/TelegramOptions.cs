/*
 * Holds the settings for one bot. The hub combines a caller-owned instance with a separately
 * supplied token, using CopySettingsFrom for every field except the token.
 */
namespace Selvedex.Core.Notifications;

/// <summary>
/// Impostazioni del bot Telegram.
/// </summary>
public sealed class TelegramOptions
{
    public bool Enabled { get; set; }
    public string BotToken { get; set; } = string.Empty;
    public string ChatId { get; set; } = string.Empty;

    public bool HourlyStatus { get; set; } = true;
    public bool EventAlerts { get; set; } = true;

    public int DailySummaryUtcHour { get; set; } = 21;

    public bool Commands { get; set; } = true;

    public string BaseUrl { get; set; } = "https://api.telegram.org";

    /// <summary>
    /// All three conditions must hold: an empty token or empty chat id leaves the bot off even when
    /// Enabled is true.
    /// </summary>
    public bool IsUsable => Enabled && BotToken.Length > 0 && ChatId.Length > 0;

    /// <summary>Copia le impostazioni da <paramref name="source"/>, escluso il token.</summary>
    public void CopySettingsFrom(TelegramOptions source)
    {
        // Copies every setting including BaseUrl, so a reused bot's options follow all changes
        // except the token.
        ArgumentNullException.ThrowIfNull(source);
        Enabled = source.Enabled;
        ChatId = source.ChatId;
        HourlyStatus = source.HourlyStatus;
        EventAlerts = source.EventAlerts;
        DailySummaryUtcHour = source.DailySummaryUtcHour;
        Commands = source.Commands;
        BaseUrl = source.BaseUrl;
    }
}
