using Selvedex.Alpaca;
using Selvedex.Alpaca.Rest;

namespace Selvedex.Bot.Configuration;

/// <summary>Risolve e verifica le credenziali Alpaca.</summary>
public static class CredentialResolver
{
    /// <summary>
    /// Decide quali credenziali usare.
    /// Le credenziali da variabili d'ambiente prevalgono sempre,
    /// così una variabile d'ambiente non viene mai scavalcata dal login salvato.
    /// Negli altri casi è preferibile quanto memorizzato, poi il file di configurazione.
    /// </summary>
    public static CredentialLookup Resolve(BotConfig config)
    {
        // A null config throws here, before any source is consulted or changed.
        ArgumentNullException.ThrowIfNull(config);

        // Environment keys are returned untouched, so a saved login never overrides them.
        if (config.CredentialOrigin == CredentialSource.Environment)
        {
            return new CredentialLookup(true, CredentialSource.Environment,
                CredentialStore.Mask(config.Alpaca.KeyId));
        }

        // Only the slot matching the configured paper/live mode is read; keys saved for the other
        // mode are ignored.
        if (CredentialStore.Load(config.Alpaca.Paper) is { } saved)
        {
            // Saved keys overwrite whatever the config file supplied, and the origin is updated to
            // match.
            config.Alpaca.KeyId = saved.KeyId;
            config.Alpaca.SecretKey = saved.SecretKey;
            config.CredentialOrigin = CredentialSource.SavedStore;
            return new CredentialLookup(true, CredentialSource.SavedStore,
                CredentialStore.Mask(saved.KeyId));
        }

        // Reached only when nothing is saved for this mode; config-file keys are the last
        // fallback.
        if (config.CredentialOrigin == CredentialSource.ConfigFile)
        {
            return new CredentialLookup(true, CredentialSource.ConfigFile,
                CredentialStore.Mask(config.Alpaca.KeyId));
        }

        // No usable source: the result carries an empty mask rather than "(empty)".
        return new CredentialLookup(false, CredentialSource.None, string.Empty);
    }

    /// <summary>
    /// Verifica le credenziali con una chiamata autenticata leggera all'API Trading, sull'host in uso
    /// (<paramref name="tradingBaseUrl"/>, cioè <c>alpaca.tradingBaseUrl</c>; vuoto = host paper/live predefinito).
    /// </summary>
    public static async Task<(bool Ok, string Message, AlpacaAccount? Account)> VerifyAsync(
        string keyId, string secretKey, bool paper, string? tradingBaseUrl, CancellationToken ct)
    {
        // A short timeout and a single retry keep the check quick when the broker is unreachable.
        var options = new AlpacaOptions
        {
            KeyId = keyId,
            SecretKey = secretKey,
            Paper = paper,
            TradingBaseUrlOverride = tradingBaseUrl,
            HttpTimeout = TimeSpan.FromSeconds(20),
            MaxRetries = 1,
        };

        try
        {
            // Malformed options become a failed result instead of an exception for the caller.
            options.Validate();
        }
        catch (InvalidOperationException ex)
        {
            return (false, ex.Message, null);
        }

        try
        {
            using var client = new AlpacaTradingClient(options);
            var account = await client.GetAccountAsync(ct).ConfigureAwait(false);
            return (true, $"Conto {account.AccountNumber} — {account.Status}", account);
        }
        catch (AlpacaApiException ex) when (ex.StatusCode is 401 or 403)
        {
            // Diagnosi più utile: paper/live scambiati sono la causa più comune.
            var hint = paper && keyId.StartsWith("AK", StringComparison.OrdinalIgnoreCase)
                ? " Sembra una chiave LIVE ma l'app è impostata su paper."
                : !paper && keyId.StartsWith("PK", StringComparison.OrdinalIgnoreCase)
                    ? " Sembra una chiave PAPER ma l'app è impostata su live."
                    : string.Empty;
            // Only 401 and 403 are reported as rejected keys; the AK/PK prefix hint covers a
            // paper/live mismatch.
            return (false, $"Alpaca ha rifiutato le credenziali (HTTP {ex.StatusCode}).{hint}", null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Every other failure becomes a message, but cancellation still propagates to the
            // caller.
            return (false, $"Impossibile contattare Alpaca: {ex.Message}", null);
        }
    }

    /// <summary>Applica e, se richiesto, salva le credenziali in config.</summary>
    public static void Apply(BotConfig config, string keyId, string secretKey, bool save)
    {
        ArgumentNullException.ThrowIfNull(config);

        config.Alpaca.KeyId = keyId;
        config.Alpaca.SecretKey = secretKey;
        // Keys entered without saving are marked Interactive, so Resolve will not find them in the
        // store next time.
        config.CredentialOrigin = CredentialSource.Interactive;

        if (save)
        {
            // Keys are stored under the config's current paper/live mode, not under a mode
            // inferred from the key itself.
            CredentialStore.Save(config.Alpaca.Paper, keyId, secretKey);
            config.CredentialOrigin = CredentialSource.SavedStore;
        }
    }
}
