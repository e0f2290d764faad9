/*
 * Builds the bot's settings object from a versioned JSON file plus an optional personal overlay,
 * and offers side readers for migrating secrets and cleaning obsolete keys. Load feeds each file
 * into the same BotConfig through ApplyJson, which routes each top-level section to its own
 * reader. The overlay goes second, so keys it sets override the versioned ones while absent keys
 * keep them. A shared ParseState carries the account environment key across both files, so
 * MergeModeAndAccount folds it into the execution mode only after both are read. Most anomalies
 * become warnings; malformed JSON, a non-object root or an unreadable number or boolean throws.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Selvedex.Core.Baskets;

namespace Selvedex.Engine.Configuration;

/// <summary>Carica la configurazione dal file versionato, lo fonde con l'overlay locale e produce <see cref="BotConfig"/>.</summary>
public static class ConfigLoader
{
    /// <summary>
    /// Returns the merged config and fills warnings in reading order; exceptions from
    /// JsonDocument.Parse, from ApplyJson on a non-object root, or from Num and Bool are not caught
    /// here and leave Load without a result.
    /// </summary>
    public static BotConfig Load(string path, out List<string> warnings, string? overlayPath = null)
    {
        warnings = [];
        var config = new BotConfig();
        var state = new ParseState();
        // The base directory is the folder of the absolute path, e.g. a relative "config/bot.json"
        // under working directory /srv/bot gives /srv/bot/config; GetDirectoryName returns null
        // for a filesystem root, and then the base directories keep their initial values.
        var appRoot = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(appRoot))
        {
            config.Logging.BaseDirectory = appRoot;
            config.Run.BaseDirectory = appRoot;
        }

        // Factory defaults are applied only when the versioned file is missing; the overlay is
        // still read on top of them below.
        if (File.Exists(path))
        {
            using var stream = File.OpenRead(path);
            // ParseOptions lets the file carry comments and trailing commas; any other syntax
            // error throws JsonException straight out of Load.
            using var doc = JsonDocument.Parse(stream, ParseOptions);
            ApplyJson(config, doc.RootElement, warnings, state);
        }
        else
        {
            warnings.Add($"configurazione '{path}' non trovata; uso i valori di fabbrica");
            ConfigDefaults.ApplyTo(config);
        }

        // The overlay path defaults to LocalPath, e.g. "config/bot.json" becomes
        // "config/bot.local.json"; a missing overlay is skipped without a warning.
        var local = overlayPath ?? LocalPath(path);
        if (File.Exists(local))
        {
            using var stream = File.OpenRead(local);
            using var doc = JsonDocument.Parse(stream, ParseOptions);
            // Same config and same state as the first pass, so an environment key in the overlay
            // replaces the one from the versioned file.
            ApplyJson(config, doc.RootElement, warnings, state);
        }

        // Must run after both files, since the mode and the environment may come from different
        // files.
        MergeModeAndAccount(config, state, warnings);

        config.Ui.ResolveTimeZone(out var tzNote);
        if (tzNote is not null)
            warnings.Add(tzNote);

        return config;
    }

    /// <summary>Il file personale: stesso percorso con <c>.local.json</c> al posto di <c>.json</c>.</summary>
    public static string LocalPath(string path)
        => Path.ChangeExtension(path, null) + ".local.json";

    /// <summary>
    /// Rimuove dalle modifiche le chiavi obsolete rimaste nel file, così il prossimo
    /// salvataggio le fa sparire (l'UI scrive i file solo delle chiavi cambiate).
    /// <para>
    /// Se si elimina <c>etoro.environment</c> senza toccare <c>run.executionMode</c>, la modalità
    /// già fusa con il conto viene scritta esplicitamente, così l'eliminazione non cambia il conto in silenzio.
    /// </para>
    /// </summary>
    public static void RemoveObsoleteKeys(string path, IDictionary<string, JsonNode?> changes, ICollection<string> deletions)
    {
        ArgumentNullException.ThrowIfNull(changes);
        ArgumentNullException.ThrowIfNull(deletions);

        // ConfigWriter.Contains decides which obsolete keys are present in the file; each one is
        // added to deletions at most once, even if the caller already listed it.
        foreach (var key in ObsoleteKeys.Where(k => ConfigWriter.Contains(path, k)))
            if (!deletions.Contains(key))
                deletions.Add(key);

        // Keeps the account the user is on when the environment key is deleted: the fully loaded
        // mode, which already merged that key, is written explicitly unless the caller is already
        // changing the mode.
        if (deletions.Contains("etoro.environment") && !changes.ContainsKey("run.executionMode"))
        {
            // A full reload, overlay included; its warnings are discarded because only the folded
            // mode is needed.
            var folded = Load(path, out _);
            changes["run.executionMode"] = JsonValue.Create(folded.Run.Mode.ToString());
        }
    }

    /// <summary>Legge le chiavi eToro/Telegram dai file di configurazione (file versionato e overlay locale).</summary>
    public static LegacyFileSecrets ReadLegacySecrets(string path)
    {
        // Start empty so that a key absent from both files yields an empty string rather than
        // null.
        var apiKey = string.Empty;
        var userKey = string.Empty;
        var botToken = string.Empty;
        // The overlay is read after the versioned file, so a value present there wins; a file that
        // is missing, unreadable, malformed or not a JSON object is skipped silently, unlike in
        // Load.
        foreach (var file in new[] { path, LocalPath(path) })
        {
            if (!TryRead(file, out var doc) )
                continue;
            using (doc)
            {
                // TryRead returned true, so doc is non-null here.
                var root = doc!.RootElement;
                if (Section(root, "etoro") is { } etoro)
                {
                    // Text returns null when the key is absent or not a string, and the coalesce
                    // keeps the earlier value: versioned "A" with no overlay key stays "A", an
                    // overlay "B" replaces it.
                    apiKey = Text(etoro, "apiKey") ?? apiKey;
                    userKey = Text(etoro, "userKey") ?? userKey;
                }

                // The token sits one level deeper, so both the notifications section and its
                // telegram subsection must be objects.
                if (Section(root, "notifications") is { } notifications && Section(notifications, "telegram") is { } telegram)
                    botToken = Text(telegram, "botToken") ?? botToken;
            }
        }

        // Values are trimmed only once, after both files, so surrounding spaces from either file
        // never survive.
        return new LegacyFileSecrets(apiKey.Trim(), userKey.Trim(), botToken.Trim());
    }

    /// <summary>Modalità ed etichetta di ambiente letti dai file, senza trasformazioni.</summary>
    public static (string? Mode, string? Environment) ReadRawModeAndEnvironment(string path)
    {
        // Unlike Load, no legacy mapping or merging happens here: the strings come back as
        // written, and null means neither file had a string value.
        string? mode = null, environment = null;
        // Same precedence as ReadLegacySecrets: an overlay value replaces the versioned one, and a
        // missing one leaves it.
        foreach (var file in new[] { path, LocalPath(path) })
        {
            if (!TryRead(file, out var doc))
                continue;
            using (doc)
            {
                var root = doc!.RootElement;
                if (Section(root, "run") is { } run)
                    mode = Text(run, "executionMode") ?? mode;
                if (Section(root, "etoro") is { } etoro)
                    environment = Text(etoro, "environment") ?? environment;
            }
        }

        return (mode, environment);
    }

    /// <summary>
    /// Returns true only with a parsed document whose root is an object, which the caller then owns
    /// and must dispose.
    /// </summary>
    private static bool TryRead(string file, out JsonDocument? doc)
    {
        doc = null;
        if (!File.Exists(file))
            return false;
        try
        {
            // Reads the whole file as text first; the same comment and trailing-comma tolerance as
            // Load applies.
            doc = JsonDocument.Parse(File.ReadAllText(file), ParseOptions);
            // A valid document with a non-object root is disposed here, because the caller
            // receives false and never sees it.
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
                return true;
            doc.Dispose();
            return false;
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Matches the name ignoring case and returns the first matching property whose value is an
    /// object; a same-named property of another kind is passed over and the search continues.
    /// </summary>
    private static JsonElement? Section(JsonElement e, string name)
    {
        foreach (var property in e.EnumerateObject())
            if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind == JsonValueKind.Object)
                return property.Value;
        return null;
    }

    /// <summary>
    /// Same matching rule as Section, but only string values count, so a numeric or boolean value
    /// reads as absent.
    /// </summary>
    private static string? Text(JsonElement e, string name)
    {
        foreach (var property in e.EnumerateObject())
            if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind == JsonValueKind.String)
                return property.Value.GetString();
        return null;
    }

    /// <summary>L'unico punto del bot che tiene insieme modalità e conto.</summary>
    private static void MergeModeAndAccount(BotConfig config, ParseState state, List<string> warnings)
    {
        // The environment key was in neither file, so the mode stays exactly as read.
        if (state.Environment is null)
            return;

        // fromMode starts at the enum default before TryParse may set it from the mode string.
        ExecutionMode fromMode = default;
        ExecutionModeExtensions.TryParse(config.Run.ExecutionMode, out fromMode);
        // Merge yields the mode that decides the account and reports whether the mode and the
        // environment label pointed different ways; either way a warning is added, because the key
        // itself is obsolete.
        var merged = ExecutionModeExtensions.Merge(fromMode, state.Environment, out var disagreement);
        if (disagreement)
            warnings.Add($"run.executionMode '{config.Run.ExecutionMode}' ed etoro.environment '{state.Environment}' non erano d'accordo: letto come {merged}. Dalla 5.1 la modalità sceglie anche il conto (Demo = conto demo, Live = conto reale).");
        else
            warnings.Add($"etoro.environment non esiste più: il conto segue la modalità ({merged}). La chiave sparisce dal file al prossimo salvataggio.");

        // The merged result replaces the mode string, so later readers of the config never see the
        // environment key.
        config.Run.ExecutionMode = merged.ToString();
    }

    /// <summary>
    /// Called once per file on the same config; each reader only assigns the keys present, so a
    /// second call overrides field by field.
    /// </summary>
    internal static void ApplyJson(BotConfig config, JsonElement root, List<string> warnings, ParseState state)
    {
        // Only the root shape is checked here; malformed or wrongly shaped sections below produce
        // warnings, not exceptions.
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException("La radice della configurazione deve essere un oggetto JSON.");

        foreach (var section in root.EnumerateObject())
        {
            // Names starting with an underscore are skipped silently, so they can hold notes; the
            // same rule applies to keys inside sections through Properties.
            if (section.Name.StartsWith("_", StringComparison.Ordinal))
                continue;
            // Section names match ignoring case, but warnings quote the name as written in the
            // file.
            switch (section.Name.ToLowerInvariant())
            {
                // The schema reference is accepted and ignored so it never shows up as an unknown
                // section.
                case "$schema":
                    break;
                case "etoro":
                    ReadEtoro(config, section.Value, warnings, state);
                    break;
                case "run":
                    ReadRun(config, section.Value, warnings);
                    break;
                case "ui":
                    ReadUi(config, section.Value, warnings);
                    break;
                case "logging":
                    ReadLogging(config, section.Value, warnings);
                    break;
                case "notifications":
                    ReadNotifications(config, section.Value, warnings);
                    break;
                default:
                    // Known names from older formats get a warning that points to restoring
                    // defaults, instead of the generic unknown-section message.
                    if (LegacySections.Contains(section.Name))
                        warnings.Add($"la sezione '{section.Name}' appartiene a una versione precedente ed è stata ignorata. Da Impostazioni → Ripristina i valori predefiniti riscrivi il file nel formato attuale.");
                    else
                        warnings.Add($"sezione sconosciuta '{section.Name}'");
                    break;
            }
        }
    }

    /// <summary>
    /// Reads the broker section; the environment key is not stored in the config but only in the
    /// shared state for the later merge.
    /// </summary>
    private static void ReadEtoro(BotConfig config, JsonElement e, List<string> warnings, ParseState state)
    {
        var o = config.Etoro;
        foreach (var p in Properties(e, "etoro", warnings))
        {
            switch (p.Name.ToLowerInvariant())
            {
                case "environment":
                    // Trimmed and lowercased, so " Demo " and "demo" reach the merge identically.
                    state.Environment = Str(p).Trim().ToLowerInvariant();
                    break;
                case "baseurl":
                    o.BaseUrl = Str(p);
                    break;
                case "requesttimeoutseconds":
                    o.RequestTimeoutSeconds = Int(p);
                    break;
                case "filltimeoutseconds":
                    o.FillTimeoutSeconds = Int(p);
                    break;
                case "useragent":
                    o.UserAgent = Str(p);
                    break;
                // Secrets found in a file are never copied into the config; they only raise a
                // warning.
                case "userkey" or "apikey":
                    warnings.Add($"la chiave 'etoro.{p.Name}' in un file è ignorata: le chiavi eToro si inseriscono da Impostazioni ▸ Conto e vivono cifrate in secrets.enc");
                    break;
                default:
                    warnings.Add($"chiave sconosciuta 'etoro.{p.Name}'");
                    break;
            }
        }
    }

    /// <summary>
    /// Reads the run section; legacy mode names are translated at once, while other mode strings
    /// are stored unchecked for MergeModeAndAccount to parse.
    /// </summary>
    private static void ReadRun(BotConfig config, JsonElement e, List<string> warnings)
    {
        var o = config.Run;
        // Declared outside the loop, so a repeated mode key reuses it; TryParse fills it only for
        // legacy names.
        ExecutionMode mapped = default;
        foreach (var p in Properties(e, "run", warnings))
        {
            var name = p.Name.ToLowerInvariant();
            switch (name)
            {
                case "executionmode":
                    o.ExecutionMode = Str(p);
                    if (ExecutionModeExtensions.IsLegacyName(o.ExecutionMode))
                    {
                        ExecutionModeExtensions.TryParse(o.ExecutionMode, out mapped);
                        // The "paper" name gets its own message; every other legacy name gets the
                        // generic one, and both quote the mapped mode.
                        warnings.Add(o.ExecutionMode.Trim().Equals("paper", StringComparison.OrdinalIgnoreCase)
                            ? $"run.executionMode 'Paper' non esiste più (il conto demo di eToro è il simulatore): letto come {mapped}."
                            : $"run.executionMode '{o.ExecutionMode}' è di una versione precedente: letto come {mapped}. Le approvazioni manuali non esistono più (D-20).");
                        // The translated name replaces the legacy one, so the rest of the code
                        // sees only current mode names.
                        o.ExecutionMode = mapped.ToString();
                    }
                    break;
                case "allowlive":
                    o.AllowLive = Bool(p);
                    break;
                case "autostart":
                    o.Autostart = Bool(p);
                    break;
                case "pollseconds":
                    o.PollSeconds = Int(p);
                    break;
                case "statusseconds":
                    o.StatusSeconds = Int(p);
                    break;
                case "closeonshutdown":
                    o.CloseOnShutdown = Bool(p);
                    break;
                case "strategyfile":
                    o.StrategyFile = Str(p);
                    break;
                case "datadirectory":
                    o.DataDirectory = Str(p);
                    break;
                case "knowledgedirectory":
                    o.KnowledgeDirectory = Str(p);
                    break;
                case "reportsdirectory":
                    o.ReportsDirectory = Str(p);
                    break;
                case "feedsbaseurl":
                    o.FeedsBaseUrl = Str(p);
                    break;
                // Keys from the removed mode are ignored with a warning; they also appear in
                // ObsoleteKeys so the next save drops them.
                case "paperstartingbalance" or "paperslippagepips":
                    warnings.Add($"la chiave 'run.{p.Name}' apparteneva alla modalità Paper, che non esiste più: ignorata (sparisce dal file al prossimo salvataggio).");
                    break;
                case "allowdemoauto":
                    warnings.Add("la chiave 'run.allowDemoAuto' appartiene a una versione precedente ed è stata ignorata: in Demo il bot opera da solo.");
                    break;
                default:
                    warnings.Add($"chiave sconosciuta 'run.{p.Name}'");
                    break;
            }
        }
    }

    /// <summary>
    /// Reads display settings; the time-zone string is checked later by ResolveTimeZone in Load,
    /// not here.
    /// </summary>
    private static void ReadUi(BotConfig config, JsonElement e, List<string> warnings)
    {
        var o = config.Ui;
        foreach (var p in Properties(e, "ui", warnings))
        {
            switch (p.Name.ToLowerInvariant())
            {
                case "timezone":
                    o.TimeZone = Str(p);
                    break;
                case "displaycurrency":
                    o.DisplayCurrency = Str(p);
                    break;
                case "theme":
                    o.Theme = Str(p);
                    break;
                case "navexpanded":
                    o.NavExpanded = Bool(p);
                    break;
                default:
                    warnings.Add($"chiave sconosciuta 'ui.{p.Name}'");
                    break;
            }
        }
    }

    /// <summary>
    /// Reads log settings; sizes and counts go through Int, so "10" and 10.4 both become 10.
    /// </summary>
    private static void ReadLogging(BotConfig config, JsonElement e, List<string> warnings)
    {
        var o = config.Logging;
        foreach (var p in Properties(e, "logging", warnings))
        {
            switch (p.Name.ToLowerInvariant())
            {
                case "level":
                    o.Level = Str(p);
                    break;
                case "console":
                    o.Console = Bool(p);
                    break;
                case "directory":
                    o.Directory = Str(p);
                    break;
                case "file":
                    o.File = Str(p);
                    break;
                case "maxfilesizemb":
                    o.MaxFileSizeMb = Int(p);
                    break;
                case "maxfiles":
                    o.MaxFiles = Int(p);
                    break;
                case "statuslines":
                    o.StatusLines = Int(p);
                    break;
                case "bufferedlines":
                    o.BufferedLines = Int(p);
                    break;
                // Any of these older keys triggers the same warning, which quotes the key's
                // original spelling.
                case "logmarketdata" or "decisionlog" or "tradejournal" or "executionlog":
                    warnings.Add($"la chiave 'logging.{p.Name}' appartiene a una versione precedente ed è stata ignorata: il ledger dei basket sta in data/ledger.");
                    break;
                default:
                    warnings.Add($"chiave sconosciuta 'logging.{p.Name}'");
                    break;
            }
        }
    }

    /// <summary>
    /// Only the telegram subsection is recognised; every other key under notifications is warned
    /// about and skipped.
    /// </summary>
    private static void ReadNotifications(BotConfig config, JsonElement e, List<string> warnings)
    {
        foreach (var p in Properties(e, "notifications", warnings))
        {
            // The subsection name is compared ignoring case; if its value is not an object,
            // Properties warns and yields nothing.
            if (!p.Name.Equals("telegram", StringComparison.OrdinalIgnoreCase))
            {
                warnings.Add($"chiave sconosciuta 'notifications.{p.Name}'");
                continue;
            }

            var o = config.Notifications.Telegram;
            foreach (var q in Properties(p.Value, "notifications.telegram", warnings))
            {
                switch (q.Name.ToLowerInvariant())
                {
                    case "enabled":
                        o.Enabled = Bool(q);
                        break;
                    case "chatid":
                        // Str turns a numeric id into text, e.g. 12345 becomes "12345", and the
                        // value is trimmed.
                        o.ChatId = Str(q).Trim();
                        break;
                    case "hourlystatus":
                        o.HourlyStatus = Bool(q);
                        break;
                    case "eventalerts":
                        o.EventAlerts = Bool(q);
                        break;
                    case "dailysummaryutchour":
                        o.DailySummaryUtcHour = Int(q);
                        break;
                    case "commands":
                        o.Commands = Bool(q);
                        break;
                    case "baseurl":
                        o.BaseUrl = Str(q);
                        break;
                    // As in the broker section, the token is refused from files and only warned
                    // about.
                    case "bottoken":
                        warnings.Add("la chiave 'notifications.telegram.botToken' in un file è ignorata: il token si inserisce da Impostazioni ▸ Notifiche Telegram e vive cifrato in secrets.enc");
                        break;
                    default:
                        warnings.Add($"chiave sconosciuta 'notifications.telegram.{q.Name}'");
                        break;
                }
            }
        }
    }

    /// <summary>
    /// An iterator: the warning for a non-object value is added only when the caller starts
    /// enumerating, which every caller does at once.
    /// </summary>
    private static IEnumerable<JsonProperty> Properties(JsonElement e, string section, List<string> warnings)
    {
        if (e.ValueKind != JsonValueKind.Object)
        {
            warnings.Add($"'{section}' deve essere un oggetto; ignorata");
            yield break;
        }
        // Underscore-prefixed keys are dropped here, so no section reader ever sees or warns about
        // them.
        foreach (var p in e.EnumerateObject())
            if (!p.Name.StartsWith("_", StringComparison.Ordinal))
                yield return p;
    }

    /// <summary>
    /// Reads leniently: a number becomes its invariant text (30 gives "30", 1.5 gives "1.5"), while
    /// true, false, null, objects and arrays all become an empty string without a warning.
    /// </summary>
    private static string Str(JsonProperty p) => p.Value.ValueKind switch
    {
        JsonValueKind.String => p.Value.GetString() ?? string.Empty,
        JsonValueKind.Number => p.Value.GetDouble().ToString(CultureInfo.InvariantCulture),
        _ => string.Empty,
    };

    /// <summary>
    /// Accepts numbers, invariant-culture numeric strings ("2.5" works, "2,5" does not) and
    /// booleans as 1 or 0; anything else throws and aborts Load.
    /// </summary>
    private static double Num(JsonProperty p) => p.Value.ValueKind switch
    {
        JsonValueKind.Number => p.Value.GetDouble(),
        JsonValueKind.String when double.TryParse(p.Value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) => n,
        JsonValueKind.True => 1,
        JsonValueKind.False => 0,
        _ => throw new InvalidOperationException($"'{p.Name}' deve essere un numero."),
    };

    /// <summary>
    /// Math.Round rounds halves to even by default, so 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    private static int Int(JsonProperty p) => (int)Math.Round(Num(p));

    /// <summary>
    /// Any non-zero number is true; a string is true only for the listed words after trimming and
    /// lowercasing, so "no", "off" or any other word reads as false; null, objects and arrays
    /// throw.
    /// </summary>
    private static bool Bool(JsonProperty p) => p.Value.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => p.Value.GetDouble() != 0,
        JsonValueKind.String => (p.Value.GetString() ?? string.Empty).Trim().ToLowerInvariant()
            is "true" or "1" or "yes" or "sì" or "si" or "on",
        _ => throw new InvalidOperationException($"'{p.Name}' deve essere vero o falso."),
    };

    /// <summary>
    /// Shared by Load and TryRead so both tolerate comments and trailing commas the same way.
    /// </summary>
    private static readonly JsonDocumentOptions ParseOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    /// <summary>Sezioni delle versioni precedenti, segnalate come tali invece che come sconosciute.</summary>
    private static readonly HashSet<string> LegacySections = new(StringComparer.OrdinalIgnoreCase)
    {
        "binance", "alpaca", "pairs", "ml", "ctrader", "engine", "strategy", "risk", "storage", "symbols",
    };

    /// <summary>Chiavi di configurazione storiche, da eliminare dal file al prossimo salvataggio.</summary>
    public static readonly IReadOnlyList<string> ObsoleteKeys =
    [
        "etoro.environment", "run.paperStartingBalance", "run.paperSlippagePips", "run._paper",
    ];

    /// <summary>Chiavi dei segreti: mai lette né scritte nei file di configurazione.</summary>
    public static readonly IReadOnlyList<string> SecretKeys =
    [
        "etoro.apiKey", "etoro.userKey", "notifications.telegram.botToken",
    ];

    /// <summary>Stato accumulato durante il parsing: serve a fondere modalità e conto a fine config.</summary>
    internal sealed class ParseState
    {
        /// <summary>
        /// Set only by ReadEtoro, and null while neither file has the environment key, which is the
        /// signal for MergeModeAndAccount to do nothing.
        /// </summary>
        public string? Environment { get; set; }
    }
}
