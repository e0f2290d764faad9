/*
 * Locates, seeds and loads the bot's settings, and keeps one shared, mutable configuration object
 * for the rest of the process to read. AppPaths.Load works in a fixed order. It resolves the
 * configuration folder and writes a default selvedex.json there if none exists. It hands the file
 * to ConfigLoader, then moves relative data, knowledge, reports and log folders under a data root
 * when one applies. Last, it seeds strategy.json at the path RunOptions resolves. All AppPaths
 * state is static (ConfigPath, Config, ConfigWarnings, SeedNote, the chosen folders), so
 * UseFolders only has an effect if it is called before Load. BotConfig groups the option blocks:
 * Validate checks and normalizes them, and CopyFrom pushes the hot-changeable values from a
 * freshly loaded copy into the live instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Selvedex.Core.Baskets;

namespace Selvedex.Engine.Configuration;

/// <summary>Where the bot keeps its files — its configuration folder and where the configuration was found.
///
/// <para>The configuration folder is, in order: the one given to <see cref="UseFolders"/>,
/// then <c>SELVEDEX_CONFIG_DIR</c>, then the <c>/config</c> volume in a container,
/// otherwise <c>Selvedex</c> under the user's documents.</para>
///
/// <para>When no <c>selvedex.json</c> stands in that folder a default one is written
/// there; when the strategy file is missing a starting one is written as well.</para></summary>
public static class AppPaths
{
    /// <summary>The configuration volume inside a container.</summary>
    public const string ContainerConfigDirectory = "/config";

    /// <summary>
    /// The data root used when the process is in a container and neither a data folder nor
    /// SELVEDEX_CONFIG_DIR was given; Load places relative data, knowledge, reports and log folders
    /// under it.
    /// </summary>
    public const string ContainerDataDirectory = "/data";

    /// <summary>The location of <c>selvedex.json</c> once <see cref="Load"/> has
    /// resolved it.</summary>
    public static string ConfigPath { get; private set; } = string.Empty;

    /// <summary>The configuration that <see cref="Load"/> resolved.
    /// ALWAYS non-null: before <see cref="Load"/> has run it is an empty
    /// <see cref="BotConfig"/>.</summary>
    public static BotConfig Config { get; private set; } = new();

    /// <summary>Parameters the loader could not place, for <c>app.log</c> and the bot's own first log line.</summary>
    public static IReadOnlyList<string> ConfigWarnings { get; private set; }
        = Array.Empty<string>();

    /// <summary>Non-empty note about the automatic seeding step(s) this session — the
    /// consoles come up first and then append it to the log they're already tailing.
    /// Two kinds of seed can land here, joined with <c> · </c>:
    ///   (a) the default <c>selvedex.json</c> was created because the folder had none
    ///       (see <see cref="ResolveConfigPath"/>).
    ///   (b) the starting <c>strategy.json</c> was created because the folder had none
    ///       (see <see cref="SeedStrategyFile"/>).</summary>
    public static string? SeedNote { get; private set; }

    /// <summary>True when this process is running inside a container (Docker / compose).
    /// Decided by the <c>SELVEDEX_IN_CONTAINER=1</c> marker, with the
    /// <c>/config</c>-volume test kept as a fallback for hosts that don't set it.</summary>
    public static bool InContainer
    {
        // Recomputed on every read with nothing cached, so a change to the environment or to the
        // /config folder changes the answer next time.
        get
        {
            var marker = Environment.GetEnvironmentVariable("SELVEDEX_IN_CONTAINER");
            // The marker is compared exactly: "1" and "true" count, while "TRUE" or "yes" fall
            // through to the folder test below.
            if (marker == "1" || marker == "true") return true;
            // Windows never takes the folder test, so there only the marker can say container; on
            // other systems any existing /config directory counts.
            return !OperatingSystem.IsWindows() && Directory.Exists(ContainerConfigDirectory);
        }
    }

    /// <summary>The configuration and data folders given to
    /// <see cref="UseFolders(string, string)"/>. <c>null</c> until then.</summary>
    private static (string Config, string Data)? _chosen;

    /// <summary>
    /// Sets the configuration and data folders before <see cref="Load"/> looks for
    /// anything. A later call replaces an earlier one. Neither folder may be blank.
    /// </summary>
    public static void UseFolders(string configDirectory, string dataDirectory)
    {
        // Both checks run before anything is stored, so a blank argument throws and leaves any
        // earlier choice in place.
        ArgumentException.ThrowIfNullOrWhiteSpace(configDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        // Both values are non-blank here, so once this has run Load always sees a data override
        // and relocates the relative folders.
        _chosen = (configDirectory, dataDirectory);
    }

    /// <summary>
    /// The folder where <c>selvedex.json</c> is expected, resolved without reading
    /// the file itself:
    /// <list type="number"><item>The folder given to <see cref="UseFolders"/>.</item>
    /// <item>Then <c>SELVEDEX_CONFIG_DIR</c> when non-blank.</item>
    /// <item>Then the <c>/config</c> volume inside a container.</item>
    /// <item>Otherwise <c>Selvedex</c> under <c>%MyDocuments%</c>.</item></list>
    /// </summary>
    public static string ConfigDirectory
    {
        // Each read walks the chain again, so the result can change between reads if UseFolders is
        // called or the environment changes; Load reads it more than once.
        get
        {
            // The folder set through UseFolders first.
            if (_chosen is { } chosen) return chosen.Config;
            // A blank env value (e.g. a container with the keys missing from a
            // .env that passes them empty) must not be mistaken for a choice.
            var bundled = Environment.GetEnvironmentVariable("SELVEDEX_CONFIG_DIR");
            // The value is trimmed before use, so "  /srv/cfg " yields "/srv/cfg".
            if (!string.IsNullOrWhiteSpace(bundled)) return bundled.Trim();
            // Checked only after the environment variable, so an explicit SELVEDEX_CONFIG_DIR
            // inside a container wins over the /config volume.
            if (InContainer) return ContainerConfigDirectory;

            // Last resort.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "Selvedex");
        }
    }

    /// <summary>
    /// Reads <c>selvedex.json</c> from <see cref="ConfigDirectory"/> (writing the
    /// default one first when it is missing), then writes the starting strategy file
    /// when none exists.
    ///
    /// <para>When a data folder was named (through <see cref="UseFolders"/> or
    /// <c>SELVEDEX_DATA_DIR</c>), or the bot runs in a container without an explicit
    /// <c>SELVEDEX_CONFIG_DIR</c> (then the <c>/data</c> volume), the relative data,
    /// knowledge, reports and log folders resolve under that data folder and
    /// <see cref="RunOptions.BaseDirectory"/> becomes the configuration folder.
    /// Absolute folders stand as they are.</para>
    /// </summary>
    public static BotConfig Load()
    {
        // This may write the default file first; an IO failure there propagates out of Load and
        // leaves ConfigPath, Config and ConfigWarnings as they were.
        ConfigPath = ResolveConfigPath();

        // If the loader throws, ConfigPath already points at the new file while Config and
        // ConfigWarnings keep their previous values.
        Config = ConfigLoader.Load(ConfigPath, out var warnings);
        ConfigWarnings = warnings;

        // A data folder given through UseFolders comes first, then SELVEDEX_DATA_DIR.
        var dataFromCommandLine = _chosen is { } chosen ? chosen.Data : null;

        // A blank SELVEDEX_DATA_DIR counts as absent in the test below, which uses
        // IsNullOrWhiteSpace rather than a null check.
        var dataOverride = dataFromCommandLine
                           ?? Environment.GetEnvironmentVariable("SELVEDEX_DATA_DIR");

        // A container that gave no explicit configuration directory keeps its data
        // on the /data volume.
        if (!string.IsNullOrWhiteSpace(dataOverride)
            || (InContainer
                && string.IsNullOrWhiteSpace(
                    Environment.GetEnvironmentVariable("SELVEDEX_CONFIG_DIR"))))
        {
            // Example: UseFolders("/srv/cfg", "/srv/data") gives dataRoot "/srv/data"; a container
            // with neither override gives "/data".
            string dataRoot = !string.IsNullOrWhiteSpace(dataOverride)
                ? dataOverride.Trim() : ContainerDataDirectory;
            // Relative paths that are not moved below, notably the strategy file, now resolve
            // against the configuration folder; otherwise they would resolve against the
            // executable's folder, which is BaseDirectory's default.
            Config.Run.BaseDirectory = ConfigDirectory;

            // Only relative folders move under the data folder; an absolute one stands.
            if (!Path.IsPathRooted(Config.Run.DataDirectory))
                Config.Run.DataDirectory = Path.Combine(dataRoot, Config.Run.DataDirectory);
            // Example with dataRoot "/srv/data": "knowledge" becomes "/srv/data/knowledge", while
            // "/var/kb" is kept as it is.
            if (!Path.IsPathRooted(Config.Run.KnowledgeDirectory))
                Config.Run.KnowledgeDirectory = Path.Combine(dataRoot, Config.Run.KnowledgeDirectory);
            // Once rooted here, these paths pass straight through RunOptions.Resolve, so
            // BaseDirectory no longer affects them.
            if (!Path.IsPathRooted(Config.Run.ReportsDirectory))
                Config.Run.ReportsDirectory = Path.Combine(dataRoot, Config.Run.ReportsDirectory);
            // Only the log folder is moved from the Logging block; the log file name is left
            // untouched.
            if (!Path.IsPathRooted(Config.Logging.Directory))
                Config.Logging.Directory = Path.Combine(dataRoot, Config.Logging.Directory);
        }

        // Runs after the relocation step because StrategyPath resolves against BaseDirectory;
        // seeding earlier would write the file beside the executable whenever BaseDirectory is
        // about to change. With no data override, the path still resolves against the executable's
        // folder.
        SeedStrategyFile(Config.Run.StrategyPath);
        // Returns the very instance stored in Config, so callers and AppPaths.Config share one
        // object that CopyFrom can later update in place.
        return Config;
    }

    /// <summary>
    /// Writes a starting <c>strategy.json</c> when none is present, so a first run
    /// has the five correlation baskets configured at the Moderate preset.
    /// The file is written to a temporary file and then moved into place; a failure
    /// is recorded in <see cref="SeedNote"/>.
    /// </summary>
    public static void SeedStrategyFile(string path)
    {
        // An existing file is never touched, whatever its content, so edits survive restarts; only
        // a missing file triggers the seed.
        if (File.Exists(path)) return;
        try
        {
            // GetFullPath matters for a bare name such as "strategy.json": it yields the working
            // directory instead of an empty directory name, which CreateDirectory would reject.
            Directory.CreateDirectory(Path.GetDirectoryName(
                Path.GetFullPath(path))!);

            // A raw string literal, so the JSON needs no escaping and is written exactly as it
            // stands as the starting strategy.
            const string seedJson = """
{
  "_comment": "Selvedex — strategia Correlation Baskets su eToro. Cinque basket di due coppie forex correlate: si entra quando il cross sintetico diverge (z-score), si esce quando converge o al take-profit di basket in pip; lo stop di basket è obbligatorio. Ogni chiave con '_' davanti è documentazione.",

  "_preset": "Conservative | Moderate | Aggressive. Fissa zIn, riskPerBasketPct, maxBaskets, tpPips, maxAdds, zStop. Si sceglie in Impostazioni ▸ Strategia e il bot lo applica subito ai basket nuovi: quelli già aperti tengono take-profit, perdita massima, zStop e aggiunte con cui sono entrati. Le chiavi omonime qui sotto, se presenti, sovrascrivono il preset.",
  "preset": "Moderate",

  "_signalMode": "ZScoreSynthetic (default, |z| >= zIn sul cross sintetico) oppure PipDivergence (fedele all'interfaccia Titany: divergenza in pip dall'ancora, dIn).",
  "signalMode": "ZScoreSynthetic",
  "_exitMode": "First = la prima fra TP in pip e rientro dello z; FixedPips = solo TP in pip lordi; ZReturn = solo |z| <= zOut.",
  "exitMode": "First",
  "_averagingMode": "Off | AddOnce | Grid. Off di fabbrica; AddOnce ammette una sola aggiunta per basket, Grid fino a maxAdds. Moltiplicatore di lotto sempre 1,0 (niente martingala).",
  "averagingMode": "Off",
  "tpMode": "Pips",
  "_sameCrossPolicy": "I basket 4 e 5 sono entrambi EURCAD: Exclusive = uno solo aperto per volta; Half = entrambi a metà size.",
  "sameCrossPolicy": "Exclusive",
  "preferDirectCross": false,

  "_indicatori": "Correlazione di Pearson rolling dei rendimenti M15 su window (ρ_W) e windowShort (ρ_20); z-score del cross sintetico su window; half-life OLS ricalcolata ogni halfLifeRecalcHours.",
  "window": 100,
  "windowShort": 20,
  "rhoMin": 0.60,
  "rhoShortMin": 0.40,
  "halfLifeMinBars": 4,
  "halfLifeMaxBars": 96,
  "halfLifeRecalcHours": 4,
  "atrPeriod": 14,
  "ewmaSpan": 100,
  "trendPeriod": 14,

  "zOut": 0.25,
  "dIn": 15,
  "anchorBars": 32,
  "gridStepZ": 0.75,
  "lotMultiplier": 1.0,

  "_uscite": "Stop di basket: |z| >= zStop, oppure perdita netta >= maxLossPerBasketPct dell'equity, oppure |ρ_20| < rhoBreak per rhoBreakBars barre, oppure maxHoldingBars barre (96 = 24 h).",
  "maxLossPerBasketPct": 1.5,
  "rhoBreak": 0.20,
  "rhoBreakBars": 8,
  "maxHoldingBars": 96,
  "tpAtrMultiple": 1.0,

  "_costGate": "Costo = spread_A + spread_B (in pip-equivalenti di A) + markup e commissioni dell'API + overnight stimato per maxHoldingBars. Entrata solo se TP >= costMultiple × costo e ogni spread <= spreadMedianMultiple × la sua mediana delle ultime 24 h; spread oltre spreadAnomalyMultiple × mediana = chiusura forzata.",
  "costMultiple": 3,
  "spreadMedianMultiple": 2,
  "spreadAnomalyMultiple": 3,
  "slippagePipsPerLeg": 0.3,
  "overnightPipsPerDay": 0.3,

  "_calendario": "Nessuna entrata nei blackoutBeforeMin minuti prima e blackoutAfterMin dopo un evento ad alto impatto sulle valute del basket; niente entrate dal venerdì fridayCutoffUtcHour UTC alla riapertura né nei primi openDelayMinutes dopo l'apertura settimanale; sessions = fasce orarie UTC ammesse (vuoto = sempre).",
  "blackoutBeforeMin": 45,
  "blackoutAfterMin": 30,
  "fridayCutoffUtcHour": 20,
  "openDelayMinutes": 30,
  "sessions": [],

  "_sizing": "Lotto B = lotto A × (ATR_A × pipValue_A) / (ATR_B × pipValue_B); lotto A tale che la perdita allo stop valga riskPerBasketPct dell'equity; leva effettiva <= maxEffectiveLeverage sul nozionale complessivo; orderLeverage è la leva dichiarata a eToro per ogni gamba (1, 2, 5, 10, 20, 30).",
  "maxEffectiveLeverage": 10,
  "orderLeverage": 10,
  "_volScale": "zIn effettivo = zIn × clamp(σ_prevista / σ_media_30g, volScaleMin, volScaleMax).",
  "volScaleMin": 0.8,
  "volScaleMax": 1.5,
  "volAverageDays": 30,
  "mlMinProbability": 0.55,

  "_sicurezza": "equityStopPct: perdita dal picco di equity (al netto dei movimenti di cassa) oltre la quale il bot chiude tutto e si blocca (reset manuale con motivazione). dailyLossPct: perdita giornaliera oltre la quale niente nuove entrate fino alle 00:00 UTC, anche se poi l'equity recupera.",
  "equityStopPct": 9,
  "dailyLossPct": 3,
  "legTimeoutSec": 5,
  "clockSkewMaxSeconds": 5,

  "_risk": "Margine (5.0, §10). La size di un basket è il minimo fra la size a rischio e quella a margine. maxMarginUsePct: margine totale impegnato dopo l'apertura, in % dell'equity. maxMarginPerBasketPct: margine delle due gambe di un basket, in % dell'equity. marginBufferPct: il disponibile deve superare il margine richiesto di questa percentuale prima di inviare A e, ricontrollato, prima di inviare B (altrimenti A viene richiusa). closeForeignOnKill: il kill-switch chiude anche le posizioni non aperte dal bot (Telegram /kill, file STOP); nel dialogo del kill-switch è solo la scelta di partenza della casella. marginCallBlockRatio / marginCallCloseRatio: sotto equity/margine usato = 1,5 niente entrate; sotto 1,2 si chiude il basket con il P&L peggiore.",
  "risk": {
    "maxMarginUsePct": 40,
    "maxMarginPerBasketPct": 12,
    "marginBufferPct": 25,
    "closeForeignOnKill": false,
    "marginCallBlockRatio": 1.5,
    "marginCallCloseRatio": 1.2
  },

  "_recovery": "Recupero dopo inattività (5.0, §6). Il bot scrive data/state/heartbeat.json ogni heartbeatSeconds; se all'avvio o fra due cicli passano più di thresholdMinutes (riavvio, sospensione del PC, aggiornamento, container fermo) blocca le entrate, risolve gli ordini senza esito, riconcilia, riscalda le serie con le barre perse e rivaluta ogni basket aperto come a una chiusura di barra ordinaria (chiudi o tieni; le orfane si chiudono, le esterne si riportano); scrive reports/recupero_<run_id>.csv e riapre le entrate dopo warmupMinutes di quotazioni. A mercato chiuso aspetta la riapertura.",
  "recovery": {
    "thresholdMinutes": 10,
    "warmupMinutes": 15,
    "heartbeatSeconds": 30
  },

  "_learning": "Apprendimento (ADR-0006). Di fabbrica tutto spento: restano il ledger, le tabelle di calibrazione, la previsione di volatilità e la logistica in ombra (p_ML nel ledger, mai un cancello). enabled = true riaccende il ciclo settimanale (weeklyCycle) e il challenger MLP (challenger) solo dopo il criterio di riattivazione di docs/ML_AND_LEARNING.md: almeno 300 basket chiusi in Demo e P&L netto forward >= 0 sulla pre-registrazione. Il bandit propone soltanto, non applica mai il preset.",
  "learning": {
    "enabled": false,
    "weeklyCycle": false,
    "challenger": false
  },

  "_baskets": "I cinque basket della specifica. Il cross sintetico e il verso delle gambe sono derivati dai codici delle valute, non configurati.",
  "baskets": [
    { "a": "EURUSD", "b": "USDCHF", "enabled": true, "note": "cross sintetico EURCHF" },
    { "a": "AUDUSD", "b": "USDCAD", "enabled": true, "note": "cross sintetico AUDCAD" },
    { "a": "NZDUSD", "b": "EURNZD", "enabled": true, "note": "cross sintetico EURUSD: replica EURUSD pagando due spread" },
    { "a": "USDCAD", "b": "EURUSD", "enabled": true, "note": "cross sintetico EURCAD (stessa esposizione del basket 5)" },
    { "a": "EURAUD", "b": "AUDCAD", "enabled": true, "note": "cross sintetico EURCAD (stessa esposizione del basket 4)" }
  ]
}
""";

            // Writing to a sibling .tmp and then moving it means a partly written file only ever
            // exists under the .tmp name; a leftover .tmp from an earlier failed attempt is simply
            // overwritten.
            var tmpPath = path + ".tmp";
            File.WriteAllText(tmpPath, seedJson);
            // With overwrite: true the move still succeeds if the target appeared after the
            // existence check above.
            File.Move(tmpPath, path, overwrite: true);

            // Appends to any note ResolveConfigPath left this session, joined with " · ", so both
            // seeds show up in one line.
            SeedNote = (SeedNote == null ? string.Empty : SeedNote + " · ")
                       + "strategy.json di fabbrica creato in " + path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failure assigns rather than appends, so it replaces any earlier note. Only IO and
            // permission errors are caught; anything else propagates out of Load.
            SeedNote = "impossibile creare " + path + ": " + ex.Message;
        }
    }

    /// <summary>Picks the configuration file this process should read. If
    /// it doesn't exist yet (the host mounted an empty folder, or a
    /// first run wrote nothing), the first-run default is written there
    /// and the reason recorded in <see cref="SeedNote"/> — the consoles come up first
    /// and then append it to the log they are already tailing.</summary>
    private static string ResolveConfigPath()
    {
        // Read once into a local because ConfigDirectory is recomputed on each access.
        var dir  = ConfigDirectory;
        var path = Path.Combine(dir, "selvedex.json");
        // An existing file is returned as it is; only a missing one gets the default written.
        if (File.Exists(path)) return path;

        // No configuration yet: write the first-run default, via a temporary file
        // moved into place.
        Directory.CreateDirectory(dir);
        // Unlike the strategy seed, nothing in this method is caught: a folder that cannot be
        // created or written makes Load throw before any configuration is read.
        const string seedJson = """
{
  "_commento": "Configurazione di Selvedex — Correlation Baskets su eToro (CFD forex). Si modifica da Impostazioni nell'interfaccia web, che applica subito tutto quello che può (quando serve riavvia il motore da sé, senza chiudere i basket). Le chiavi con il prefisso _ sono documentazione e vengono ignorate. I parametri della strategia (basket, preset, soglie, rischio) stanno in strategy.json accanto a questo file. Le chiavi eToro e il token Telegram non stanno qui: si inseriscono da Impostazioni e vivono cifrati in secrets.enc con la password dell'interfaccia.",

  "etoro": {
    "_note": "eToro Public API. Il conto segue run.executionMode: Demo = conto demo, Live = conto reale; chiavi e rotte dei due conti sono diverse e il conto attivo è sempre visibile nell'interfaccia.",
    "baseUrl": "https://public-api.etoro.com",
    "_requestTimeoutSeconds": "Oltre questo tempo una richiesta HTTP a eToro viene abbandonata (e, se era una lettura, ritentata).",
    "requestTimeoutSeconds": 20,
    "_fillTimeoutSeconds": "Quanto attendere l'esito di un ordine (eToro lo lavora in modo asincrono) prima di trattarlo come non confermato e riconciliare. È anche il timeout della seconda gamba (leg-risk).",
    "fillTimeoutSeconds": 5
  },

  "run": {
    "_executionMode": "Demo = conto demo di eToro: ordini veri, denaro virtuale, il bot apre e chiude da solo. Live = conto reale: richiede allowLive = true e la frase CONFERMO LIVE scritta nell'interfaccia a ogni avvio; in Live il motore non parte mai da solo. Il cambio di conto è rifiutato finché ci sono basket aperti o ordini in sospeso. Nessuna modalità chiede l'approvazione dei singoli ordini (decisione D-20).",
    "executionMode": "Demo",
    "allowLive": false,
    "_autostart": "true = all'avvio del container il motore parte da solo (mai in Live, che aspetta AVVIA con la frase). false = il motore parte solo con AVVIA.",
    "autostart": true,
    "_pollSeconds": "Secondi fra due letture delle quotazioni (una richiesta per tutti gli strumenti). 3 s = 20 richieste al minuto su una quota di 120: resta spazio per candele e costi.",
    "pollSeconds": 3,
    "_statusSeconds": "Ogni quanti secondi il bot scrive una riga di stato nel log (e sulla console).",
    "statusSeconds": 60,
    "_closeOnShutdown": "true = fermare il bot chiude i basket aperti a mercato. false = restano sul conto con gli stop nativi sul server, senza nessuno che applichi il take-profit o lo stop di basket finché il bot non riparte. Un riavvio automatico dopo un cambio delle impostazioni non chiude mai niente.",
    "closeOnShutdown": false,
    "strategyFile": "strategy.json",
    "_cartelle": "Relative alla cartella di questo file: data (mercato, calendario, notizie, ledger, modelli), knowledge (calibrazione, proposte, registri), reports. Nel container stanno in /data.",
    "dataDirectory": "data",
    "knowledgeDirectory": "knowledge",
    "reportsDirectory": "reports"
  },

  "ui": {
    "_timeZone": "Fuso degli orari scritti dal server (righe di attività, riga di stato): 'computer' = quello del sistema; 'UTC'; oppure un id IANA (es. 'Europe/Rome'). Gli orologi dell'interfaccia usano il fuso del browser; il file di log porta l'offset e il ledger è in UTC.",
    "timeZone": "computer",
    "_displayCurrency": "Valuta in cui l'interfaccia mostra gli importi (USD, EUR, GBP, CHF, JPY, AUD, CAD, NZD). I tassi vengono dalle quotazioni eToro già in polling; ledger e decisioni restano in USD.",
    "displayCurrency": "USD",
    "_theme": "dark oppure light.",
    "theme": "dark",
    "_navExpanded": "Se la barra di navigazione a sinistra parte aperta (etichette estese) o chiusa (solo icone).",
    "navExpanded": true
  },

  "logging": {
    "_level": "trace, debug, info, warn, error, none. 'info' basta: ogni rifiuto che impedisce un ordine viene scritto a questo livello o sopra, con il basket e il motivo esatto.",
    "level": "info",
    "console": false,
    "_directory": "Cartella dei log, relativa a questo file se non è assoluta.",
    "directory": "logs",
    "file": "selvedex.log",
    "_rotazione": "Superata maxFileSizeMb il file viene ruotato (selvedex.1.log, selvedex.2.log…) e ne restano maxFiles.",
    "maxFileSizeMb": 32,
    "maxFiles": 10,
    "_righe": "statusLines = righe della striscia di attività nella dashboard; bufferedLines = righe tenute in memoria dalla pagina Log (il file su disco resta completo).",
    "statusLines": 200,
    "bufferedLines": 5000
  },

  "notifications": {
    "_telegram": "Notifiche e comandi su Telegram. Il token del bot si inserisce da Impostazioni ▸ Notifiche Telegram e vive cifrato in secrets.enc, mai in questo file; chatId è la sola chat che riceve i messaggi e può dare comandi. hourlyStatus = stato allo scoccare di ogni ora UTC; eventAlerts = aperture, chiusure, ordini risolti, kill-switch, recupero, errori; dailySummaryUtcHour = ora UTC del riepilogo giornaliero (negativo = spento); commands = risposte ai comandi /stato, /posizioni, /storico, /pausa, /riprendi, /chiudi, /kill CONFERMO, /reset dalla sola chat autorizzata.",
    "telegram": {
      "enabled": false,
      "chatId": "",
      "hourlyStatus": true,
      "eventAlerts": true,
      "dailySummaryUtcHour": 21,
      "commands": true
    }
  }
}
""";
        // Same temporary-file-then-move step as the strategy seed, so selvedex.json is never seen
        // half written under its own name.
        var staged = path + ".tmp";
        File.WriteAllText(staged, seedJson);
        File.Move(staged, path, overwrite: true);
        // Assigned, not appended: within Load this is the first seed step, and the strategy seed
        // that follows appends to it.
        SeedNote = "nessuna configurazione trovata: creata quella di fabbrica in " + path;
        // Returned only after the file has just been written, so ConfigLoader receives a file that
        // exists.
        return path;
    }
}

/// <summary>The words asked before letting a live (real-account) engine run,
/// shared so "CONFERMO LIVE" means the same thing wherever a live engine is
/// asked to run.</summary>
public static class LiveConfirmation
{
    /// <summary>
    /// The exact text, in upper case with one space; IsConfirmed does not fold case when comparing
    /// against it.
    /// </summary>
    public const string Phrase = "CONFERMO LIVE";

    /// <summary>
    /// Null gives false, because null == Phrase is false. Surrounding whitespace is trimmed, so "
    /// CONFERMO LIVE " passes while "confermo live" fails, since string == is an ordinal
    /// comparison.
    /// </summary>
    public static bool IsConfirmed(string? text) => text?.Trim() == Phrase;
}

/// <summary>
/// The whole settings object, one block per section of selvedex.json. Each block is created by its
/// initializer, so a section absent from the file still leaves a usable default block. Validate
/// checks the blocks in a set order, and CopyFrom updates a live instance in place.
/// </summary>
public sealed class BotConfig
{
    /// <summary>
    /// Environment in this block is not taken from the file as-is: Validate and CopyFrom both
    /// overwrite it from the execution mode.
    /// </summary>
    public Selvedex.Etoro.EtoroOptions   Etoro   { get; set; } = new();
        /// <summary>
        /// Load's relocation step edits this block's folder values in place after ConfigLoader
        /// returns.
        /// </summary>
        public RunOptions              Run      { get; set; } = new();
        public UiOptions               Ui       { get; set; } = new();
        /// <summary>
        /// Load may rewrite Directory here to a path under the data root.
        /// </summary>
        public LoggingOptions          Logging  { get; set; } = new();
        public NotificationsOptions    Notifications { get; set; } = new();

        /// <summary>Validates every block, aligning the eToro environment with the
        /// execution mode, and returns this instance.</summary>
        public BotConfig Validate()
        {
            // Runs first so Run.Mode below reads the canonical text; if it throws, no later block
            // is checked or changed.
            Run.Validate();
            // Set before Etoro.Validate so that check sees the environment matching the mode: a
            // live mode gives "real", any other gives "demo".
            Etoro.Environment = Run.Mode.IsLive() ? "real" : "demo";
            Etoro.Validate();
            Ui.Validate();
            Logging.Validate();
            Notifications.Validate();
            // Returning this lets a caller chain Validate onto a freshly loaded configuration.
            return this;
        }

        /// <summary>Copies the values that can change while the bot runs from
        /// <paramref name="fresh"/> into this INSTANCE, so holders that captured
        /// this instance see them without a restart: the execution mode and run
        /// timings, the eToro timeouts, the presentation block, the log levels and
        /// sizes and the Telegram settings. The strategy always comes from its own
        /// file.</summary>
        public void CopyFrom(BotConfig fresh)
        {
            // A null argument throws before anything is copied, so the live instance is not left
            // half updated by it.
            ArgumentNullException.ThrowIfNull(fresh);
            // Copying onto itself changes nothing.
            if (ReferenceEquals(fresh, this)) return;

            // Only these Run values are copied; the folders, StrategyFile and BaseDirectory keep
            // what Load set, so changing folders takes a new Load.
            Run.ExecutionMode  = fresh.Run.ExecutionMode;
            Run.AllowLive      = fresh.Run.AllowLive;
            Run.Autostart      = fresh.Run.Autostart;
            Run.PollSeconds    = fresh.Run.PollSeconds;
            Run.StatusSeconds  = fresh.Run.StatusSeconds;
            Run.CloseOnShutdown = fresh.Run.CloseOnShutdown;

            // Keep Etoro.Environment consistent with ExecutionMode (Live
            // execution rides the real API environment).
            Etoro.Environment       = fresh.Run.Mode.IsLive() ? "real" : "demo";
            Etoro.RequestTimeoutSeconds = fresh.Etoro.RequestTimeoutSeconds;
            Etoro.FillTimeoutSeconds    = fresh.Etoro.FillTimeoutSeconds;

            // Copied as they stand in fresh; an unknown zone is only turned into the system zone,
            // with a warning, when ResolveTimeZone is next called.
            Ui.TimeZone        = fresh.Ui.TimeZone;
            Ui.DisplayCurrency = fresh.Ui.DisplayCurrency;
            Ui.Theme           = fresh.Ui.Theme;
            Ui.NavExpanded     = fresh.Ui.NavExpanded;
            // Level, rotation sizes and line counts are copied; the log folder, file name and
            // console switch keep their loaded values.
            Logging.Level         = fresh.Logging.Level;
            Logging.MaxFileSizeMb = fresh.Logging.MaxFileSizeMb;
            Logging.MaxFiles      = fresh.Logging.MaxFiles;
            Logging.StatusLines   = fresh.Logging.StatusLines;
            Logging.BufferedLines = fresh.Logging.BufferedLines;
            // The existing Telegram object is kept and its fields overwritten, so anything holding
            // this TelegramOptions instance sees the change; its BaseUrl is not copied.
            var tg = Notifications.Telegram;  var freshTg = fresh.Notifications.Telegram;
            tg.Enabled       = freshTg.Enabled;
            tg.ChatId        = freshTg.ChatId;
            tg.HourlyStatus  = freshTg.HourlyStatus;
            tg.EventAlerts   = freshTg.EventAlerts;
            tg.DailySummaryUtcHour = freshTg.DailySummaryUtcHour;
            tg.Commands      = freshTg.Commands;
        }
}

/// <summary>
/// Holds only the Telegram block; Validate enforces its summary hour and base URL.
/// </summary>
public sealed class NotificationsOptions
{
    public Selvedex.Core.Notifications.TelegramOptions Telegram { get; set; } = new();

    public void Validate()
    {
        // Only the upper bound is checked: 0 to 23 picks an hour, any negative value passes and,
        // per the message, turns the summary off, and 24 throws.
        if (Telegram.DailySummaryUtcHour > 23)
            throw new System.InvalidOperationException(
                "notifications.telegram.dailySummaryUtcHour deve essere fra 0 e 23 (negativo = disattivato).");
        // TryCreate fails on null, empty or relative text, and an absolute http URL fails the
        // scheme test, so both cases throw the same error.
        if (!System.Uri.TryCreate(Telegram.BaseUrl, System.UriKind.Absolute, out var telegramUrl)
            || telegramUrl.Scheme != System.Uri.UriSchemeHttps)
            throw new System.InvalidOperationException(
                "notifications.telegram.baseUrl deve essere un URL https assoluto.");
    }
}

/// <summary>
/// The property defaults equal the run values in the first-run selvedex.json.
/// </summary>
public sealed class RunOptions
{
    /// <summary>
    /// Free text from the file; Mode gives its typed form, and Validate rewrites it to the enum's
    /// canonical name.
    /// </summary>
    public string ExecutionMode  { get; set; } = "Demo";
    public bool   AllowLive      { get; set; }
    public bool   Autostart      { get; set; } = true;
    /// <summary>
    /// Validate accepts 2 through 30 inclusive.
    /// </summary>
    public int    PollSeconds    { get; set; } = 3;
    /// <summary>
    /// Validate accepts 10 through 3600 inclusive.
    /// </summary>
    public int    StatusSeconds  { get; set; } = 60;
    public bool   CloseOnShutdown { get; set; }
    /// <summary>
    /// Resolved against BaseDirectory by StrategyPath; Load never moves it under the data folder.
    /// </summary>
    public string StrategyFile { get; set; } = "strategy.json";
    public string DataDirectory { get; set; } = "data";
    public string KnowledgeDirectory { get; set; } = "knowledge";
    public string ReportsDirectory { get; set; } = "reports";
    /// <summary>Empty = the feeds' own hosts. Otherwise every context feed is asked of this
    /// address instead, as {feedsBaseUrl}/{host}{path}{query} of its usual URL (a local stand-in).</summary>
    public string FeedsBaseUrl { get; set; } = string.Empty;
    /// <summary>The folder relative paths resolve against: the executable's folder
    /// unless <see cref="AppPaths.Load"/> sets it to the configuration folder.</summary>
    public string BaseDirectory { get; set; } = AppContext.BaseDirectory;

    /// <summary>The typed form of <see cref="ExecutionMode"/>, the text the settings
    /// file and the interface carry. Unreadable text cannot start a session either —
    /// <see cref="Validate"/> refuses to, so the callers of a validated configuration
    /// get <see cref="Selvedex.Core.Baskets.ExecutionMode.Demo"/> in the one case the
    /// text resolves to nothing.</summary>
    public Selvedex.Core.Baskets.ExecutionMode Mode =>
        Selvedex.Core.Baskets.ExecutionModeExtensions.TryParse(ExecutionMode, out var parsed)
            ? parsed : Selvedex.Core.Baskets.ExecutionMode.Demo;

    /// <summary>
    /// Example with BaseDirectory "/config": "strategy.json" becomes "/config/strategy.json", while
    /// an absolute path is returned unchanged.
    /// </summary>
    public string Resolve(string relativeOrAbsolute) =>
        Path.IsPathRooted(relativeOrAbsolute)
            ? relativeOrAbsolute
            : Path.Combine(BaseDirectory, relativeOrAbsolute);

    /// <summary>
    /// These read BaseDirectory and the folder names on every access, so they reflect any later
    /// change to either.
    /// </summary>
    public string StrategyPath         => Resolve(StrategyFile);
    public string DataPath             => Resolve(DataDirectory);
    public string KnowledgePath        => Resolve(KnowledgeDirectory);
    public string ReportsPath          => Resolve(ReportsDirectory);

    /// <summary>Checks what the file may say, and refuses what would make the bot
    /// misbehave at run time rather than at startup — run by
    /// <see cref="BotConfig.Validate"/>.</summary>
    public void Validate()
    {
        // Unparsable text throws here, even though Mode on its own would read it as Demo.
        if (!Selvedex.Core.Baskets.ExecutionModeExtensions.TryParse(
                ExecutionMode, out var parsedMode))
            throw new System.InvalidOperationException(
                "run.executionMode deve essere Demo oppure Live.");
        // Backtest is refused even though it parses, so it can never reach the running bot through
        // the file.
        if (parsedMode == Selvedex.Core.Baskets.ExecutionMode.Backtest)
            throw new System.InvalidOperationException(
                "run.executionMode 'Backtest' non è una modalità del bot: il backtest si lancia dallo strumento di ricerca.");
        // Checked before the rewrite below and on the parsed mode; a live mode with AllowLive
        // false throws whatever phrase is later typed.
        if (parsedMode.IsLive() && !AllowLive)
            throw new System.InvalidOperationException(
                "la modalità Live richiede «Consenti il conto reale» (run.allowLive = true) e la frase CONFERMO LIVE a ogni avvio.");
        // The mode is rewritten to its canonical text.
        ExecutionMode = parsedMode.ToString();
        // Inclusive ends: 2 and 30 pass, while 1 and 31 throw.
        if (PollSeconds is < 2 or > 30)
            throw new System.InvalidOperationException(
                "run.pollSeconds deve essere fra 2 e 30.");
        // Inclusive ends: 10 and 3600 pass, while 9 and 3601 throw.
        if (StatusSeconds is < 10 or > 3600)
            throw new System.InvalidOperationException(
                "run.statusSeconds deve essere fra 10 e 3600.");
        // Empty keeps the feeds' own hosts; anything else must be an absolute http(s) address.
        if (FeedsBaseUrl.Length > 0
            && (!System.Uri.TryCreate(FeedsBaseUrl, System.UriKind.Absolute, out var feedsUrl)
                || (feedsUrl.Scheme != System.Uri.UriSchemeHttps && feedsUrl.Scheme != System.Uri.UriSchemeHttp)))
            throw new System.InvalidOperationException(
                "run.feedsBaseUrl deve essere vuoto oppure un URL http o https assoluto.");
    }
}

/// <summary>
/// Time zone, display currency, theme and navigation bar — nothing here touches the
/// bot's operation, only how things are shown, and all of it is copied hot
/// (<see cref="BotConfig.CopyFrom"/>).
///
/// <para>The time zone is the one the server's own lines (activity lines, the
/// status line) are written in; the log and the ledger stay unambiguous regardless,
/// as the log carries its offset and the ledger is in UTC.</para>
/// </summary>
public sealed class UiOptions
{
    /// <summary>The system's own zone.</summary>
    public const string ComputerZone = "computer";

    /// <summary>Display currencies the interface offers.</summary>
    public static readonly string[] Currencies =
        ["USD", "EUR", "GBP", "CHF", "JPY", "AUD", "CAD", "NZD"];

    /// <summary><c>"computer"</c>, <c>"UTC"</c>, <c>"local"</c> or an IANA id such as
    /// <c>"Europe/Rome"</c>. <c>"local"</c> is accepted and means the same as
    /// <c>"computer"</c>.</summary>
    public string TimeZone { get; set; } = ComputerZone;

    /// <summary>Currency the interface shows amounts in; one of <see cref="Currencies"/>.</summary>
    public string DisplayCurrency { get; set; } = "USD";

    /// <summary><c>"dark"</c> or <c>"light"</c>.</summary>
    public string Theme { get; set; } = "dark";

    /// <summary>Whether the navigation bar starts expanded (labels) rather than
    /// collapsed to its icons.</summary>
    public bool NavExpanded { get; set; } = true;

    /// <summary>The zone named by <see cref="TimeZone"/>, or why it could not be used.
    /// An unknown value resolves to the system's zone, with the reason returned in
    /// <paramref name="warning"/> — nothing is rewritten on disk.</summary>
    public System.TimeZoneInfo ResolveTimeZone(out string? warning)
    {
        // Cleared first, so every path that finds a zone returns with no warning.
        warning = null;
        // Null is treated as empty, which then means the system zone.
        var id = (TimeZone ?? string.Empty).Trim();
        // The three system-zone spellings are compared ignoring case, so "Computer" and "LOCAL"
        // both give the local zone.
        if (id.Length == 0 || id.Equals(ComputerZone, System.StringComparison.OrdinalIgnoreCase) ||
            id.Equals("local", System.StringComparison.OrdinalIgnoreCase))
            return System.TimeZoneInfo.Local;
        // "UTC" in any case maps straight to TimeZoneInfo.Utc, without a lookup by id.
        if (id.Equals("utc", System.StringComparison.OrdinalIgnoreCase))
            return System.TimeZoneInfo.Utc;
        // Any other text goes to the platform's zone lookup, so whether an IANA id such as
        // "Europe/Rome" is found depends on the zone data on the host.
        try
        { return System.TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch (System.Exception e) when (e is System.TimeZoneNotFoundException or System.InvalidTimeZoneException)
        {
            // The warning names the fallback zone's id, so a log reader sees which zone is
            // actually in use.
            warning = $"ui.timeZone '{id}' non è un fuso orario conosciuto: uso quello del computer ({System.TimeZoneInfo.Local.Id})";
            return System.TimeZoneInfo.Local;
        }
    }

    /// <summary>
    /// Normalizes values in place before checking them, so after it returns DisplayCurrency is
    /// upper case and Theme is lower case.
    /// </summary>
    public void Validate()
    {
        // Only null is replaced; other text, including an unknown zone, is not checked here and is
        // dealt with when ResolveTimeZone runs.
        TimeZone ??= ComputerZone;  // A file with no "timeZone" key: the system's own zone.
        // Example: " eur " becomes "EUR" and passes, null becomes "USD", and "XYZ" is rejected
        // below.
        DisplayCurrency = (DisplayCurrency ?? "USD").Trim().ToUpperInvariant();
        // IndexOf compares strings ordinally and case-sensitively, which is why the value is
        // upper-cased first.
        if (System.Array.IndexOf(Currencies, DisplayCurrency) < 0)
            throw new System.InvalidOperationException(
                "ui.displayCurrency deve essere una fra " + string.Join(", ", Currencies) + ".");
        // Example: "Light " becomes "light" and passes, null becomes "dark", and anything else
        // throws below.
        Theme = (Theme ?? "dark").Trim().ToLowerInvariant();
        if (Theme is not ("dark" or "light"))
            throw new System.InvalidOperationException(
                "ui.theme deve essere dark oppure light.");
    }
}
