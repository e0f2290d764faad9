/*
 * Secrets that older versions kept in plain text inside the configuration files, read once so the
 * import can move them into the encrypted store.
 */
namespace Selvedex.Engine.Configuration;

/// <summary>Chiavi eToro e token Telegram trovati in chiaro nei file di configurazione (vuoti se assenti).</summary>
public sealed record LegacyFileSecrets(string ApiKey, string UserKey, string TelegramToken)
{
    /// <summary>Entrambe le chiavi eToro presenti: solo allora si possono importare.</summary>
    public bool HasEtoroKeys => ApiKey.Length > 0 && UserKey.Length > 0;
}
