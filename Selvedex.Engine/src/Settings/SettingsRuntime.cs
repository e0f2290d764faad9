/*
 * Backs a settings panel for the trading engine. It builds a JSON summary of the configuration and
 * strategy fields, applies panel edits under one shared semaphore, and then has the running engine
 * reread the saved values, restarts it, or leaves them for the next start. Broker keys and the
 * chat-bot token are first checked against the remote service outside the semaphore, and only then
 * stored through the secret store inside it. Every change that lands goes through Changed, which
 * raises the version and marks the Settings and System sections for refresh. Starting on the live
 * account, or restarting on it, always needs the confirmation phrase.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Selvedex.Core.Baskets;
using Selvedex.Core.Broker;
using Selvedex.Core.Notifications;
using Selvedex.Engine.Baskets;
using Selvedex.Engine.Configuration;
using Selvedex.Engine.Logging;
using Selvedex.Etoro;

namespace Selvedex.Engine.Settings;

/// <summary>
/// Modulo Impostazioni: catalogo dei campi, lettura e scrittura del file di configurazione
/// e di quello di strategia, segreti cifrati, riavvio supervisionato del motore e
/// registro dei cambi.
/// </summary>
/// <remarks>
/// I segreti prima vengono verificati col provider eToro user-info e solo dopo cifrati e
/// salvati; se il controllo non raggiunge eToro i valori precedenti restano intatti. Le
/// chiavi compaiono nei log solo mascherate. La verifica delle chiavi, il notificatore
/// Telegram e il ricaricamento dello storico passano per <see cref="SettingsHooks"/>.
/// </remarks>
public sealed partial class SettingsRuntime
{
    /// <summary>Attesa massima per far applicare un valore live al motore in avvio.</summary>
    private static readonly TimeSpan EngineApplyWait = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Rifiuto, in modalità dimostrativa <c>--sample</c>, di un'operazione che scriverebbe
    /// impostazioni o segreti.
    /// </summary>
    public const string SampleRefusal =
        "modalità dimostrativa (--sample): le impostazioni e i segreti non vengono salvati";

    /// <summary>Strategia di fabbrica mostrata dalla modalità dimostrativa.</summary>
    private const string SampleStrategyJson = """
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

    /// <summary>Serializza salvataggio e applicazione: niente due variazioni intrecciate.</summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>Gli hook dei processi ospitanti; mai null dopo il costruttore.</summary>
    private readonly SettingsHooks _hooks;

    /// <summary>Versione delle modifiche applicate.</summary>
    private long _version = 1;

    /// <summary>
    /// Esito dell'importazione della configurazione, impostato dal proprietario: il
    /// modulo ne mostra le voci ignorate e la nota.
    /// </summary>
    public ImportOutcome Import { get; set; } = ImportOutcome.Nothing;

    /// <summary>
    /// Come è stata fornita la password dei segreti; il pannello lo mostra.
    /// </summary>
    public string PasswordSource { get; set; } = "none";

    /// <summary>Crea il modulo sulla configurazione e sul deposito dei segreti del proprietario.</summary>
    public SettingsRuntime(
        BotConfig config, string configPath, SecretStore secrets,
        BotSupervisor supervisor, SettingsHooks? hooks = null)
    {
        // Null arguments fail at construction, so later members use Config, Secrets and Supervisor
        // without null checks. A missing hooks object becomes a default one, and the methods below
        // test each hook for null before calling it.
        Config = config ?? throw new ArgumentNullException(nameof(config));
        // A blank path is rejected as well as null, because the path is later loaded, restored and
        // used to find the folder that holds the legacy state owner.
        ArgumentException.ThrowIfNullOrWhiteSpace(configPath);
        ConfigPath = configPath;
        Secrets = secrets ?? throw new ArgumentNullException(nameof(secrets));
        Supervisor = supervisor ?? throw new ArgumentNullException(nameof(supervisor));
        _hooks = hooks ?? new SettingsHooks();
        // The cache is created from the strategy path in the configuration given here. Describe
        // reports its Path, and the supervisor reads the strategy through its Current method.
        Strategy = new StrategyCache(config.Run.StrategyPath);
        // Cablaggi automatici del supervisore: hook già impostati hanno la precedenza e
        // non sono sovrascritti.
        Supervisor.StrategyProvider ??= Strategy.Current;
        // The lambda reads the store state and the import's ignored entries on every call, so a
        // later assignment of Import shows up in the host status without rewiring.
        Supervisor.HostStatusProvider ??= () => new HostStatus(Secrets.StateName, Import.Ignored);
    }

    /// <summary>Configurazione viva del motore e del monitor.</summary>
    public BotConfig Config { get; }

    /// <summary>Percorso del file di configurazione generale.</summary>
    public string ConfigPath { get; }

    /// <summary>Cache del file di strategia.</summary>
    public StrategyCache Strategy { get; }

    /// <summary>Deposito dei segreti (a riposo cifrato).</summary>
    public SecretStore Secrets { get; }

    /// <summary>Supervisore del motore.</summary>
    public BotSupervisor Supervisor { get; }

    /// <summary>Versione corrente delle impostazioni, per la cache del client.</summary>
    public long Version => Interlocked.Read(ref _version);

    /// <summary>Registra una modifica applicata: nuova versione, sezioni segnate da aggiornare.</summary>
    private void Changed()
    {
        // Interlocked keeps the 64-bit counter consistent with Version, which reads it without
        // taking the semaphore.
        Interlocked.Increment(ref _version);
        // Both sections are bumped on every change, so clients caching either one reload it. The
        // Learning section is bumped separately, only for strategy paths, in RefreshMemoryAsync.
        Supervisor.Versions.Bump(Section.Settings);
        Supervisor.Versions.Bump(Section.System);
    }
    /// <summary>
    /// Sintesi del modulo con la configurazione, la strategia e lo stato del motore correnti.
    /// </summary>
    public string Describe()
    {
        // The catalogue is built from the file on disk rather than from memory, so the panel shows
        // what is actually saved even when the reload after a save failed. An unreadable file
        // falls back to the in-memory copy.
        IReadOnlyList<SettingGroup> groups = SettingsCatalogue.Build(
            ConfigFromFileOrMemory(), Strategy.Current());
        // The account label comes from the configured run mode, while the running flag comes from
        // the supervisor, so the two can differ between saves and starts.
        return Describe(
            ConfigPath, Strategy.Path, Version, Supervisor.State,
            Config.Run.Mode.Account(), Supervisor.IsRunning, groups, DescribeSecrets());
    }

    /// <summary>
    /// Sintesi del modulo per la modalità dimostrativa <c>--sample</c>: i valori di
    /// fabbrica sullo stesso catalogo del modulo reale, senza leggere né scrivere file.
    /// </summary>
    public static string DescribeSample(
        SecretsSummary secrets, BotState state, string account, long version)
    {
        // The summary is dereferenced by the shared writer, so a null is rejected here with an
        // argument exception rather than failing halfway through the JSON.
        ArgumentNullException.ThrowIfNull(secrets);
        // Strategia dimostrativa di fabbrica; gli avvisi del parser si ignorano.
        IReadOnlyList<SettingGroup> groups = SettingsCatalogue.Build(
            ConfigDefaults.Parse(),
            BasketStrategyConfig.ParseText(SampleStrategyJson, out List<string> _));
        // The two path fields carry explanatory text instead of real paths. The running flag is
        // true for both Running and Starting, because there is no supervisor to ask.
        return Describe("campione (--sample): valori di fabbrica", "niente viene salvato", version,
            state, account, state is BotState.Running or BotState.Starting, groups, secrets);
    }

    /// <summary>Formato comune della sintesi, con percorsi distinti per i due contesti.</summary>
    private static string Describe(
        string configPath, string strategyPath, long version,
        BotState state, string account, bool running,
        IReadOnlyList<SettingGroup> groups, SecretsSummary secrets)
    {
        using MemoryStream memory = new();
        // The writer is disposed at the end of this block, which flushes its buffered output into
        // the stream. Copying the stream inside the block could return a truncated document.
        using (Utf8JsonWriter json = new(memory))
        {
            json.WriteStartObject();
            json.WriteString("configPath", configPath);
            json.WriteString("strategyPath", strategyPath);
            json.WriteNumber("version", version);
            json.WriteStartObject("engine");
            // The enum name is lower-cased with the invariant culture, so Running is written as
            // "running" whatever the host locale is.
            json.WriteString("state", state.ToString().ToLowerInvariant());
            json.WriteString("account", account);
            json.WriteBoolean("running", running);
            json.WriteEndObject();
            // Groups and secrets are written by shared helpers, so the sample summary and the real
            // summary have the same shape for the client.
            SettingsService.WriteGroups(json, groups);
            SettingsService.WriteSecrets(json, "secrets", secrets);
            json.WriteEndObject();
        }
        return Encoding.UTF8.GetString(memory.ToArray());
    }

    /// <summary>Stato dei depositi dei segreti senza mai esporli.</summary>
    public SecretsSummary DescribeSecrets() => new(
        Secrets.StateName, Secrets.DescribeEtoro(demo: true), Secrets.DescribeEtoro(demo: false),
        Secrets.DescribeTelegram(), PasswordSource, Import.Ignored, Import.Note, Secrets.Problem);

    /// <summary>
    /// Applica le variazioni scelte nel pannello, serializzate dal lucchetto: o ok, o le
    /// ragioni.
    /// </summary>
    public async Task<SettingsResult> ApplyAsync(
        IReadOnlyDictionary<string, string> edits, string? confirm,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(edits);
        // An empty edit set returns early, without taking the semaphore: a not-ok result with
        // restart "none", no path results and an empty error map.
        if (edits.Count == 0)
        {
            return new SettingsResult(false, "nessuna modifica",
                Array.Empty<SettingsPathResult>(), "none", new Dictionary<string, string>());
        }
        // The wait honours the token. If it is cancelled here, the exception escapes before the
        // try block, so the semaphore is never released without having been taken.
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await ApplyCoreAsync(edits, confirm, ct).ConfigureAwait(false);
        }
        finally
        {
            // Releasing in finally means a throwing apply cannot leave every later save, key
            // change, start or restore waiting forever.
            _lock.Release();
        }
    }

    /// <summary>
    /// Stato dei file che un salvataggio può toccare, prima della scrittura: <c>null</c>
    /// se il file non esiste. <see cref="PutBack"/> li riporta a com'erano.
    /// </summary>
    private sealed record FilesBefore(byte[]? ConfigBytes, byte[]? StrategyBytes)
    {
        /// <summary>Stato di un salvataggio che non tocca alcun file: niente da ripristinare.</summary>
        public static readonly FilesBefore None = new(null, null);

        /// <summary>Fotografa il file di configurazione e quello di strategia; gli assenti diventano <c>null</c>.</summary>
        public static FilesBefore Read(string configPath, string strategyPath) => new(
            File.Exists(configPath) ? File.ReadAllBytes(configPath) : null,
            File.Exists(strategyPath) ? File.ReadAllBytes(strategyPath) : null);

        /// <summary>
        /// Riporta i due file allo stato fotografato; torna la causa se la scrittura fallisce.
        /// </summary>
        public string? PutBack(string configPath, string strategyPath)
        {
            // The strategy file is put back before the configuration, each through AtomicFile. A
            // snapshot that is null, because the file did not exist when it was read, is skipped,
            // so a file created by the save stays where it is.
            try
            {
                if (StrategyBytes is not null)
                {
                    AtomicFile.Write(strategyPath, StrategyBytes);
                }
                if (ConfigBytes is not null)
                {
                    AtomicFile.Write(configPath, ConfigBytes);
                }
                return null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Only IO and permission failures become a returned message; any other exception
                // propagates. When the configuration write fails, the strategy file may already
                // have been restored.
                return e.Message;
            }
        }
    }

    /// <summary>
    /// Applicazione al motore dopo la scrittura: i campi che chiedono un riavvio passano
    /// per stop/start, quelli del motore gli vengono fatti rileggere; se il motore chiede
    /// un riavvio, in Live serve la conferma.
    /// </summary>
    private async Task<SettingsResult> ApplyAfterWriteAsync(
        SettingsPlan plan, List<SettingField> restartFields, bool running, bool confirmed,
        CancellationToken ct)
    {
        // These defaults are the outcome when the engine is not running or no engine action is
        // needed: no restart, success and an empty message.
        string restart = "none";
        bool engineOk = true;
        string engineMessage = string.Empty;

        if (running)
        {
            // The changed paths, joined with commas, form the reason handed to the supervisor for
            // either kind of restart below.
            string paths = string.Join(", ", plan.Changed.Keys);
            // Fields that need a restart take precedence. The engine is stopped and started once
            // for the whole batch, and any Engine-scope fields in the same batch are not pushed
            // separately.
            if (restartFields.Count > 0)
            {
                (restart, engineOk, engineMessage, running) = Restarted(
                    await RestartCoreAsync(confirmed, $"impostazioni salvate: {paths}")
                        .ConfigureAwait(false));
            }
            else if (plan.Changed.Values.Any(f => f.Scope == SettingScope.Engine))
            {
                (bool requested, CommandResult live) = await ApplyToEngineAsync(
                    plan.Changed.Keys, ct).ConfigureAwait(false);
                if (!requested)
                {
                    running = false; // il motore si è fermato da solo: resta il deposito
                }
                else if (!live.Ok && live.Code == "restart")
                {
                    // In Live senza conferma il motore non si riavvia.
                    if (Supervisor.RunningLive && !confirmed)
                    {
                        // With success false and running still true, Summarize marks every
                        // non-immediate path as an error carrying this instruction. The values
                        // themselves stay as written.
                        engineOk = false;
                        engineMessage = "la strategia cambia i basket: serve un riavvio, premi FERMA e poi AVVIA con CONFERMO LIVE";
                    }
                    else
                    {
                        (restart, engineOk, engineMessage, running) = Restarted(
                            await RestartCoreAsync(confirmed, $"strategia cambiata: {paths}").ConfigureAwait(false));
                    }
                }
                else
                {
                    // Any other engine answer is passed through unchanged. This includes the
                    // queued success from ApplyToEngineAsync, whose "in coda" message Result later
                    // copies into each path.
                    engineOk = live.Ok;
                    engineMessage = live.Message;
                }
            }
        }
        // The running value here reflects the restart outcome, or the engine stopping on its own.
        // It decides whether Result reports paths as stored or as applied.
        return Summarize(plan, (restart, engineOk, engineMessage, running));
    }

    /// <summary>Sommario di una variazione avvenuta: esito per percorso e messaggio del riepilogo.</summary>
    private static SettingsResult Summarize(
        SettingsPlan plan,
        (string restart, bool restarted, string message, bool runningAfter) outcome)
    {
        (string restart, bool restarted, string message, bool runningAfter) = outcome;
        // There is one result per changed field, in the enumeration order of plan.Changed.
        var paths = new List<SettingsPathResult>();
        foreach (SettingField field in plan.Changed.Values)
        {
            paths.Add(Result(field, runningAfter, restart, restarted, message));
        }
        // The save counts as ok unless some path is an error. Stored, queued, immediate and
        // restarted paths are all successes.
        bool ok = paths.All(r => r.Applied != "error");
        // Worked example: restart "none" with one Immediate field and two engine fields gives "3
        // valori salvati: 1 applicato subito, 2 applicati al motore". Empty parts are filtered out
        // before joining, and the engine message is appended only when some path failed. A "done"
        // restart replaces the breakdown with the restart outcome.
        string note = restart switch
        {
            "done" when restarted
                => $"{Saved(paths.Count)}; motore riavviato (i basket aperti restano)",
            "done"
                => $"{Saved(paths.Count)}; il motore si è fermato ma non è ripartito: {message}",
            _ => $"{Saved(paths.Count)}: "
                + string.Join(", ", new[]
                {
                    Part(paths.Count(r => r.Applied == "immediate"), "applicato subito",
                        "applicati subito"),
                    Part(paths.Count(r => r.Applied == "engine"), "applicato al motore",
                        "applicati al motore"),
                    Part(paths.Count(r => r.Applied == "stored"),
                        "valido dal prossimo avvio del motore",
                        "validi dal prossimo avvio del motore"),
                }.Where(p => p.Length > 0))
                + (ok ? string.Empty : $" — {message}"),
        };
        // Only the path names are logged here, never the values that were saved.
        Log.Info($"impostazioni: {note} ({string.Join(", ", plan.Changed.Keys)})");
        // The error map is always empty on this path. Per-field failures travel in the path
        // results instead.
        return new SettingsResult(ok, note, paths, restart, new Dictionary<string, string>());
    }

    /// <summary>
    /// Fa applicare al motore i percorsi salvati. Se il motore non risponde entro
    /// l'attesa, il valore resta in coda e il motore lo applica appena libero.
    /// </summary>
    private async Task<(bool requested, CommandResult live)> ApplyToEngineAsync(
        IEnumerable<string> paths, CancellationToken ct)
    {
        using CancellationTokenSource wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source is cancelled either when the caller cancels or when EngineApplyWait
        // (20 seconds) runs out, whichever comes first.
        try
        {
            wait.CancelAfter(EngineApplyWait);
            // The supervisor answers with whether the request reached the engine and with the
            // engine's own result.
            return await Supervisor.ApplySettingsAsync(
                paths, "impostazioni dalla web UI", wait.Token).ConfigureAwait(false);
        }
        catch (Exception e) when (e is (OperationCanceledException or TimeoutException)
            && ct.IsCancellationRequested is false)
        {
            // The filter tells the two cancellations apart. When only the 20-second wait (or a
            // timeout) ended the call, it is reported as a queued success. When the caller's own
            // token was cancelled, the exception propagates.
            Log.Info("impostazioni in coda: il motore le applica appena finisce ciò che "
                + "sta facendo (avvio o riscaldamento)");
            // The requested flag is true and the result is ok, with a message starting with "in
            // coda". Result recognises that prefix and shows it on each engine path instead of
            // "applicato al motore".
            return (true, new CommandResult(true, "in coda: il motore le applica appena libero"));
        }
    }

    /// <summary>Stato del motore dopo un tentativo di riavvio in applicazione di variazioni.</summary>
    private static (string restart, bool restarted, string message, bool runningAfter) Restarted(
        RestartResult r) => r.Stopped
            ? ("done", r.Result.Ok, r.Result.Message, true)
            : r.Result.Code == "refused"
                ? (
                    "none", false,
                    $"salvato, ma il motore non è stato riavviato: {r.Result.Message}; "
                    + "premi FERMA e poi AVVIA quando è concluso",
                    true)
                : ("none", true, string.Empty, false);

    /// <summary>Conteggio dei valori salvati.</summary>
    private static string Saved(int n) => $"{n} {(n == 1 ? "valore salvato" : "valori salvati")}";

    /// <summary>
    /// Example: n = 0 gives an empty string, which Summarize drops; n = 1 gives "1 applicato
    /// subito"; n = 4 gives "4 applicati subito".
    /// </summary>
    private static string Part(int n, string one, string many)
        => n switch { 0 => string.Empty, 1 => $"1 {one}", _ => $"{n} {many}" };

    /// <summary>
    /// The checks run in a fixed order. Immediate scope wins whatever the engine did, then a
    /// stopped engine makes the value stored, then an engine failure becomes an error, then a
    /// completed restart, and otherwise the value was applied live.
    /// </summary>
    private static SettingsPathResult Result(
        SettingField f, bool running, string restart, bool engineOk, string engineMessage)
    {
        // Immediate fields are reported as applied even when the engine step failed, because their
        // result here does not depend on the engine.
        if (f.Scope == SettingScope.Immediate)
        {
            // L'autoavvio vale solo al prossimo avvio del container.
            return new SettingsPathResult(
                f.Path, "immediate",
                f.Path == "run.autostart"
                    ? "salvato: vale al prossimo avvio del container"
                    : "applicato");
        }
        // This covers no engine at all, an engine that stopped by itself, and a restart that
        // stopped the engine without starting it again. The value then takes effect at the next
        // start.
        if (!running)
        {
            return new SettingsPathResult(
                f.Path, "stored", "salvato (effetto al prossimo avvio del motore)");
        }
        // With the engine still running, a false flag comes from a refused restart, a failed
        // restart or a failed live apply. The message built for that case is attached to every
        // such path.
        if (!engineOk)
        {
            return new SettingsPathResult(f.Path, "error", engineMessage);
        }
        // Reaching this with restart "done" means the restart succeeded, since a failed start
        // returned an error above.
        if (restart == "done")
        {
            return new SettingsPathResult(f.Path, "restart", "motore riavviato");
        }
        // A queued apply keeps its "in coda" message, so the panel shows the value as pending
        // rather than applied.
        return new SettingsPathResult(
            f.Path, "engine",
            engineMessage.StartsWith("in coda", StringComparison.Ordinal)
                ? engineMessage : "applicato al motore");
    }

    /// <summary>
    /// Aggiorna la copia in memoria dopo un salvataggio o il ripristino: rilegge il file,
    /// azzera la cache della strategia, avanza la versione e avvisa gli hook.
    /// </summary>
    private async Task RefreshMemoryAsync(
        IEnumerable<string> changedPaths, bool accountChange)
    {
        // The reload goes into the existing Config instance through CopyFrom, because the property
        // is get-only and other components receive this same instance.
        try
        {
            Config.CopyFrom(ConfigLoader.Load(ConfigPath, out _));
        }
        catch (Exception e) when (e is IOException or JsonException
            or InvalidOperationException or UnauthorizedAccessException)
        {
            // A failed reload is only logged, because the file was already written. The steps
            // below still run, so the version moves and the hooks fire even without fresh values
            // in memory.
            Log.Warn($"impostazioni salvate ma non rilette ({e.Message}): valgono al prossimo avvio");
        }
        // The strategy cache is invalidated unconditionally, so the next Current call rereads the
        // file even when only the general configuration changed.
        Strategy.Invalidate();
        Changed();
        // Strategy fields have paths with a "strategy:" prefix, compared case-insensitively. Any
        // such path also bumps the Learning section on top of the bumps done by Changed.
        if (changedPaths.Any(p => p.StartsWith("strategy:", StringComparison.OrdinalIgnoreCase)))
        {
            Supervisor.Versions.Bump(Section.Learning);
        }
        // The process hook always gets the same Config instance, after the reload attempt, whether
        // or not that attempt succeeded.
        _hooks.ReconfigureProcess?.Invoke(Config);
        // Only notification paths trigger the notifier. RestoreAsync passes
        // "notifications.telegram.enabled" exactly to force this step.
        if (changedPaths.Any(p => p.StartsWith("notifications.", StringComparison.OrdinalIgnoreCase)))
        {
            await ReconfigureNotifierAsync().ConfigureAwait(false);
        }
        // The history hook runs only when the caller says the account may have changed, as the
        // factory restore does.
        if (accountChange)
        {
            _hooks.InvalidateHistory?.Invoke();
        }
    }

    /// <summary>
    /// Fa rileggere le scelte al notificatore; le eccezioni dell'aggiornamento non
    /// sporcano la risposta.
    /// </summary>
    private async Task ReconfigureNotifierAsync()
    {
        // The hook is read into a local once, so the null check and the call always use the same
        // delegate.
        Func<Task>? reconfigure = _hooks.ReconfigureNotifier;
        if (reconfigure is not null)
        {
            try
            {
                await reconfigure().ConfigureAwait(false);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                Log.Warn($"notifiche non riconfigurate: {e.Message}");
            }
        }
    }
    // -----------------------------------------------------------------
    // Avvio, riavvio
    // -----------------------------------------------------------------
    /// <summary>
    /// Avvia il motore sul conto configurato; in Live serve la frase di conferma.
    /// </summary>
    public async Task<CommandResult> StartEngineAsync(string? confirm = null)
    {
        // Start takes the same semaphore but without a token, so it waits behind any save, key
        // change or restore already in progress and cannot be cancelled while waiting.
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            // The phrase is checked here to give an early refusal with the "scritta ora" wording.
            // StartCoreAsync checks again through StartRefusal, which is also what restarts rely
            // on.
            bool confirmed = LiveConfirmation.IsConfirmed(confirm);
            if (Config.Run.Mode.IsLive())
            {
                if (!confirmed)
                {
                    return new CommandResult(false,
                        "la modalità Live parte solo con la frase CONFERMO LIVE scritta ora"){ Code = "needsPhrase" };
                }
                // The warning is logged only after the phrase has been accepted, just before the
                // actual start.
                Log.Warn("avvio in Live sul conto REALE confermato con la frase");
            }
            return await StartCoreAsync(confirmed).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>Avvio con credenziali e conferma live (già nel perimetro di <see cref="_lock"/>).</summary>
    private async Task<CommandResult> StartCoreAsync(bool liveConfirmed)
    {
        // Refusals come back as ordinary results rather than exceptions. A null result means the
        // start may really be attempted.
        CommandResult? refusal = StartRefusal(liveConfirmed);
        if (refusal is not null)
        {
            return refusal.Value;
        }
        // The live flag handed to the supervisor is true only when the mode is Live and the phrase
        // was confirmed. In Demo it is always false, even if a phrase was typed.
        return await Supervisor.StartAsync(
            Config.Run.Mode.IsLive() && liveConfirmed).ConfigureAwait(false);
    }

    /// <summary>
    /// Ragioni per cui l'avvio non parte: segreti illeggibili, chiavi mancanti o live senza
    /// la frase. <c>null</c> se si può provare davvero.
    /// </summary>
    private CommandResult? StartRefusal(bool liveConfirmed)
    {
        // The locked store is checked first, so its unlock advice wins over the missing-key
        // message that would otherwise follow.
        if (Secrets.State == SecretStoreState.Locked)
        {
            return new CommandResult(false,
                $"chiavi non leggibili: {Secrets.Problem}. "
                + "Sblocca i segreti con la password precedente o ricomincia da Impostazioni ▸ Conto");
        }
        bool live = Config.Run.Mode.IsLive();
        // The argument demo: !live selects the keys of the account the mode uses. In Live it needs
        // the real keys, and in Demo the demo keys.
        if (Secrets.Etoro(demo: !live) is null)
        {
            return new CommandResult(false,
                $"nessuna chiave eToro per il conto {(live ? "reale" : "demo")}: inseriscile da Impostazioni ▸ Conto");
        }
        // In Live serve la frase.
        if (live && !liveConfirmed)
        {
            // The needsPhrase code lets the client ask for the phrase instead of showing a plain
            // error. A restart hits this too, when the mode is Live and no phrase was given.
            return new CommandResult(false,
                "la modalità Live parte solo con la frase CONFERMO LIVE"){ Code = "needsPhrase" };
        }
        return null;
    }

    /// <summary>Riavvio con credenziali e conferma live (già nel perimetro di <see cref="_lock"/>).</summary>
    private Task<RestartResult> RestartCoreAsync(
        bool liveConfirmed, string reason, Func<CommandResult?>? afterStop = null)
    {
        // The supervisor receives a check to run during the restart. A non-null result from that
        // check is the reason not to start, so a restart faces the same refusals as a plain start.
        return Supervisor.RestartAsync(
            reason, Config.Run.Mode.IsLive() && liveConfirmed,
            () =>
            {
                // A result from the optional extra check takes priority. StartRefusal is consulted
                // only when the extra check is absent or returns null.
                CommandResult? stopExtra = afterStop?.Invoke();
                return stopExtra ?? StartRefusal(liveConfirmed);
            });
    }

    /// <summary>
    /// Pending activity is read from the data folder for the given account. The legacy owner is
    /// read from the folder that contains the configuration file, or from an empty path when no
    /// folder can be derived.
    /// </summary>
    private AccountActivity DiskActivity(ExecutionMode account) =>
        AccountActivity.FromDisk(
            Config.Run.DataPath, account,
            EnvironmentImport.ReadLegacyStateOwner(
                Path.GetDirectoryName(Path.GetFullPath(ConfigPath)) ?? string.Empty));

    /// <summary>
    /// Ciò che resta in sospeso sul conto indicato, letto dal disco, solo a motore fermo;
    /// <c>null</c> se il motore non è fermo o il conto è libero.
    /// </summary>
    private string? StoppedAccountActivity(ExecutionMode account)
    {
        // Faulted counts as stopped here. In any other state, including Starting, the disk is not
        // consulted and null is returned.
        if (Supervisor.State is not (BotState.Stopped or BotState.Faulted))
        {
            return null;
        }
        AccountActivity activity = DiskActivity(account);
        // A busy account returns its description, and an idle one returns null, the same as a
        // running engine.
        return activity.Busy ? activity.Describe() : null;
    }

    /// <summary>
    /// The wording depends on the check's payload: an AccountActivity yields the detailed refusal,
    /// and anything else yields the check's own message.
    /// </summary>
    private static string SwitchRefusal(string what, ExecutionMode account, CommandResult check)
    {
        // Senza attività sul conto resta il messaggio del controllo.
        if (check.Payload is not AccountActivity activity)
        {
            return $"{what} è rifiutato: {check.Message} (niente è stato salvato).";
        }
        // The detailed form names the account with Label, describes what is pending and appends
        // the activity's advice. Either form states that nothing was saved.
        return $"{what} è rifiutato: sul conto {Label(account)} c'è ancora qualcosa in sospeso "
            + $"({activity.Describe()}). {activity.Advice(true)} "
            + "(niente è stato salvato).";
    }
    /// <summary>
    /// Only a live mode maps to "reale"; every other mode maps to "demo".
    /// </summary>
    private static string Label(ExecutionMode account) => account.IsLive() ? "reale" : "demo";

    // -----------------------------------------------------------------
    // Segreti: chiavi eToro
    // -----------------------------------------------------------------
    /// <summary>
    /// Verifica le chiavi con eToro e poi, solo se riescono, le cifra e le salva sostituendo
    /// quelle precedenti. Il controllo legge user-info e il conto della coppia di chiavi;
    /// se la verifica fallisce, le chiavi precedenti restano intatte.
    /// </summary>
    public async Task<SecretActionResult> SaveKeysAsync(
        string account, string? apiKey, string? userKey, string? confirm,
        CancellationToken ct)
    {
        // ParseAccount returns null for unknown names. The default of true only keeps demo
        // assigned, because the null case returns 400 before demo is used.
        var parsed = ParseAccount(account);
        bool demo = parsed ?? true;
        if (parsed is null)
        {
            return new SecretActionResult(false, "conto sconosciuto: demo oppure live", "none", 400);
        }
        // Both keys are cleaned first, and Clean returning null for either one gives 400 before
        // any network call or store access.
        string? api = KeyStores.Clean(apiKey);
        string? user = KeyStores.Clean(userKey);
        if (api is null || user is null)
        {
            return new SecretActionResult(
                false, "servono entrambe le chiavi (x-api-key e x-user-key)", "none", 400);
        }
        // A locked store is refused with 409 before verification, so keys are not sent to eToro
        // when they could not be stored anyway.
        if (Secrets.State == SecretStoreState.Locked)
        {
            return new SecretActionResult(false,
                "segreti bloccati (" + Secrets.Problem + "): "
                + "sbloccali o ricomincia prima di salvare chiavi", "none", 409);
        }
        string label = demo ? "demo" : "reale";
        // The flag is true exactly when the keys belong to the account the mode uses, either Live
        // with real keys or Demo with demo keys, because IsLive() differs from demo in just those
        // two cases.
        bool toRestart = Config.Run.Mode.IsLive() != demo;
        bool confirmed = LiveConfirmation.IsConfirmed(confirm);
        // These refusals come before verification and before any write, which is why the messages
        // say nothing was saved.
        if (toRestart && Supervisor.IsRunning)
        {
            // The restart that follows the save would interrupt the supervisor's current command,
            // so the save is refused with code "refused" while one is in progress.
            string? inProgress = Supervisor.CommandInProgress;
            if (inProgress is not null)
            {
                return new SecretActionResult(
                    false, $"{inProgress} in corso: le chiavi del conto in uso riavviano il motore "
                    + "e lo interromperebbero a metà; salvale quando è concluso "
                    + "(niente è stato salvato)", "refused", 409);
            }
            // Le chiavi del conto reale in uso riavviano il motore: serve la conferma.
            if (demo == false && confirmed == false)
            {
                // Only real-account keys need the phrase. Demo keys for a running Demo engine
                // restart it without any confirmation.
                return new SecretActionResult(false,
                    "le chiavi del conto reale in uso riavviano il motore: scrivi "
                    + "CONFERMO LIVE per confermare (niente è stato salvato)", "needsPhrase", 409);
            }
        }
        // The options take the connection settings from the configuration and the environment from
        // the chosen account, so the check uses the same base URL, timeout and user agent as the
        // engine.
        var keys = new EtoroOptions
        {
            Environment = demo ? "demo" : "real",
            BaseUrl = Config.Etoro.BaseUrl,
            RequestTimeoutSeconds = Config.Etoro.RequestTimeoutSeconds,
            UserAgent = Config.Etoro.UserAgent,
            ApiKey = api,
            UserKey = user,
        };
        string who;
        try
        {
            // A test hook replaces the real verification when it is set. Otherwise
            // VerifyEtoroKeysAsync makes the user-info call and reads the account.
            Func<EtoroOptions, CancellationToken, Task<string>> provider =
                _hooks.VerifyEtoroKeys
                ?? ((options, token) => VerifyEtoroKeysAsync(options, token));
            // Verification runs outside the semaphore, so a check lasting up to 25 seconds does
            // not block other settings operations. The mode is therefore read again after the
            // semaphore is taken.
            who = await provider(keys, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is BrokerException or HttpRequestException
            or OperationCanceledException or InvalidOperationException or JsonException)
        {
            // The listed failures, including cancellation, become a 400 with nothing stored. Other
            // exception types propagate to the caller.
            return new SecretActionResult(false,
                $"eToro ha rifiutato le chiavi del conto {label} o non risponde: {e.Message}",
                "none", 400);
        }
        // The wait honours the token. A cancellation here escapes as an exception even though
        // verification succeeded, and nothing is stored.
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // La modalità si rilegge dentro il lucchetto: può essere cambiata nell'attesa.
            bool restart = Config.Run.Mode.IsLive() != demo;
            // The keys are stored with the current UTC time, for the account chosen by demo.
            Secrets.SaveEtoro(demo, new EtoroKeys(api, user, DateTime.UtcNow));
            // Changed runs right after the write and before any restart, so clients see the new
            // secrets summary even if the restart below fails.
            Changed();
            if (restart)
            {
                // History is dropped only when the keys belong to the account in use, since keys
                // for the other account do not change the data the engine is working on.
                _hooks.InvalidateHistory?.Invoke();
            }
            // Only the masked API key reaches the log, and the user key is not logged at all.
            Log.Info($"chiavi eToro del conto {label} verificate ({who}, {KeyStores.Mask(api)}) e salvate cifrate");
            string message = $"chiavi del conto {label} verificate: {who}; salvate cifrate";
            // Senza motore o su un conto non in uso il salvataggio basta; altrimenti il
            // motore si riavvia sul conto attivo.
            if (restart == false || Supervisor.IsRunning == false)
            {
                // When the keys are for the idle account, or no engine is running, storing them is
                // the whole job.
                return new SecretActionResult(true, message, "none", 200) { Detail = who };
            }
            // This happens when the mode became Live while the check was running and no phrase was
            // given. The keys stay stored and the engine keeps its old credentials until a
            // confirmed restart.
            if (Config.Run.Mode.IsLive() && confirmed == false)
            {
                return new SecretActionResult(
                    true,
                    message + "; il motore in Live non è stato riavviato: per usarle premi FERMA e poi AVVIA con CONFERMO LIVE",
                    "none", 200) { Detail = who };
            }
            // The restart goes through RestartCoreAsync, so StartRefusal applies again after the
            // stop, for example reporting needsPhrase for a Live mode without the phrase.
            RestartResult result = await RestartCoreAsync(
                confirmed, $"nuove chiavi del conto {label}").ConfigureAwait(false);
            // If the stop did not happen, a "refused" code adds the advice to retry later.
            // Otherwise the plain message is returned. Either way the keys stay stored with
            // restart "none".
            if (result.Stopped == false)
            {
                return new SecretActionResult(true, result.Result.Code == "refused"
                    ? message + $"; il motore NON è stato riavviato ({result.Result.Message}): "
                    + "per usarle premi FERMA e poi AVVIA quando è concluso"
                    : message, "none", 200) { Detail = who };
            }
            // A completed stop reports restart "done". A failed start becomes a 500 while the keys
            // remain stored.
            return new SecretActionResult(
                result.Result.Ok, result.Result.Ok ? message + "; motore riavviato"
                    : message + $"; il motore non è ripartito: {result.Result.Message}",
                "done", result.Result.Ok ? 200 : 500) { Detail = who };
        }
        catch (InvalidOperationException e)
        {
            // An InvalidOperationException raised while holding the semaphore is reported as 409
            // with its message. The semaphore is still released in finally.
            return new SecretActionResult(false, e.Message, "none", 409);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>Rimuove le chiavi di un conto; rifiuta se il motore lavora su quel conto.</summary>
    public async Task<SecretActionResult> DeleteKeysAsync(string account, CancellationToken ct)
    {
        var parsed = ParseAccount(account);
        bool demo = parsed ?? true;
        if (parsed is null)
        {
            return new SecretActionResult(false, "conto sconosciuto: demo oppure live", "none", 400);
        }
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The same rule as in SaveKeysAsync: the flag is true when the keys belong to the
            // account the mode uses.
            bool wasActive = Config.Run.Mode.IsLive() != demo;
            // The active account's keys are refused only while the engine runs. Once it is
            // stopped, they can be removed like any other keys.
            if (wasActive && Supervisor.IsRunning)
            {
                return new SecretActionResult(false,
                    "sono le chiavi del conto su cui il motore sta lavorando: fermalo prima "
                    + "(o passa all'altro conto)", "none", 409);
            }
            // ClearEtoro reports whether any keys existed. Changed runs either way, so the version
            // moves even when nothing was removed.
            bool removed = Secrets.ClearEtoro(demo);
            Changed();
            if (wasActive)
            {
                // The history hook runs whether or not keys were found, whenever the keys were for
                // the account in use.
                _hooks.InvalidateHistory?.Invoke();
            }
            Log.Info(removed ? $"chiavi eToro del conto {(demo ? "demo" : "reale")} rimosse"
                : "nessuna chiave da rimuovere");
            return new SecretActionResult(
                true, removed ? "chiavi rimosse" : "nessuna chiave salvata da rimuovere", "none", 200);
        }
        catch (InvalidOperationException e)
        {
            return new SecretActionResult(false, e.Message, "none", 409);
        }
        finally
        {
            _lock.Release();
        }
    }

    // -----------------------------------------------------------------
    // Segreti: Telegram
    // -----------------------------------------------------------------
    /// <summary>
    /// Verifica il token con getMe e lo salva cifrato; poi il notificatore di questo
    /// processo si riconfigura.
    /// </summary>
    public async Task<SecretActionResult> SaveTelegramTokenAsync(string token, CancellationToken ct)
    {
        // A token that Clean turns into null is rejected with 400 before the store or the network
        // is touched.
        string? clean = KeyStores.Clean(token);
        if (clean is null)
        {
            return new SecretActionResult(
                false, "serve il token del bot (da @BotFather)", "none", 400);
        }
        // A locked store is refused before verification, so the token is not sent to Telegram when
        // it could not be stored.
        if (Secrets.State == SecretStoreState.Locked)
        {
            return new SecretActionResult(false,
                "segreti bloccati (" + Secrets.Problem + "): "
                + "sbloccali o ricomincia prima di salvare il token", "none", 409);
        }
        string bot;
        try
        {
            // The default method group is bound to this instance, so getMe uses the base URL
            // configured here. A test hook replaces it when set.
            Func<string, CancellationToken, Task<string>> provider =
                _hooks.VerifyTelegramToken ?? VerifyTelegramTokenAsync;
            bot = await provider(clean, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException
            or InvalidOperationException or ArgumentException)
        {
            // Cancellation and argument errors are treated as a rejection too, giving 400 with
            // nothing stored. Other exception types propagate.
            return new SecretActionResult(
                false, $"Telegram ha rifiutato il token o non risponde: {e.Message}", "none", 400);
        }
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Only the store write and the version bump run under the semaphore.
            Secrets.SaveTelegramToken(clean);
            Changed();
        }
        catch (InvalidOperationException e)
        {
            return new SecretActionResult(false, e.Message, "none", 409);
        }
        finally
        {
            _lock.Release();
        }
        // Reconfiguration runs after the semaphore is released, so a slow notifier does not hold
        // up other operations, and its failures are only logged.
        await ReconfigureNotifierAsync().ConfigureAwait(false);
        Log.Info($"token Telegram verificato (@{bot}) e salvato cifrato");
        // The reply depends on the current notification settings. Enabled with a non-empty chat id
        // gives "Telegram attivo". Enabled with an empty chat id, or disabled, gives the hint to
        // finish the setup.
        return new SecretActionResult(true, Config.Notifications.Telegram.Enabled
            && Config.Notifications.Telegram.ChatId.Length > 0
            ? $"token verificato: @{bot}; Telegram attivo"
            : $"token verificato: @{bot}; per usarlo accendi Telegram e scrivi il chat id", "none", 200)
        { Detail = bot };
    }

    /// <summary>Rimuove il token cifrato: Telegram si spegne.</summary>
    public async Task<SecretActionResult> DeleteTelegramTokenAsync(CancellationToken ct)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        bool removed;
        try
        {
            // ClearTelegramToken reports whether a token existed. Changed runs either way.
            removed = Secrets.ClearTelegramToken();
            Changed();
        }
        catch (InvalidOperationException e)
        {
            return new SecretActionResult(false, e.Message, "none", 409);
        }
        finally
        {
            _lock.Release();
        }
        // The notifier is reconfigured after release, as when saving, so it notices that the token
        // is gone.
        await ReconfigureNotifierAsync().ConfigureAwait(false);
        Log.Info(removed ? "token Telegram rimosso: Telegram spento" : "nessun token Telegram da rimuovere");
        return new SecretActionResult(
            true, removed ? "token rimosso: Telegram spento" : "nessun token salvato da rimuovere", "none", 200);
    }

    /// <summary>
    /// Messaggio di prova sulla chat configurata, col riscontro ottenuto da Telegram.
    /// Senza provider resta il rifiuto.
    /// </summary>
    public async Task<SecretActionResult> TelegramTestAsync(CancellationToken ct)
    {
        // The test does not take the semaphore and does not check the store state; the host hook
        // alone decides whether and how a message is sent.
        if (_hooks.SendTelegramTest is null)
        {
            return new SecretActionResult(
                false, "Telegram non è disponibile in questo processo", "none", 409);
        }
        var (sent, message) = await _hooks.SendTelegramTest(ct).ConfigureAwait(false);
        // Whether the message was sent maps to 200 or 400, and Telegram's reply text is passed
        // through as the message.
        return new SecretActionResult(sent, message, "none", sent ? 200 : 400);
    }

    // -----------------------------------------------------------------
    // Segreti: password del deposito
    // -----------------------------------------------------------------
    /// <summary>Sblocca il deposito dei segreti con la password precedente.</summary>
    public async Task<SecretActionResult> UnlockAsync(string? previous, CancellationToken ct)
    {
        bool ok;
        string message;
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A null password is passed as an empty string, and the store explains the outcome
            // through the out message in both cases.
            ok = Secrets.Unlock(previous ?? string.Empty, out message);
            if (ok)
            {
                // The version bump and the history reset happen only on success. A failed unlock
                // changes nothing and returns 400 with the store's message.
                Changed();
                _hooks.InvalidateHistory?.Invoke();
            }
        }
        finally
        {
            _lock.Release();
        }
        if (ok)
        {
            // The notifier is reconfigured and the success is logged only after release. A failure
            // is neither logged nor reconfigured.
            await ReconfigureNotifierAsync().ConfigureAwait(false);
            Log.Info("segreti: " + message);
        }
        return new SecretActionResult(ok, message, "none", ok ? 200 : 400);
    }

    /// <summary>
    /// Emergenza: ricrea il deposito vuoto, conservando il precedente come backup. Le
    /// chiavi cifrate col deposito vecchio si perdono.
    /// </summary>
    public async Task<SecretActionResult> ResetSecretsAsync(CancellationToken ct)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        string? backup;
        try
        {
            // Reset returns the path of the backup it kept, or null when there was none.
            backup = Secrets.Reset();
            Changed();
            // History is always dropped, because any keys in the old store are gone after the
            // reset.
            _hooks.InvalidateHistory?.Invoke();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only IO and permission failures become a 500. The semaphore is still released in
            // finally.
            return new SecretActionResult(
                false, $"deposito non azzerato: {e.Message}", "none", 500);
        }
        finally
        {
            _lock.Release();
        }
        await ReconfigureNotifierAsync().ConfigureAwait(false);
        // Only the backup's file name appears in the message. Detail carries the path that Reset
        // returned, or an empty string when there is no backup.
        string message = backup is null
            ? "deposito dei segreti vuoto: reinserisci chiavi e token"
            : $"deposito dei segreti ricominciato vuoto (il precedente è in {Path.GetFileName(backup)}): "
            + "reinserisci chiavi e token";
        Log.Warn(message);
        return new SecretActionResult(true, message, "none", 200) { Detail = backup ?? string.Empty };
    }

    // -----------------------------------------------------------------
    // Ripristino
    // -----------------------------------------------------------------
    /// <summary>
    /// Riscrive il file di configurazione con i valori di fabbrica; la copia precedente
    /// resta come backup.
    /// </summary>
    public async Task<SecretActionResult> RestoreAsync(CancellationToken ct)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        string? backup;
        try
        {
            // A running engine blocks the restore with 409 before any file is read or written.
            if (Supervisor.IsRunning)
            {
                return new SecretActionResult(
                    false, "ferma il motore prima di ripristinare la configurazione",
                    "none", 409);
            }
            // Il ripristino riporta il conto a Demo: si rifiuta se resta qualcosa in sospeso.
            if (Config.Run.Mode.IsLive())
            {
                // A busy result refuses the restore with 409 before any file is touched. The null
                // test guards the value returned by DiskActivity.
                AccountActivity destination = DiskActivity(Config.Run.Mode);
                if (destination is not null && destination.Busy)
                {
                    return new SecretActionResult(false,
                        "il ripristino riporta il conto a Demo, ma sul conto reale c'è ancora "
                        + $"qualcosa in sospeso ({destination.Describe()}). "
                        + destination.Advice(false),
                        "none", 409);
                }
            }
            // Restore writes the factory configuration and returns the backup path, or null when
            // it kept none.
            backup = ConfigDefaults.Restore(ConfigPath);
            // The Telegram path is passed so the notifier rereads its settings, and accountChange
            // is true so the history hook runs. Unlike the secret operations, this reload and the
            // notifier step run while holding the semaphore.
            await RefreshMemoryAsync(
                new[] { "notifications.telegram.enabled" }, accountChange: true).ConfigureAwait(false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only IO and permission failures from the restore or the reload become a 500. Other
            // exceptions propagate after the semaphore is released.
            return new SecretActionResult(false, e.Message, "none", 500);
        }
        finally
        {
            _lock.Release();
        }
        string message = backup is null
            ? "configurazione ripristinata ai valori di fabbrica"
            : $"configurazione ripristinata ai valori di fabbrica; la precedente è in {Path.GetFileName(backup)}";
        Log.Info(message);
        return new SecretActionResult(true, message, "none", 200) { Detail = backup ?? string.Empty };
    }

    /// <summary>
    /// Configurazione del disco, o quella in memoria se il file non è leggibile: il
    /// pannello non deve fallire solo perché il file è stato rovinato a mano.
    /// </summary>
    private BotConfig ConfigFromFileOrMemory()
    {
        // This catches the same four exception types as RefreshMemoryAsync; any other error still
        // reaches the caller of Describe.
        try
        {
            return ConfigLoader.Load(ConfigPath, out _);
        }
        catch (Exception e) when (e is IOException or JsonException
            or InvalidOperationException or UnauthorizedAccessException)
        {
            return Config;
        }
    }

    /// <summary><c>true</c> per il conto demo, <c>false</c> per quello reale, <c>null</c> se sconosciuto.</summary>
    private static bool? ParseAccount(string? account) => (account ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "demo" => true,
        "live" or "real" or "reale" => false,
        _ => null,
    };

    /// <summary>
    /// The message appears both in the result and under the key "*" of the map, which is not tied
    /// to any single path.
    /// </summary>
    private static SettingsResult Failure(string message) => new(
        false, message, Array.Empty<SettingsPathResult>(),
        "none", new Dictionary<string, string> { ["*"] = message });

    /// <summary>
    /// Unlike Failure, the restart code is "refused" and the map stays empty.
    /// </summary>
    private static SettingsResult Refused(string message) => new(
        false, message, Array.Empty<SettingsPathResult>(),
        "refused", new Dictionary<string, string>());

    /// <summary>
    /// Verifica le chiavi con eToro senza toccare lo stato del runtime: una chiamata
    /// user-info e la lettura del conto scelto. Sostituibile per i test
    /// (<see cref="SettingsHooks.VerifyEtoroKeys"/>).
    /// </summary>
    public static async Task<string> VerifyEtoroKeysAsync(EtoroOptions options, CancellationToken ct)
    {
        // The method uses no instance state, so it can verify keys for either account without
        // touching the runtime.
        ArgumentNullException.ThrowIfNull(options);
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 25-second limit covers both remote calls together, not each one separately, and the
        // caller's token can still end them earlier.
        timeout.CancelAfter(TimeSpan.FromSeconds(25));
        // The await using declaration disposes the broker asynchronously on every exit, including
        // failed verifications.
        await using var broker = new EtoroBroker(options);
        // User-info runs first, so a rejected key pair fails there and the account is never read.
        string who = await broker.VerifyAsync(timeout.Token).ConfigureAwait(false);
        Selvedex.Core.Broker.AccountSnapshot account = await broker.GetAccountAsync(timeout.Token)
            .ConfigureAwait(false);
        // The invariant culture fixes the separators. For example, an equity of 12345.678 in EUR
        // yields "utente X, equity 12,345.68 EUR", where X is the name returned by VerifyAsync.
        return string.Create(CultureInfo.InvariantCulture,
            $"utente {who}, equity {account.Equity:N2} {account.Currency}");
    }

    /// <summary>Verifica il token Telegram con getMe (sostituibile per i test).</summary>
    private Task<string> VerifyTelegramTokenAsync(string token, CancellationToken ct)
        => TelegramNotifier.GetMeAsync(
            token, Config.Notifications.Telegram.BaseUrl, null, ct);
}
