/*
 * Moves settings and secrets left over from the 5.0 setup into the encrypted SecretStore and the
 * editable configuration, and does it only once. Run first looks for the marker file next to the
 * config; if the marker is there, nothing is imported. Otherwise Run imports eToro keys from
 * environment variables, then from plaintext keys in selvedex.json, then from the old
 * etoro.keys.enc, and then the Telegram token. Environment values then become setting overrides,
 * but only where the configuration still holds its default. Finally Run writes the marker, which
 * also stores the 5.0 mode and account that ReadLegacyStateOwner reads back later.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Selvedex.Core.Baskets;
using Selvedex.Core.Notifications;
using Selvedex.Engine.Baskets;
using Selvedex.Engine.Settings;

namespace Selvedex.Engine.Configuration;

/// <summary>
/// Raccolta una tantum delle variabili d’ambiente della 5.0: le chiavi e il token Telegram
/// finiscono nel deposito cifrato, il resto negli override modificabili, e un
/// <c>import-5.1.json</c> accanto a <c>selvedex.json</c> certifica che è successo —
/// finché quel file c’è la raccolta non viene ripetuta.
/// </summary>
public static class EnvironmentImport
{
    /// <summary>Le variabili d’ambiente della 5.0 che questa raccolta cerca.</summary>
    public static readonly IReadOnlyList<string> LegacyVariables =
    [
        "ETORO_API_KEY", "ETORO_USER_KEY", "ETORO_ENVIRONMENT", "SELVEDEX_EXECUTION_MODE",
        "SELVEDEX_KEY_PASSPHRASE", "SELVEDEX_CONFIRM_LIVE", "SELVEDEX_AUTOSTART",
        "SELVEDEX_DISPLAY_CURRENCY", "SELVEDEX_LOG_LEVEL", "SELVEDEX_TIME_ZONE",
        "TELEGRAM_BOT_TOKEN", "TELEGRAM_CHAT_ID"
    ];

    /// <summary>Il nome del file di certificazione, accanto a <c>selvedex.json</c>.</summary>
    public const string MarkerFileName = "import-5.1.json";

    /// <summary>
    /// Valid levels after aliases are mapped in Run; only membership is checked, through
    /// Array.IndexOf, so their order does not matter.
    /// </summary>
    private static readonly string[] LogLevels = ["trace", "debug", "info", "warn", "error", "none"];

    /// <summary>
    /// Passed with the overrides to SettingsService.WithDocumentation whenever Run rewrites
    /// selvedex.json.
    /// </summary>
    private const string DocumentationTemplate =
        "{\n" +
        "  \"_commento\": \"Configurazione di Selvedex — Correlation Baskets su eToro (CFD forex). Si modifica da Impostazioni nell'interfaccia web, che applica subito tutto quello che può (quando serve riavvia il motore da sé, senza chiudere i basket). Le chiavi con il prefisso _ sono documentazione e vengono ignorate. I parametri della strategia (basket, preset, soglie, rischio) stanno in strategy.json accanto a questo file. Le chiavi eToro e il token Telegram non stanno qui: si inseriscono da Impostazioni e vivono cifrati in secrets.enc con la password dell'interfaccia.\",\n" +
        "\n" +
        "  \"etoro\": {\n" +
        "    \"_note\": \"eToro Public API. Il conto segue run.executionMode: Demo = conto demo, Live = conto reale; chiavi e rotte dei due conti sono diverse e il conto attivo è sempre visibile nell'interfaccia.\",\n" +
        "    \"baseUrl\": \"https://public-api.etoro.com\",\n" +
        "    \"_requestTimeoutSeconds\": \"Oltre questo tempo una richiesta HTTP a eToro viene abbandonata (e, se era una lettura, ritentata).\",\n" +
        "    \"requestTimeoutSeconds\": 20,\n" +
        "    \"_fillTimeoutSeconds\": \"Quanto attendere l'esito di un ordine (eToro lo lavora in modo asincrono) prima di trattarlo come non confermato e riconciliare. È anche il timeout della seconda gamba (leg-risk).\",\n" +
        "    \"fillTimeoutSeconds\": 5\n" +
        "  },\n" +
        "\n" +
        "  \"run\": {\n" +
        "    \"_executionMode\": \"Demo = conto demo di eToro: ordini veri, denaro virtuale, il bot apre e chiude da solo. Live = conto reale: richiede allowLive = true e la frase CONFERMO LIVE scritta nell'interfaccia a ogni avvio; in Live il motore non parte mai da solo. Il cambio di conto è rifiutato finché ci sono basket aperti o ordini in sospeso. Nessuna modalità chiede l'approvazione dei singoli ordini (decisione D-20).\",\n" +
        "    \"executionMode\": \"Demo\",\n" +
        "    \"allowLive\": false,\n" +
        "    \"_autostart\": \"true = all'avvio del container il motore parte da solo (mai in Live, che aspetta AVVIA con la frase). false = il motore parte solo con AVVIA.\",\n" +
        "    \"autostart\": true,\n" +
        "    \"_pollSeconds\": \"Secondi fra due letture delle quotazioni (una richiesta per tutti gli strumenti). 3 s = 20 richieste al minuto su una quota di 120: resta spazio per candele e costi.\",\n" +
        "    \"pollSeconds\": 3,\n" +
        "    \"_statusSeconds\": \"Ogni quanti secondi il bot scrive una riga di stato nel log (e sulla console).\",\n" +
        "    \"statusSeconds\": 60,\n" +
        "    \"_closeOnShutdown\": \"true = fermare il bot chiude i basket aperti a mercato. false = restano sul conto con gli stop nativi sul server, senza nessuno che applichi il take-profit o lo stop di basket finché il bot non riparte. Un riavvio automatico dopo un cambio delle impostazioni non chiude mai niente.\",\n" +
        "    \"closeOnShutdown\": false,\n" +
        "    \"strategyFile\": \"strategy.json\",\n" +
        "    \"_cartelle\": \"Relative alla cartella di questo file: data (mercato, calendario, notizie, ledger, modelli), knowledge (calibrazione, proposte, registri), reports. Nel container stanno in /data.\",\n" +
        "    \"dataDirectory\": \"data\",\n" +
        "    \"knowledgeDirectory\": \"knowledge\",\n" +
        "    \"reportsDirectory\": \"reports\"\n" +
        "  },\n" +
        "\n" +
        "  \"ui\": {\n" +
        "    \"_timeZone\": \"Fuso degli orari scritti dal server (righe di attività, riga di stato): 'computer' = quello del sistema; 'UTC'; oppure un id IANA (es. 'Europe/Rome'). Gli orologi dell'interfaccia usano il fuso del browser; il file di log porta l'offset e il ledger è in UTC.\",\n" +
        "    \"timeZone\": \"computer\",\n" +
        "    \"_displayCurrency\": \"Valuta in cui l'interfaccia mostra gli importi (USD, EUR, GBP, CHF, JPY, AUD, CAD, NZD). I tassi vengono dalle quotazioni eToro già in polling; ledger e decisioni restano in USD.\",\n" +
        "    \"displayCurrency\": \"USD\",\n" +
        "    \"_theme\": \"dark oppure light.\",\n" +
        "    \"theme\": \"dark\",\n" +
        "    \"_navExpanded\": \"Se la barra di navigazione a sinistra parte aperta (etichette estese) o chiusa (solo icone).\",\n" +
        "    \"navExpanded\": true\n" +
        "  },\n" +
        "\n" +
        "  \"logging\": {\n" +
        "    \"_level\": \"trace, debug, info, warn, error, none. 'info' basta: ogni rifiuto che impedisce un ordine viene scritto a questo livello o sopra, con il basket e il motivo esatto.\",\n" +
        "    \"level\": \"info\",\n" +
        "    \"console\": false,\n" +
        "    \"_directory\": \"Cartella dei log, relativa a questo file se non è assoluta.\",\n" +
        "    \"directory\": \"logs\",\n" +
        "    \"file\": \"selvedex.log\",\n" +
        "    \"_rotazione\": \"Superata maxFileSizeMb il file viene ruotato (selvedex.1.log, selvedex.2.log…) e ne restano maxFiles.\",\n" +
        "    \"maxFileSizeMb\": 32,\n" +
        "    \"maxFiles\": 10,\n" +
        "    \"_righe\": \"statusLines = righe della striscia di attività nella dashboard; bufferedLines = righe tenute in memoria dalla pagina Log (il file su disco resta completo).\",\n" +
        "    \"statusLines\": 200,\n" +
        "    \"bufferedLines\": 5000\n" +
        "  },\n" +
        "\n" +
        "  \"notifications\": {\n" +
        "    \"_telegram\": \"Notifiche e comandi su Telegram. Il token del bot si inserisce da Impostazioni ▸ Notifiche Telegram e vive cifrato in secrets.enc, mai in questo file; chatId è la sola chat che riceve i messaggi e può dare comandi. hourlyStatus = stato allo scoccare di ogni ora UTC; eventAlerts = aperture, chiusure, ordini risolti, kill-switch, recupero, errori; dailySummaryUtcHour = ora UTC del riepilogo giornaliero (negativo = spento); commands = risposte ai comandi /stato, /posizioni, /storico, /pausa, /riprendi, /chiudi, /kill CONFERMO, /reset dalla sola chat autorizzata.\",\n" +
        "    \"telegram\": {\n" +
        "      \"enabled\": false,\n" +
        "      \"chatId\": \"\",\n" +
        "      \"hourlyStatus\": true,\n" +
        "      \"eventAlerts\": true,\n" +
        "      \"dailySummaryUtcHour\": 21,\n" +
        "      \"commands\": true\n" +
        "    }\n" +
        "  }\n" +
        "}";

    /// <summary>Le variabili d’ambiente della raccolta presenti nell’ambiente letto.</summary>
    public static IReadOnlyList<string> Present(Func<string, string?> environment)
    {
        // The delegate is the only source of environment values, which lets callers pass a
        // dictionary lookup instead of the real process environment.
        ArgumentNullException.ThrowIfNull(environment);
        var names = new List<string>();
        // A whitespace-only value counts as absent, which matches how Env in Run treats blanks;
        // the result keeps the order of LegacyVariables.
        names.AddRange(LegacyVariables.Where(v => !string.IsNullOrWhiteSpace(environment(v))));
        return names;
    }

    /// <summary>
    /// Esegue la raccolta (niente se il file di certificazione c’è già; se il deposito è
    /// bloccato le chiavi restano fuori e il file non si scrive, così si riprova al prossimo
    /// avvio). Non tocca mai l’ambiente letto.
    /// </summary>
    public static ImportOutcome Run(
        string configPath, SecretStore store, Func<string, string?> environment, DateTime nowUtc)
    {
        // A blank configPath is rejected because every path used here, including the marker's, is
        // derived from it.
        ArgumentException.ThrowIfNullOrWhiteSpace(configPath);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(environment);
        // Computed before the marker check so the outcome reports leftover variables even when the
        // import is skipped.
        var present = Present(environment);
        // The full path is resolved first so a bare file name still yields a directory;
        // GetDirectoryName returns null only for a root path, and "." covers that case.
        var directory = Path.GetDirectoryName(Path.GetFullPath(configPath)) ?? ".";
        var marker = Path.Combine(directory, MarkerFileName);
        // An existing marker ends the run early: the outcome carries the notes saved by the
        // earlier import, and neither the store nor any file is touched.
        if (File.Exists(marker))
            return new ImportOutcome(false, false, [], present, ReadNotes(marker), false);

        var imported = new List<string>();
        var notes = new List<string>();
        // Read once; a locked store skips every secret import and suppresses the marker, but the
        // settings overrides below are still applied.
        var locked = store.State == SecretStoreState.Locked;
        // Raw mode and environment from the file are fallbacks; each environment variable, when
        // set, takes precedence over its file value.
        var (fileMode, fileEnvironment) = ConfigLoader.ReadRawModeAndEnvironment(configPath);
        var envMode = Env("SELVEDEX_EXECUTION_MODE");
        var envEnvironment = Env("ETORO_ENVIRONMENT");
        // The merged pair identifies the account the 5.0 setup ran on, and it is recorded in the
        // marker as legacyState.
        var legacyState = LegacyStateOwner.Of(envMode ?? fileMode, envEnvironment ?? fileEnvironment);
        var keyNamesInFile = new List<string>();
        if (locked)
        {
            notes.Add("segreti bloccati: l'importazione delle chiavi è rimandata al prossimo avvio (sblocca o ricomincia da Impostazioni)");
        }
        else
        {
            // The environment keys go to the demo slot unless the merged mode is Live; MergedMode
            // treats a missing mode as Demo and a missing environment as demo.
            var envDemo = !MergedMode(envMode ?? fileMode, envEnvironment ?? fileEnvironment, out _).IsLive();
            // Values are passed through KeyStores.Clean, and a null result is treated as a missing
            // key.
            var envKey = KeyStores.Clean(Env("ETORO_API_KEY"));
            var envUser = KeyStores.Clean(Env("ETORO_USER_KEY"));
            // A key pair is only useful complete, so both values are needed; a lone key is
            // reported instead of stored.
            if (envKey is not null && envUser is not null)
            {
                if (TryImport(store, envDemo, new EtoroKeys(envKey, envUser, nowUtc), "ETORO_API_KEY/ETORO_USER_KEY", notes))
                    imported.AddRange(["ETORO_API_KEY", "ETORO_USER_KEY"]);
            }
            else if (envKey is not null || envUser is not null)
            {
                notes.Add("ETORO_API_KEY e ETORO_USER_KEY vanno insieme: con una sola delle due non è stato importato niente");
            }

            // Plaintext keys from the 5.0 selvedex.json are read whether or not the environment
            // supplied keys.
            var legacy = ConfigLoader.ReadLegacySecrets(configPath);
            if (legacy.HasEtoroKeys)
            {
                // The slot is chosen from the file's mode and environment only, ignoring
                // environment overrides. If this pair lands in the same slot as the environment
                // pair, TryImport refuses it because the environment pair was stored first.
                var demo = !MergedMode(fileMode, fileEnvironment, out _).IsLive();
                if (TryImport(store, demo, new EtoroKeys(legacy.ApiKey!, legacy.UserKey!, nowUtc),
                        "le chiavi scritte in selvedex.json", notes))
                    imported.Add("etoro.apiKey/userKey (file)");
            }

            // Runs after the other two sources, so etoro.keys.enc fills only slots that are still
            // empty.
            ImportLegacyKeyFile(directory, store, Env(KeyStores.PassphraseVariable), imported, notes);

            // The environment token wins; the file token is used only if it is non-empty.
            var envToken = Env("TELEGRAM_BOT_TOKEN") ?? (legacy.TelegramToken.Length > 0 ? legacy.TelegramToken : null);
            if (envToken is not null)
            {
                // A token already in the store is never replaced.
                if (store.TelegramToken.Length > 0)
                {
                    notes.Add("token Telegram già nel deposito: quello dell'ambiente o del file è ignorato");
                }
                else
                {
                    store.SaveTelegramToken(envToken);
                    // Env is read again only to label which source supplied the token.
                    imported.Add(Env("TELEGRAM_BOT_TOKEN") is not null
                        ? "TELEGRAM_BOT_TOKEN"
                        : "notifications.telegram.botToken (file)");
                }
            }

            // Secret keys still written in clear in selvedex.json are collected as obsolete names.
            // That alone forces the rewrite below, even when there are no overrides.
            keyNamesInFile.AddRange(ConfigLoader.SecretKeys.Where(k => ConfigWriter.Contains(configPath, k)));
            var overlayPath = ConfigLoader.LocalPath(configPath);
            // The local overlay file gets only a note; it is not edited here.
            if (ConfigLoader.SecretKeys.Any(k => ConfigWriter.Contains(overlayPath, k)))
                notes.Add($"{Path.GetFileName(overlayPath)} contiene ancora segreti in chiaro: ora sono nel deposito cifrato, toglili dal file");
        }

        // Keys are dotted setting paths and are compared ordinally, so case matters.
        var overrides = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        var wrote = false;
        // Without a configuration file no overrides are computed and wrote stays false, but the
        // marker is still written below.
        if (File.Exists(configPath))
        {
            // Each override below applies only while the effective value still equals its default.
            // A value set explicitly in the configuration therefore wins over the environment, and
            // a later retry after a locked run does not write the same override again.
            var effective = ConfigLoader.Load(configPath, out _);
            var telegramChat = Env("TELEGRAM_CHAT_ID");
            // The chat id is imported only into an empty setting.
            if (telegramChat is not null && effective.Notifications.Telegram.ChatId.Length == 0)
            {
                overrides["notifications.telegram.chatId"] = JsonValue.Create(telegramChat);
                imported.Add("TELEGRAM_CHAT_ID");
            }

            var currencyEnv = Env("SELVEDEX_DISPLAY_CURRENCY");
            if (currencyEnv is not null)
            {
                // Matching is done on the upper-case form, so "eur" becomes "EUR". "USD" never
                // produces an override because it equals the default being compared against.
                var currency = currencyEnv.ToUpperInvariant();
                if (Array.IndexOf(UiOptions.Currencies, currency) < 0)
                    notes.Add($"SELVEDEX_DISPLAY_CURRENCY '{currencyEnv}' non è una valuta ammessa: ignorata");
                else if (currency != "USD" && effective.Ui.DisplayCurrency.Equals("USD", StringComparison.OrdinalIgnoreCase))
                {
                    overrides["ui.displayCurrency"] = JsonValue.Create(currency);
                    imported.Add("SELVEDEX_DISPLAY_CURRENCY");
                }
            }

            var logEnv = Env("SELVEDEX_LOG_LEVEL");
            if (logEnv is not null)
            {
                // Long-form names are mapped to the short ones, so "Warning" becomes "warn" and
                // "off" becomes "none". Any other word passes through unchanged and is then
                // checked against LogLevels.
                var level = logEnv.ToLowerInvariant() switch
                {
                    "warning" => "warn",
                    "information" => "info",
                    "verbose" => "trace",
                    "off" => "none",
                    var other => other,
                };
                // Both "info" and unknown words lead to no override; only the unknown word is
                // reported.
                if (Array.IndexOf(LogLevels, level) < 0)
                    notes.Add($"SELVEDEX_LOG_LEVEL '{logEnv}' non è un livello ammesso: ignorata");
                else if (level != "info" && effective.Logging.Level.Equals("info", StringComparison.OrdinalIgnoreCase))
                {
                    overrides["logging.level"] = JsonValue.Create(level);
                    imported.Add("SELVEDEX_LOG_LEVEL");
                }
            }

            // Only turning autostart off is imported: "0", "false" or "FALSE" set false, while any
            // other value, "true" included, leaves the setting alone.
            var autostart = Env("SELVEDEX_AUTOSTART")?.ToLowerInvariant();
            if (autostart is "0" or "false" && effective.Run.Autostart)
            {
                overrides["run.autostart"] = JsonValue.Create(false);
                imported.Add("SELVEDEX_AUTOSTART");
            }

            // The mode is considered only when the environment sets one of the two variables; the
            // file supplies whichever one is missing.
            if (envMode is not null || envEnvironment is not null)
            {
                var merged = MergedMode(envMode ?? fileMode, envEnvironment ?? fileEnvironment, out var conflict);
                // The note shows the values that were actually merged, with defaults filled in for
                // missing ones.
                if (conflict)
                    notes.Add($"SELVEDEX_EXECUTION_MODE '{envMode ?? fileMode ?? "Demo"}' ed ETORO_ENVIRONMENT '{envEnvironment ?? fileEnvironment ?? "demo"}' non erano " +
                              $"d'accordo: vale {merged} (dalla 5.1 la modalità sceglie anche il conto)");
                // Only a change to Live is written; a Demo value from the environment over a Live
                // configuration changes nothing.
                if (merged.IsLive() && !effective.Run.Mode.IsLive())
                {
                    // Live is imported only if the configuration already allows the real account;
                    // otherwise the reason is noted.
                    if (effective.Run.AllowLive)
                    {
                        overrides["run.executionMode"] = JsonValue.Create(merged.ToString());
                        imported.Add("SELVEDEX_EXECUTION_MODE");
                        notes.Add("modalità Live importata: il motore non parte da solo, serve AVVIA con la frase CONFERMO LIVE");
                    }
                    else notes.Add($"modalità Live non importata: «Consenti il conto reale» (run.allowLive) è spento");
                }
            }

            // The file is rewritten only when there is something to change or something to remove.
            if (overrides.Count > 0 || keyNamesInFile.Count > 0)
            {
                // The documented document is built with the overrides first; the same obsolete
                // list is then used both to strip keys from it and to apply it to configPath.
                var central = SettingsService.WithDocumentation(configPath, DocumentationTemplate, overrides);
                var obsolete = keyNamesInFile.ToList();
                ConfigLoader.RemoveObsoleteKeys(configPath, central, obsolete);
                ConfigWriter.Apply(configPath, central, obsolete);
                wrote = true;
            }
        }

        // Skipped while locked so that the secrets still pending are retried at the next start.
        if (!locked)
        {
            WriteMarker(marker, nowUtc, imported, present, notes, legacyState);
        }

        // On the import path the first flag is always true; locked and wrote tell the caller
        // whether keys were deferred and whether the configuration changed.
        return new ImportOutcome(true, locked, imported, present, notes, wrote);

        // Every environment read in Run goes through this helper: values are trimmed, and empty or
        // whitespace-only values become null.
        string? Env(string name)
        {
            var value = environment(name)?.Trim();
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }

    /// <summary>
    /// La modalità e il conto della configurazione 5.0 conservati nel file di
    /// certificazione <c>import-5.1.json</c> (Paper: nessun conto). <c>null</c> se il
    /// file manca, non si legge o non porta <c>legacyState</c>.
    /// </summary>
    public static LegacyStateOwner? ReadLegacyStateOwner(string configDirectory)
    {
        // A blank directory cannot hold the marker, so it reads as no legacy state.
        if (string.IsNullOrWhiteSpace(configDirectory))
            return null;
        var path = Path.Combine(configDirectory, MarkerFileName);
        try
        {
            if (!File.Exists(path))
                return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // A legacyState object with a non-empty mode is required. A mode that is not a string
            // makes GetString throw InvalidOperationException, which the catch below turns into
            // null.
            if (!doc.RootElement.TryGetProperty("legacyState", out var legacyState)
                || legacyState.ValueKind != JsonValueKind.Object
                || !legacyState.TryGetProperty("mode", out var modeEl)
                || modeEl.GetString() is not { Length: > 0 } mode)
                return null;
            // A missing or non-string account is treated as empty.
            var account = legacyState.TryGetProperty("account", out var accountEl)
                && accountEl.ValueKind == JsonValueKind.String
                    ? accountEl.GetString() ?? string.Empty
                    : string.Empty;
            // Only the exact lowercase values that WriteMarker produces map to an account. An
            // empty account is accepted only when the mode is Paper, and the mode is then
            // rewritten as "Paper" with no account; every other combination gives null.
            return account switch
            {
                "demo" => new LegacyStateOwner(mode, ExecutionMode.Demo),
                "live" => new LegacyStateOwner(mode, ExecutionMode.Live),
                _ when LegacyStateOwner.IsPaper(mode) => new LegacyStateOwner("Paper", null),
                _ => null,
            };
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Any read or parse failure of the marker reads as no legacy state.
            return null;
        }
    }

    /// <summary>
    /// A null mode falls back to "Demo" and a null environment to "demo" before merging; the
    /// success flag of TryParse is discarded. Merge sets disagree, which drives the conflict note
    /// in Run.
    /// </summary>
    private static ExecutionMode MergedMode(string? mode, string? environment, out bool disagree)
    {
        _ = ExecutionModeExtensions.TryParse(mode ?? "Demo", out var envMode);
        return ExecutionModeExtensions.Merge(envMode, environment ?? "demo", out disagree);
    }

    /// <summary>
    /// La 5.0 custodiva le chiavi in <c>etoro.keys.enc</c>, cifrate con una frase: con
    /// quella frase il file si apre, le chiavi passano al deposito e il file viene
    /// rinominato. Senza la frase niente si butta: il file resta lì e si dice esattamente questo.
    /// </summary>
    private static void ImportLegacyKeyFile(
        string directory, SecretStore store, string? passphrase, List<string> imported, List<string> notes)
    {
        // The old key file is looked for in the same directory as the configuration and the
        // marker.
        var file = Path.Combine(directory, "etoro.keys.enc");
        if (!File.Exists(file))
            return;
        // Without the passphrase the file cannot be opened; it stays where it is and a note says
        // so.
        if (passphrase is null)
        {
            notes.Add($"{Path.GetFileName(file)} della 5.0 non è leggibile senza SELVEDEX_KEY_PASSPHRASE: reinserisci le chiavi da Impostazioni ▸ Conto (il file resta dov'è)");
            return;
        }
        // Both slots are read from the old file, so one file can supply demo and real keys
        // together.
        var legacy = new EncryptedFileKeyStore(file, passphrase);
        var demoKeys = legacy.Load(demo: true);
        var realKeys = legacy.Load(demo: false);
        // Both slots null means either the passphrase is wrong or the file is empty; the file is
        // left unrenamed.
        if (demoKeys is null && realKeys is null)
        {
            notes.Add($"SELVEDEX_KEY_PASSPHRASE non apre {Path.GetFileName(file)} (o il file è vuoto): reinserisci le chiavi da Impostazioni ▸ Conto");
            return;
        }
        // Each slot goes through TryImport, so keys already imported from the environment or from
        // selvedex.json are kept.
        if (demoKeys is not null)
            TryImport(store, true, demoKeys, $"{Path.GetFileName(file)} (conto demo)", notes);
        if (realKeys is not null)
            TryImport(store, false, realKeys, $"{Path.GetFileName(file)} (conto reale)", notes);
        try
        {
            // The rename is attempted even if TryImport refused both slots; an earlier ".migrato"
            // copy is overwritten.
            File.Move(file, file + ".migrato", overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed rename is only noted. The import still counts, and the next start finds the
            // file again, but TryImport will then refuse the slots that are already filled.
            notes.Add($"{Path.GetFileName(file)} importato ma non rinominato: {ex.Message}");
        }
        // The file name is listed as imported even when TryImport refused its keys or the rename
        // failed.
        imported.Add(Path.GetFileName(file));
    }

    /// <summary>
    /// Keys are never overwritten: the first source to fill a slot wins, and the order of calls in
    /// Run sets the priority between sources.
    /// </summary>
    private static bool TryImport(SecretStore store, bool demo, EtoroKeys keys, string from, List<string> notes)
    {
        // The check is per slot, so a demo pair does not block a real pair.
        if (store.Etoro(demo) is not null)
        {
            notes.Add($"chiavi del conto {(demo ? "demo" : "reale")} già nel deposito: {from} ignorate");
            return false;
        }
        store.SaveEtoro(demo, keys);
        // The note shows only the masked API key, because these notes end up in the marker file.
        notes.Add($"chiavi del conto {(demo ? "demo" : "reale")} importate da {from} ({KeyStores.Mask(keys.ApiKey)})");
        return true;
    }

    private static void WriteMarker(
        string path, DateTime nowUtc, List<string> imported, IReadOnlyList<string> present, List<string> notes,
        LegacyStateOwner? legacyState)
    {
        // JavaScriptEncoder.UnsafeRelaxedJsonEscaping: le note restano leggibili
        // aprendo il file di certificazione, senza sequenze \u00xx.
        using var stream = new MemoryStream();
        // The writer is disposed at the end of this block, which flushes it, before the stream's
        // bytes are read below.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Indented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        }))
        {
            writer.WriteStartObject();
            writer.WriteString("_commento", "Importazione una tantum delle variabili d'ambiente della 5.0 (Selvedex 5.1). Finché questo file esiste non viene ripetuta; le variabili ancora presenti sono ignorate.");
            // The "O" format keeps full precision and the UTC kind, and does not depend on the
            // current culture.
            writer.WriteString("utc", nowUtc.ToString("O", CultureInfo.InvariantCulture));
            writer.WriteString("version", "5.1");
            // A local helper writes each list as a JSON array of strings, reusing the writer.
            void Array(string name, IEnumerable<string> items)
            {
                writer.WriteStartArray(name);
                foreach (var item in items)
                    writer.WriteStringValue(item);
                writer.WriteEndArray();
            }
            Array("imported", imported);
            Array("presentAtImport", present);
            Array("notes", notes);
            // The legacyState block is written only when a legacy owner was found.
            if (legacyState is not null)
            {
                // La modalità e il conto della 5.0 per il file di stato dei basket.
                writer.WriteStartObject("legacyState");
                writer.WriteString("_commento", "Modalità e conto della configurazione 5.0: il file baskets_state.json della 5.0 va al conto su cui quella configurazione operava (Paper: nessuno).");
                writer.WriteString("mode", legacyState.Mode);
                // A Paper owner has no account and is written as an empty string, which
                // ReadLegacyStateOwner maps back to Paper.
                writer.WriteString("account", legacyState.Account is {} account ? account.Account() : "");
                writer.WriteEndObject();
            }
            writer.WriteEndObject();
        }
        // Writing to a temporary file and then moving it means the marker appears under its final
        // name only once it is complete.
        var tmp = path + ".tmp";
        try
        {
            File.WriteAllBytes(tmp, stream.ToArray());
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The failure note is added to the list Run returns, so the caller sees it, but the
            // marker itself does not contain it.
            notes.Add($"{MarkerFileName} non scritto ({ex.Message}): l'importazione verrà ripetuta, senza effetti, al prossimo avvio");
        }
    }

    /// <summary>
    /// Reads back the notes of an earlier import, which the early return in Run reports when the
    /// marker already exists.
    /// </summary>
    private static List<string> ReadNotes(string path)
    {
        try
        {
            // Only string elements are kept; a missing notes array yields an empty list.
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            return doc.RootElement.TryGetProperty("notes", out var notes) && notes.ValueKind == JsonValueKind.Array
                ? notes.EnumerateArray().Where(n => n.ValueKind == JsonValueKind.String).Select(n => n.GetString() ?? string.Empty).ToList()
                : [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // An unreadable or malformed marker still counts as present in Run; it only loses its
            // notes.
            return [];
        }
    }
}
