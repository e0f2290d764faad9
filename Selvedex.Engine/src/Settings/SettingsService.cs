/*
 * Turns Settings-page edits into a plan, proves the plan loads and validates on throwaway copies,
 * and serialises what the page needs. Planning sets each edited field's value and sorts accepted
 * ones into config or strategy changes and deletions, recording every rejection by path.
 * Validation passes config edits through ConfigWrite, which splices in descriptions from the
 * built-in factory JSON and drops obsolete keys. It then applies the writes to a temporary copy
 * and runs the same loader the engine uses at startup. The writer methods emit the form
 * descriptors and credential summaries into a caller-supplied JSON writer, which must already be
 * inside an open object.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Selvedex.Engine.Configuration;
using Selvedex.Core.Baskets;

namespace Selvedex.Engine.Settings;

/// <summary>
/// Applies edits from the Settings page onto copies, reports every rejected field, and — before the
/// live files are touched — proves the combined result loads and validates exactly as the engine reads
/// it at startup.
/// </summary>
public static class SettingsService
{
    /// <summary>Applies edits onto deep copies of the groups: valid values are committed, the rest
    /// reported. Unknown paths, non-editable fields and values the control itself could not express
    /// are errors.</summary>
    public static SettingsPlan Plan(IReadOnlyList<SettingGroup> groups, IReadOnlyDictionary<string, string> edits)
    {
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(edits);
        // Null arguments throw before any plan exists; an empty edits dictionary yields an empty
        // plan with no errors.
        var plan = new SettingsPlan();
        // Every edit is resolved through this index; a path the index lacks is rejected, never
        // created.
        var index = SettingsCatalogue.Index(groups);
        foreach (var (path, text) in edits)
        {
            // Only the lookup uses the trimmed path; the error below is keyed by the path exactly
            // as sent.
            if (!index.TryGetValue(path.Trim(), out var field))
            {
                plan.Errors[path] = "campo sconosciuto";
                continue;
            }
            if (field.IsReadOnly)
            {
                // Rejections for known fields are keyed by the field's own Path instead, and the
                // read-only reason, when present, follows the fixed prefix.
                plan.Errors[field.Path] = field.ReadOnlyReason is null ? "non modificabile" : "non modificabile: " + field.ReadOnlyReason;
                continue;
            }
            // A null edit is treated as an empty string; the error and dirty checks below read the
            // field's state after this assignment.
            field.Value = text ?? string.Empty;
            if (field.HasError) { plan.Errors[field.Path] = field.Error!; continue; }
            // An edit equal to the current value is neither a change nor an error and is silently
            // dropped.
            if (!field.IsDirty) continue;
            plan.Changed[field.Path] = field;
            // Any target other than Strategy goes to the config file. FilePath, not Path, keys the
            // entry, because it addresses the key inside that file.
            var target = field.Target == SettingTarget.Strategy ? plan.StrategyChanges : plan.ConfigChanges;
            var deletions = field.Target == SettingTarget.Strategy ? plan.StrategyDeletions : plan.ConfigDeletions;
            // A deletion is only listed; otherwise ToJson becomes the new value, and a later edit
            // resolving to the same FilePath overwrites an earlier one.
            if (field.IsDeletion) deletions.Add(field.FilePath);
            else target[field.FilePath] = field.ToJson();
        }
        return plan;
    }

    /// <summary>Loads and validates both files, with the plan applied on copies, through the exact code
    /// path the engine uses at startup. Known failure modes return an explanation; anything unexpected
    /// propagates.</summary>
    public static (BotConfig? Config, BasketStrategyConfig? Strategy, string? Error) Validate(string configPath,
        string strategyPath, SettingsPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        BotConfig? config = null;
        BasketStrategyConfig? strategy = null;
        try
        {
            // When config is touched, the copy receives exactly the documented, pruned writes
            // ConfigWrite would give the real file, so the check matches what would be saved.
            // Otherwise empty collections suffice, because OnCopy then loads the live file
            // directly.
            var (changes, deletions) = plan.TouchesConfig
                ? ConfigWrite(configPath, plan)
                : (new Dictionary<string, JsonNode>(StringComparer.Ordinal), new List<string>());
            // The overlay passed to the loader is derived from the live config path, so it does
            // not depend on where the temporary copy is placed.
            var overlay = ConfigLoader.LocalPath(configPath);
            config = OnCopy(configPath, changes, deletions, p =>
            {
                // For config, the object returned by Validate is what becomes the loaded
                // configuration.
                return ConfigLoader.Load(p, out _, overlay).Validate();
            }, plan.TouchesConfig);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException
                                    or UnauthorizedAccessException or JsonException)
        {
            // Only the listed exception types become a message; any other exception escapes to the
            // caller. A config failure returns before the strategy is checked, so both results
            // come back null.
            return (null, null, "la combinazione di valori non è valida: " + ex.Message);
        }
        try
        {
            // Strategy edits are applied exactly as planned, with no documentation splicing, and
            // this step runs only after config has passed.
            strategy = OnCopy(strategyPath, plan.StrategyChanges, plan.StrategyDeletions, p =>
            {
                var loaded = BasketStrategyConfig.Load(p, out _);
                // Validate's outcome is observed here only through exceptions; the object from
                // Load is what gets returned.
                loaded.Validate();
                return loaded;
            }, plan.TouchesStrategy);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException
                                    or UnauthorizedAccessException or JsonException)
        {
            // The config validated in the first step is still returned alongside the strategy
            // error.
            return (config, null, "la strategia non sarebbe valida: " + ex.Message);
        }
        return (config, strategy, null);
    }

    /// <summary>Runs the loader/validator on a copy of the file with the given changes and deletions
    /// applied, then deletes the copy.</summary>
    private static T OnCopy<T>(string path, Dictionary<string, JsonNode> changes, List<string> deletions,
        Func<string, T> load, bool touched)
    {
        // With nothing to apply, the live file itself is loaded and no copy is made.
        if (!touched) return load(path);
        // A fresh GUID in 32-digit form gives each check its own file name, so concurrent checks
        // do not collide.
        var copy = Path.Combine(Path.GetTempPath(), $"selvedex-check-{Guid.NewGuid():N}.json");
        // The finally block deletes the copy whether load succeeds or throws. An IOException from
        // that delete is swallowed so it cannot replace the result or the original exception,
        // while other delete failures still propagate.
        try
        {
            File.Copy(path, copy, overwrite: true);
            // The writes land on the copy only; the live file is never opened for writing here.
            ConfigWriter.Apply(copy, changes, deletions);
            return load(copy);
        }
        finally { try { File.Delete(copy); } catch (IOException) { } }
    }

    /// <summary>
    /// The changes and deletions the plan makes to config.json, with the factory descriptions spliced
    /// in and the obsolete keys removed. config.json itself is not written here.
    /// </summary>
    public static (Dictionary<string, JsonNode> Changes, List<string> Deletions) ConfigWrite(string configPath,
        SettingsPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Documentation updates from the built-in factory JSON come first, and the plan's changes
        // are laid over them; plan.ConfigChanges itself is only read.
        var changes = WithDocumentation(configPath, Factory, plan.ConfigChanges);
        // ToList copies the deletions, so the pruning below never alters plan.ConfigDeletions.
        var deletions = plan.ConfigDeletions.ToList();
        // The call's effect reaches the result only through the two collections passed in, which
        // are then returned as the pair.
        ConfigLoader.RemoveObsoleteKeys(configPath, changes, deletions);
        return (changes, deletions);
    }

    /// <summary>The changed paths spliced in with the factory descriptions, so a written config.json
    /// documents itself again even when its own comment blocks were lost.</summary>
    public static Dictionary<string, JsonNode> WithDocumentation(string path, string factoryJson,
        IReadOnlyDictionary<string, JsonNode> changes)
    {
        ArgumentNullException.ThrowIfNull(changes);
        // The dictionary returned by DocumentationUpdates is the one filled and returned.
        var all = ConfigWriter.DocumentationUpdates(path, factoryJson);
        // Plan changes are written last, so on a shared key the edit wins: if both hold key K, the
        // result holds the edited value for K.
        foreach (var (key, value) in changes) all[key] = value;
        return all;
    }

    /// <summary>Writes the descriptors the page builds its form from.</summary>
    public static void WriteGroups(Utf8JsonWriter w, IReadOnlyList<SettingGroup> groups)
    {
        ArgumentNullException.ThrowIfNull(w);
        ArgumentNullException.ThrowIfNull(groups);
        // A named array needs an enclosing JSON object, so the caller must have started one before
        // calling this.
        w.WriteStartArray("groups");
        foreach (var g in groups)
        {
            w.WriteStartObject();
            w.WriteString("key", g.Key);
            w.WriteString("title", g.Title);
            w.WriteString("description", g.Description);
            // Only Strategy maps to "strategy"; every other target is written as "config".
            w.WriteString("target", g.Target == SettingTarget.Strategy ? "strategy" : "config");
            w.WriteBoolean("advanced", g.IsAdvanced);
            w.WriteStartArray("fields");
            foreach (var f in g.Fields)
            {
                w.WriteStartObject();
                w.WriteString("path", f.Path);
                w.WriteString("label", f.Label);
                w.WriteString("kind", f.KindName);
                w.WriteString("value", f.Value);
                // Options is always written, as an empty array when there are none, so the key is
                // never missing.
                w.WriteStartArray("options");
                foreach (var o in f.Options) w.WriteStringValue(o);
                w.WriteEndArray();
                w.WriteString("suffix", f.Suffix);
                w.WriteString("tooltip", f.FullTooltip);
                w.WriteBoolean("readOnly", f.IsReadOnly);
                // A null Error is sent as an empty string, keeping the property a string for the
                // page.
                w.WriteString("error", f.Error ?? string.Empty);
                w.WriteString("scope", f.ScopeName);
                // Both limits go through Bound, so an infinite or NaN limit becomes null rather
                // than a number.
                Bound(w, "min", f.Minimum);
                Bound(w, "max", f.Maximum);
                w.WriteBoolean("allowEmpty", f.AllowEmpty);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        w.WriteEndArray();
    }

    /// <summary>The secrets block — the page never receives the values themselves.</summary>
    public static void WriteSecrets(Utf8JsonWriter w, string name, SecretsSummary s)
    {
        ArgumentNullException.ThrowIfNull(w);
        ArgumentNullException.ThrowIfNull(s);
        // Like the groups array, this named object requires the writer to already be inside an
        // object; name chooses the property.
        w.WriteStartObject(name);
        w.WriteString("state", s.State);
        // The demo and live credentials are nested one level deeper than telegram, which sits
        // beside state.
        w.WriteStartObject("etoro");
        WriteSecret(w, "demo", s.Demo);
        WriteSecret(w, "live", s.Live);
        w.WriteEndObject();
        WriteSecret(w, "telegram", s.Telegram);
        w.WriteString("passwordSource", s.PasswordSource);
        w.WriteStartArray("ignoredEnv");
        // Each ignored entry is written as a string; an empty list still yields an empty array.
        foreach (var n in s.IgnoredEnv) w.WriteStringValue(n);
        w.WriteEndArray();
        w.WriteString("importNote", s.ImportNote);
        w.WriteString("problem", s.Problem);
        w.WriteEndObject();
    }

    /// <summary>One credential's block: saved/missing, the mask (no value), when it was saved.</summary>
    public static void WriteSecret(Utf8JsonWriter w, string name, SecretInfo info)
    {
        ArgumentNullException.ThrowIfNull(w);
        ArgumentNullException.ThrowIfNull(info);
        w.WriteStartObject(name);
        // No credential value is written: only presence, the mask and the save time.
        w.WriteBoolean("present", info.Present);
        w.WriteString("masked", info.Masked);
        // The round-trip "O" format with invariant culture gives ISO 8601 text independent of the
        // server's locale. Without a time, the key is written as null, so it is always present.
        if (info.SavedUtc is { } saved) w.WriteString("savedUtc", saved.ToString("O", CultureInfo.InvariantCulture));
        else w.WriteNull("savedUtc");
        w.WriteEndObject();
    }

    /// <summary>A bound is EITHER a number OR null (unbounded) — never a magic value the
    /// front end would have to guess.</summary>
    private static void Bound(Utf8JsonWriter w, string name, double v)
    {
        // double.IsFinite is false for NaN and both infinities, so a Maximum of
        // double.PositiveInfinity writes "max": null, while 0.5 writes 0.5.
        if (double.IsFinite(v)) w.WriteNumber(name, v);
        else w.WriteNull(name);
    }

    /// <summary>The factory config.json whose descriptions are spliced back into the written file.</summary>
    internal const string Factory =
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
}
