/*
 * Starts the bot process from the command line. A --health call only probes a running instance and
 * exits. Otherwise it resolves the interface password, picks the folders (temporary ones under
 * --sample), loads the configuration and sets up logging. It then opens the secret store, runs the
 * one-time environment import and wires the context feed, notifier hub, supervisor, history and
 * settings runtime into one web context. The web host starts before any engine start, so the
 * dashboard stays reachable when the engine fails. A one-second loop then waits on one
 * cancellation source, and shutdown stops the supervisor, then the web host, then the logs, then
 * the sample folder.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Selvedex.Core.Notifications;
using Selvedex.Engine;
using Selvedex.Engine.Baskets;
using Selvedex.Engine.Configuration;
using Selvedex.Engine.Logging;
using Selvedex.Engine.Settings;
using Selvedex.Server.Web;
using Microsoft.AspNetCore.Builder;

namespace Selvedex.Server;

/// <summary>
/// Il processo che fa girare il bot: il motore dei basket, un'interfaccia web per cambiare numeri e controllare
/// lo stato, la fonte di contesto, un file JSON di configurazione modificabile, log su console/file/telegram e
/// i comandi da terminale.
/// <code>
///   dotnet run --project Selvedex.Server               # motore + interfaccia su http://localhost:8080/
///   dotnet run --project Selvedex.Server -- --health   # esce 0 se il server locale è vivo, 1 se è spento
/// </code>
/// </summary>
public static class Program
{
    /// <summary>
    /// Returns the process exit code: 2 when the sample folders or the configuration cannot be
    /// read, 6 when the web server cannot start, 0 after a normal shutdown; with --health it
    /// returns the probe's 0 or 1 instead.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        // The probe runs before any configuration, secret or log setup, so it reads none of the
        // running server's files.
        if (Has(args, "--health"))
        {
            return await HealthAsync().ConfigureAwait(false);
        }

        // La password dell'interfaccia si legge dalla variabile d'ambiente PRIMA di tutto ciò che può autenticare.
        var passwordSetup = InterfacePassword.Resolve(Environment.GetEnvironmentVariable);
        // Besides the temporary folders, --sample also skips the import, the context feed, the
        // Telegram command handler and every engine start further down.
        var sample = Has(args, "--sample");

        string? sampleFolder = null;
        if (sample)
        {
            try
            {
                // Only IO and permission errors become exit code 2; any other exception from
                // folder creation propagates out of Main.
                sampleFolder = SampleFolders.Create(null);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Console.Error.WriteLine($"Impossibile creare le cartelle temporanee del campione: {ex.Message}");
                return 2;
            }

            // The redirection must happen before AppPaths.Load below, otherwise the real
            // configuration would be read.
            AppPaths.UseFolders(SampleFolders.ConfigOf(sampleFolder), SampleFolders.DataOf(sampleFolder));
        }

        BotConfig config;
        try
        {
            config = AppPaths.Load();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Impossibile leggere la configurazione: {ex.Message}");
            return 2;
        }

        // Console logging is forced on whatever the file says, so the startup messages below
        // always reach the terminal.
        config.Logging.Console = true;
        Log.Initialize(config.Logging);
        // The zone note is only logged a few lines later, once the log has been initialized.
        UiClock.Zone = config.Ui.ResolveTimeZone(out var zoneNote);

        // ToString(3) keeps major.minor.build; when the assembly has no version, the message shows
        // an empty slot.
        var version = typeof(Program).Assembly.GetName().Version?.ToString(3);
        Log.Info($"Selvedex {version} — configurazione {AppPaths.ConfigPath}"
                 + (AppPaths.InContainer ? " (container)" : string.Empty));
        foreach (var warning in AppPaths.ConfigWarnings)
        {
            Log.Warn($"configurazione: {warning}");
        }

        if (zoneNote is not null)
        {
            Log.Warn(zoneNote);
        }

        if (AppPaths.SeedNote is { } seed)
        {
            // Un container appena creato: la prima cosa da leggere è la parola d'accesso all'interfaccia.
            Log.Warn(seed);
        }

        foreach (var warning in passwordSetup.Warnings)
        {
            Log.Warn($"password dell'interfaccia: {warning}");
        }

        if (sampleFolder is not null)
        {
            Log.Info($"modalità dimostrativa (--sample): configurazione e dati in una cartella temporanea ({sampleFolder}), cancellata all'uscita; le tue impostazioni, i segreti e i dati non vengono letti né scritti");
        }

        var bonifica = Has(args, "--bonifica");
        // Both numbers fall back to 0 when the flag is absent, has no following value or is not an
        // integer; for example '--port 8080' gives webPort 8080, while '--port abc' gives
        // WebHost.Port.
        var minutes = IntArg(args, "--minutes");
        var port = IntArg(args, "--port");
        var webPort = port > 0 ? port : WebHost.Port;

        // I segreti a riposo stanno nella stessa cartella della configurazione.
        var secretsFolder = Path.GetDirectoryName(Path.GetFullPath(AppPaths.ConfigPath)) ?? AppPaths.ConfigDirectory;
        // The store is opened with the resolved password value, which may be unset; its State
        // decides only which warning is logged below.
        var secrets = new SecretStore(secretsFolder, passwordSetup.Value);
        if (secrets.OpenNote is { } openNote)
        {
            Log.Info($"segreti: {openNote}");
        }

        // Neither state ends the process here: a locked store is reported now and the engine start
        // fails later, while any other state passes without a message.
        switch (secrets.State)
        {
            case SecretStoreState.Locked:
                Log.Warn($"segreti BLOCCATI: {secrets.Problem}. Sbloccali con la password precedente o ricomincia da Impostazioni ▸ Conto; il motore non può partire finché restano bloccati.");
                break;
            case SecretStoreState.LocalKey:
                Log.Warn("segreti cifrati con una chiave locale (secrets.key): senza password dell'interfaccia il server ascolta solo su localhost");
                break;
        }

        // Importazione una tantum dalle variabili d'ambiente della 5.0; in modalità dimostrativa non si tenta.
        ImportOutcome import;
        // The import gets the config path, the secret store, an environment reader and the current
        // UTC time.
        if (!sample)
        {
            import = EnvironmentImport.Run(AppPaths.ConfigPath, secrets, Environment.GetEnvironmentVariable, DateTime.UtcNow);
        }
        else
        {
            import = ImportOutcome.Nothing;
        }

        if (import.Ran)
        {
            Log.Info(import.Imported.Count > 0
                ? $"importazione una tantum dalla 5.0: {string.Join(", ", import.Imported)}"
                : "importazione una tantum dalla 5.0: niente da importare");
            foreach (var note in import.Notes)
            {
                Log.Warn($"importazione: {note}");
            }
        }

        // CopyFrom reloads into the same object before anything else holds it, so every service
        // built below sees the imported values; the log is reconfigured because it was initialized
        // from the old copy.
        if (import.ConfigChanged)
        {
            // La configurazione riscritta dall'importazione: quella letta poco fa non aveva ancora le modifiche.
            config.CopyFrom(ConfigLoader.Load(AppPaths.ConfigPath, out _));
            Log.Reconfigure(config.Logging);
        }

        foreach (var ignored in import.Ignored)
        {
            Log.Warn($"variabile d'ambiente {ignored} ignorata: dalla 5.1 si configura tutto dall'interfaccia, puoi toglierla dal container");
        }

        // The buffer holds the recent events shown by the web view; its size follows BufferedLines
        // and changes through ReconfigureProcess.
        var buffer = new LogBuffer(config.Logging.BufferedLines);
        var versions = new SectionVersions();
        // No context feed exists in sample mode; when present it is disposed when Main returns.
        using var context = sample ? null : new FeedContextProvider(config.Run.DataPath, config.Etoro.UserAgent, config.Run.FeedsBaseUrl);
        // Each publish bumps both the Market and Positions versions, so readers that compare section
        // versions see both as changed.
        context?.Published += _ =>
        {
            versions.Bump(Section.Market);
            versions.Bump(Section.Positions);
        };
        // The refresher exists only with a feed and is ticked by the main loop while the engine is
        // stopped.
        var refresher = context is null ? null : new ContextRefresher(context);

        // Le notifiche leggono le chiavi a ogni evento: il bottone Salva le aggiorna senza riavviare il server.
        await using var hub = new NotifierHub(
            config.Notifications.Telegram,
            sample ? static () => string.Empty : () => secrets.TelegramToken,
            static m => Log.Info(m));

        // The factory builds a fresh engine from the config and the confirmation flag; the broker
        // client is requested with true whenever the run mode is not live. The context! is
        // non-null in every non-sample run, and in sample mode neither the autostart nor the web
        // Start reaches the factory.
        await using var supervisor = new BotSupervisor(config,
            (c, confirmed) => new BasketEngine(c, secrets.Etoro(!Core.Baskets.ExecutionModeExtensions.IsLive(c.Run.Mode)), confirmed,
                context!, hub, versions)
            {
                // --bonifica applies Report to every engine the factory builds (orphans wait for the
                // bonifica); without it, orphans are closed.
                OrphanPolicy = bonifica ? OrphanPolicy.Report : OrphanPolicy.Close,
            },
            hub, versions);
        // ReconfigureAsync applies the Telegram settings now instead of waiting for the first
        // Save.
        if (!sample)
        {
            hub.CommandHandler = new TelegramCommands(supervisor, () => hub.Status).HandleAsync;
            await hub.ReconfigureAsync().ConfigureAwait(false);
        }

        // Supervisor events feed the web log buffer from this point on.
        supervisor.EventLogged += buffer.Add;
        supervisor.AttachLogSink();

        await using var history = new HistoryService(config, key => secrets.Etoro(key));

        // Null hooks in sample mode leave the settings runtime with no notifier to reconfigure and
        // no test message to send.
        var settingsHooks = new SettingsHooks
        {
            ReconfigureProcess = c =>
            {
                Log.Reconfigure(c.Logging);
                buffer.Resize(c.Logging.BufferedLines);
                UiClock.Zone = c.Ui.ResolveTimeZone(out _);
            },
            ReconfigureNotifier = sample ? null : hub.ReconfigureAsync,
            InvalidateHistory = () =>
            {
                history.Invalidate();
                versions.Bump(Section.History);
                versions.Bump(Section.Positions);
            },
            SendTelegramTest = sample ? null : hub.SendTestAsync,
        };
        var settings = new SettingsRuntime(config, AppPaths.ConfigPath, secrets, supervisor, settingsHooks)
        {
            Import = import,
            PasswordSource = passwordSetup.Source,
        };

        var webContext = new WebContext
        {
            Config = config,
            Supervisor = supervisor,
            Log = buffer,
            History = history,
            ConfigPath = AppPaths.ConfigPath,
            Settings = settings,
            Sample = sample,
            Start = sample
                ? static _ => Task.FromResult(new CommandResult(false, "modalità dimostrativa (--sample): il motore non parte"))
                : settings.StartEngineAsync,
            Learn = sample
                ? static () => Task.FromResult(new CommandResult(false, "modalità dimostrativa (--sample): il ciclo d'apprendimento non parte"))
                : () => supervisor.RunLearningCycleAsync(),
            Context = context,
            Telegram = hub.Describe,
        };

        // One source ends the main loop for Ctrl+C, SIGTERM and the --minutes timer, and is also
        // handed to the terminal command reader.
        using var stopping = new CancellationTokenSource();

        // La rete si apre solo con una password impostata: nel container da sé, fuori dal container solo con
        // `--listen-all`; altrimenti il server ascolta solo su localhost.
        var listenAll = WebHost.ListensOnTheNetwork(passwordSetup.IsSet, AppPaths.InContainer, Has(args, "--listen-all"));
        // The listener opens to the network only when a password is set and either the process
        // runs in a container or --listen-all is given.
        WebApplication webApp = WebHost.Build(webContext, webPort, passwordSetup.Value, listenAll);
        try
        {
            // A failed start is caught only as IOException or InvalidOperationException and gives
            // exit 6 before any engine start, after the log and the sample folder are closed as at
            // the normal exit.
            await webApp.StartAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            Log.Error($"il server web non parte sulla porta {webPort}", ex);
            await CloseLogAndSampleFolderAsync().ConfigureAwait(false);
            return 6;
        }

        Log.Info(listenAll
            ? $"interfaccia web in ascolto su http://localhost:{webPort}/ (anche dalla rete, password da {passwordSetup.Source})"
            : passwordSetup.IsSet
                ? $"interfaccia web in ascolto su http://localhost:{webPort}/ (solo localhost, password da {passwordSetup.Source}: fuori dal container la rete si apre solo con --listen-all)"
                : $"interfaccia web in ascolto su http://localhost:{webPort}/ (solo localhost: senza SELVEDEX_PASSWORD il server non ascolta fuori dal computer e non chiede la password)");

        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling the default termination keeps the process alive, so the ordered shutdown
            // after the loop still runs.
            e.Cancel = true;
            Log.Info("Ctrl+C: arresto");
            stopping.Cancel();
        };

        using var signalReg = PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx =>
        {
            // Same approach for SIGTERM; the check logs only once when several signals or a Ctrl+C
            // arrive.
            ctx.Cancel = true;
            if (!stopping.IsCancellationRequested)
            {
                Log.Info("SIGTERM: arresto");
                stopping.Cancel();
            }
        });

        // Every named decision leaves the engine stopped; only the default branch starts it.
        switch (AutostartPolicy.Decide(Has(args, "--no-autostart"), sample, config))
        {
            case AutostartDecision.SyntheticData:
                Log.Warn("modalità dimostrativa (--sample): lo snapshot è finto, il motore non parte");
                break;
            case AutostartDecision.ByFlag:
                Log.Info("motore non avviato (--no-autostart): premi AVVIA nell'interfaccia");
                break;
            case AutostartDecision.Disabled:
                Log.Info("motore non avviato (avvio automatico spento in Impostazioni ▸ Esecuzione): premi AVVIA nell'interfaccia");
                break;
            case AutostartDecision.Suppressed:
                Log.Warn("modalità Live: il motore non parte da solo. I basket aperti hanno solo gli stop nativi finché non premi AVVIA e scrivi CONFERMO LIVE");
                hub.Notify(NotificationKind.Error, "Live: motore fermo",
                    "Il container è ripartito in modalità Live e il motore non parte da solo: i basket aperti hanno solo gli stop nativi. Apri l'interfaccia, premi AVVIA e scrivi CONFERMO LIVE.");
                break;
            default:
                // A failed start leaves the web server running. With --bonifica the recovery is
                // awaited here, so the --minutes timer and the command reader start only after it
                // returns.
                var started = await settings.StartEngineAsync().ConfigureAwait(false);
                if (!started.Ok)
                {
                    Log.Error($"avvio del motore non riuscito: {started.Message}. Il server web resta attivo per correggere la configurazione.");
                }
                else if (bonifica)
                {
                    await HeadlessRunner.BonificaAsync(supervisor, stopping.Token).ConfigureAwait(false);
                }
                break;
        }

        if (minutes > 0)
        {
            Log.Info($"arresto automatico fra {minutes} minuti");
            // The timer starts now, after any autostart or recovery; for example --minutes 30 ends
            // the loop thirty minutes from this point.
            stopping.CancelAfter(TimeSpan.FromMinutes(minutes));
        }

        // The reader runs unawaited; the token only keeps it from starting if shutdown was already
        // requested.
        _ = Task.Run(() => HeadlessRunner.ReadCommandsAsync(supervisor, stopping), stopping.Token);

        // MinValue makes the first status line due on the first tick where the engine is running.
        var lastStatus = DateTime.MinValue;
        try
        {
            while (!stopping.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(1), stopping.Token).ConfigureAwait(false);
                // With StatusSeconds = 60, a status is printed at most once a minute, and only
                // while the engine is running outside sample mode.
                if (DateTime.UtcNow - lastStatus >= TimeSpan.FromSeconds(config.Run.StatusSeconds)
                    && supervisor.State == BotState.Running
                    && !sample)
                {
                    lastStatus = DateTime.UtcNow;
                    HeadlessRunner.PrintStatus(supervisor.Snapshot());
                }

                // A motore fermo il contesto lo aggiorna il refresher.
                if (!supervisor.IsRunning)
                {
                    refresher?.Tick(DateTime.UtcNow, stopping.Token);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }

        try
        {
            // The supervisor stops before the web host. Every exception except out-of-memory is
            // logged, so the web and log cleanup below still runs.
            await supervisor.ShutdownAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Log.Error("arresto del motore non concluso", ex);
        }

        try
        {
            // The web host gets up to five seconds to finish open requests; a cancelled or invalid
            // stop is ignored.
            await webApp.StopAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or InvalidOperationException)
        {
        }

        await CloseLogAndSampleFolderAsync().ConfigureAwait(false);
        return 0;

        // Logs are flushed and closed before the sample folder is deleted, so that deletion is the
        // final step.
        async Task CloseLogAndSampleFolderAsync()
        {
            await Log.FlushAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            await Log.ShutdownAsync().ConfigureAwait(false);
            if (sampleFolder is not null)
            {
                SampleFolders.Delete(sampleFolder);
            }
        }
    }

    /// <summary>
    /// Sonda per l'<c>HEALTHCHECK</c> del container: chiede <c>/api/health</c> al server locale ed esce 0 se
    /// risponde ok, 1 altrimenti.
    /// </summary>
    private static async Task<int> HealthAsync()
    {
        try
        {
            // A timeout surfaces as TaskCanceledException, and a refused connection as
            // HttpRequestException; both give exit 1.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var body = await client.GetStringAsync($"http://127.0.0.1:{WebHost.Port}/api/health")
                .ConfigureAwait(false);
            // A plain substring test matches only the compact form, so a body with "ok": true
            // (with a space) counts as not alive.
            var alive = body.Contains("\"ok\":true", StringComparison.Ordinal);
            // The body is printed either way, so the container log shows why the probe failed.
            Console.WriteLine(body);
            return alive ? 0 : 1;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Console.Error.WriteLine($"server non raggiungibile: {ex.Message}");
            return 1;
        }
    }

    /// <summary>
    /// Flags match case-insensitively anywhere in args, so --Sample also enables sample mode.
    /// </summary>
    private static bool Has(string[] args, string flag) =>
        args.Any(a => a.Equals(flag, StringComparison.OrdinalIgnoreCase));

    private static string? Arg(string[] args, string flag)
    {
        // The loop stops one before the end, so a flag given last has no value and yields null;
        // the first occurrence wins.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (args[i].Equals(flag, StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }

        return null;
    }

    /// <summary>
    /// Missing, non-numeric or overflowing values give 0; a negative number parses as-is and is
    /// then ignored by the &gt; 0 checks on port and minutes.
    /// </summary>
    private static int IntArg(string[] args, string flag) =>
        int.TryParse(Arg(args, flag), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;
}
