/*
 * Runs one trading engine at a time and guards its life cycle: one semaphore lets only one start,
 * stop, shutdown, restart or offline-cycle launch run at a time, and a short lock protects the
 * shared fields (state, current engine with its task and cancellation source, generation counter,
 * registered critical commands, maintenance flag). A start builds the engine through the factory
 * and runs its loop on a background task tagged with a generation number, so a loop that ends late
 * cannot overwrite the state of a newer start. A stop may first send a shutdown command with a
 * time budget, then cancels the loop, waits a bounded time and disposes the engine. Manual
 * commands reach only a running engine, and critical ones are registered so that stop and restart
 * refuse while they are in progress. With the engine off, a learning cycle runs and writes its
 * result to disk while starts are refused; status, snapshots and log events are all read from the
 * same guarded fields.
 */
namespace Selvedex.Engine;

using Selvedex.Core.Baskets;
using Selvedex.Core.Baskets.Learning;
using Selvedex.Core.Notifications;
using Selvedex.Engine.Baskets;
using Selvedex.Engine.Configuration;
using Selvedex.Engine.Logging;
using Selvedex.Engine.Settings;

/// <summary>
/// Il ciclo di vita del motore lasciato fuori dall'interfaccia: avvio, arresto, riavvio,
/// nuove impostazioni, chiusura manuale e riconciliazione manuale, con un solo punto di accesso.
///
/// Prima di questo oggetto l'interfaccia creava e fermava da sola la sua istanza e il servizio
/// faceva la stessa cosa: due istanze viste dallo stesso conto, due loop, doppie aperture.
/// </summary>
public sealed partial class BotSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Quanto il motore aspetta al massimo un comando di stop prima di fermarsi lo stesso:
    /// il broker può stare lento e l'utente non aspetta in eterno.
    /// </summary>
    internal TimeSpan ShutdownBudget { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Quanto si aspetta al massimo che il motore conceda la tregua per il cambio account.
    /// </summary>
    internal TimeSpan SwitchCheckWait { get; set; } = TimeSpan.FromSeconds(30);

    private readonly BotConfig _config;
    /// <summary>
    /// Builds an engine from the configuration and the flag that says live trading was confirmed;
    /// the constructor supplies a BasketEngine factory when none is given.
    /// </summary>
    private readonly Func<BotConfig, bool, IEngine> _factory;
    /// <summary>
    /// Short critical sections only: every use is a synchronous scope that reads or writes fields
    /// and is never held across an await, so slow engine calls always run outside it.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Serializes the public life-cycle entry points; StartCoreAsync and StopCoreAsync assume it is
    /// held, and because it is not reentrant RestartAsync calls those core methods directly instead
    /// of StartAsync and StopAsync.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);

    // I comandi critici in corso: finché uno non è concluso, arresto e riavvio restano fuori.
    private readonly List<EngineCommand> _critical = [];
    /// <summary>
    /// Runs and reports the learning cycle that happens while the engine is off; its Changed
    /// callback is wired in the constructor.
    /// </summary>
    private readonly CycleRunner _offline = new();
    /// <summary>
    /// Cancelled first thing in DisposeAsync and disposed last.
    /// </summary>
    private readonly CancellationTokenSource _disposing = new();
    /// <summary>
    /// Wait bounds: 15 s for the engine to accept a Learn command, 45 s for a cancelled loop to
    /// exit, 5 s for cancelling an account-switch truce.
    /// </summary>
    private static readonly TimeSpan LearnCommandWait = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan LoopStopWait = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan SwitchCancelWait = TimeSpan.FromSeconds(5);
    /// <summary>
    /// The current engine, its cancellation source and its loop task are set together on start and
    /// cleared together on stop or release, always under _gate.
    /// </summary>
    private IEngine? _engine;
    private CancellationTokenSource? _engineCts;
    private Task? _engineTask;
    /// <summary>
    /// Starts as Stopped; Starting and Stopping are transient, and Faulted keeps the engine
    /// referenced until the next start or learning cycle releases it.
    /// </summary>
    private BotState _state = BotState.Stopped;
    private string? _error;
    private DateTime? _startedUtc;
    private bool _startedLive;
    /// <summary>
    /// Last view of a released engine, used by Status when no engine is present.
    /// </summary>
    private EngineView? _lastView;
    /// <summary>
    /// Incremented on every start; the background loop and the stop path remember the value they
    /// began with and only touch state while it still matches. Example: start as generation 1,
    /// stop, start as generation 2; if the old loop finishes late it sees 2 ≠ 1 and leaves the
    /// state alone.
    /// </summary>
    private long _generation;

    // Il ciclo di apprendimento a motore fermo corre qui invece che nell'interfaccia:
    // l'interfaccia può smontarsi mentre il processo resta acceso, e il ciclo (alcuni minuti,
    // scrive pesi e ledger) non chiede permesso a nessuno.
    private bool _maintenanceActive;
    /// <summary>
    /// The offline cycle's task; DisposeAsync waits on it for up to 10 s, and
    /// FinishOfflineCycleAsync clears it together with _maintenanceActive.
    /// </summary>
    private Task? _maintenance;

    /// <summary>
    /// Both the default engine factory and the offline runner report to the same Versions counters,
    /// so the interface sees engine and learning changes through a single set of sections.
    /// </summary>
    public BotSupervisor(BotConfig config, Func<BotConfig, bool, IEngine>? factory = null,
        INotifier? notifier = null, SectionVersions? versions = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        // Il supervisor è il proprietario unico dei contatori: i codici di stato
        // devono poter puntare al suo, non a quello interno del motore.
        Versions = versions ?? new SectionVersions();
        // The notifier and the shared counters are captured by the default factory, so every
        // engine it builds bumps the supervisor's sections rather than its own.
        _factory = factory ?? ((c, confirmed) => new BasketEngine(c, null, confirmed, null, notifier, Versions));
        // Any change in the offline runner's status bumps only the Learning section.
        _offline.Changed = () => Versions.Bump(Section.Learning);
    }

    /// <summary>L'addestramento usato dal ciclo di apprendimento a motore fermo.</summary>
    public Func<CycleInputs, IProgress<string>, CancellationToken, CycleResult>? CycleTrainer
    {
        get => _offline.Trainer;
        set => _offline.Trainer = value;
    }

    /// <summary>
    /// Com'è andato il ciclo di apprendimento a motore fermo (attivo, concluso, esito e
    /// quando l'applicazione ha trovato la base diversa): il pannello del menu lo mostra
    /// a motore fermo, dove il codice di stato LearningLive non vede nulla.
    /// </summary>
    public CycleRunStatus OfflineCycle => _offline.Status;

    /// <summary>
    /// Il rapporto dell'apprendimento dal motore corrente, finché è in avvio, in marcia o in
    /// arresto; altrimenti null.
    /// </summary>
    public LearningLiveReport? LearningLive()
    {
        // State and engine are copied under the lock and the engine's report is read outside it; a
        // faulted engine that has not yet been released is still referenced but gives null here
        // because its state is Faulted.
        IEngine? engine;
        BotState state;
        using (_gate.EnterScope())
        {
            engine = _engine;
            state = _state;
        }
        if (state is not (BotState.Starting or BotState.Running or BotState.Stopping)) return null;
        return engine?.Learning;
    }

    /// <summary>
    /// Un ciclo a motore fermo è in corso, in qualunque contenitore: l'interfaccia e il
    /// pannello usano lo stesso valore, così il secondo punto lascia il bottone spento e
    /// il diario finito.
    /// </summary>
    public bool MaintenanceRunning
    {
        get { using (_gate.EnterScope()) return _maintenanceActive; }
    }

    public BotConfig Config => _config;

    /// <summary>
    /// Contatori per sezione: salgono ad ogni modifica alle impostazioni e ad ogni cambio di
    /// stato o di contenuto del pannello, così l'avanzamento dice quali componenti rifare.
    /// </summary>
    public SectionVersions Versions { get; }

    /// <summary>Disco e lavorazioni in arrivo, letti dall'interfaccia.</summary>
    public Func<HostStatus>? HostStatusProvider { get; set; }

    /// <summary>La configurazione effettiva delle strategie (incluso il selezionato da output\wfv\).</summary>
    public Func<Selvedex.Core.Baskets.BasketStrategyConfig>? StrategyProvider { get; set; }

    public BotState State
    {
        // Each read takes the lock, so IsRunning and similar members see one consistent value per
        // call.
        get { using (_gate.EnterScope()) return _state; }
    }

    public bool IsRunning => State is BotState.Starting or BotState.Running;

    /// <summary>
    /// Il motore corrente gira in live.
    /// </summary>
    public bool RunningLive
    {
        // The pattern `is A or B` applies to _state only, so the result needs both the live flag
        // and a Starting or Running state.
        get { using (_gate.EnterScope()) return _startedLive && _state is BotState.Starting or BotState.Running; }
    }

    /// <summary>
    /// Aggancia il diario della console dell'avvio interattivo a questo supervisor: il motore,
    /// le finestre e il codice delle risoluzioni scrivono ancora col metodo statico di sempre,
    /// così diario, stato e pannello aperto leggono la stessa riga senza metodi in più sul
    /// percorso già testato. Senza questo aggancio non succede nulla, quindi i test del motore
    /// e chi il diario non lo sceglie restano come stanno (src\Engine\Logging\Log.cs: Sink).
    /// </summary>
    public void AttachLogSink() => Log.Sink = RecordEvent;

    /// <summary>Stacca il diario.</summary>
    public void DetachLogSink() => Log.Sink = null;

    public async Task<CommandResult> StartAsync(bool liveConfirmed = false)
    {
        // The semaphore has no timeout: a start waits behind a stop that is still waiting on its
        // shutdown budget.
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try { return await StartCoreAsync(liveConfirmed).ConfigureAwait(false); }
        finally { _lifecycle.Release(); }
    }

    public async Task<CommandResult> StopAsync(bool closeBaskets = true)
    {
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try { return await StopCoreAsync(closeBaskets, shutdown: false).ConfigureAwait(false); }
        finally { _lifecycle.Release(); }
    }

    /// <summary>
    /// Arresto per la chiusura dell'applicazione: chiude i basket standard quando
    /// <c>run.closeOnShutdown</c> è acceso, poi ferma il loop.
    /// </summary>
    public async Task<CommandResult> ShutdownAsync()
    {
        // Unlike StopAsync, a critical command in progress does not block this path; it gets the
        // shutdown budget to finish.
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try { return await StopCoreAsync(closeBaskets: true, shutdown: true).ConfigureAwait(false); }
        finally { _lifecycle.Release(); }
    }

    /// <summary>
    /// Riavvio senza chiusura dei basket: arresto e nuovo avvio, solo a motore in marcia e
    /// senza comandi critici in corso.
    /// </summary>
    public async Task<RestartResult> RestartAsync(string reason, bool liveConfirmed,
        Func<CommandResult?>? beforeStart = null)
    {
        // Holds the semaphore across both stop and start, so no other start or stop can slip in
        // between.
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            string? busy;
            using (_gate.EnterScope())
            {
                // Only a Running engine is restarted; Starting, Stopping, Stopped and Faulted are
                // all answered without touching anything.
                if (_state != BotState.Running) return new RestartResult(false,
                    new CommandResult(false, "il motore non è in esecuzione: nessun riavvio, le impostazioni valgono al prossimo avvio"));
                // The critical check uses the same lock scope as the state check, so both describe
                // the same moment.
                busy = CriticalInProgress();
            }
            if (busy is not null)
            {
                Log.Warn($"riavvio automatico non eseguito ({reason}): {busy} in corso");
                return new RestartResult(false, Refused(busy + " in corso: il motore non viene riavviato finché non è concluso"));
            }
            Log.Info("riavvio automatico del motore: " + reason);
            // Baskets stay open: closeBaskets is false, so no shutdown command is sent unless a
            // critical command is in progress.
            var stop = await StopCoreAsync(closeBaskets: false, shutdown: false).ConfigureAwait(false);
            if (!stop.Ok)
            {
                Log.Warn("riavvio automatico non eseguito: " + stop.Message);
                return new RestartResult(false, stop);
            }
            // A non-null result from the hook means do not start; the first value of RestartResult
            // is still true because the stop already happened.
            var gate = beforeStart?.Invoke();
            if (gate is not null)
            {
                Log.Warn("il motore non è ripartito dopo il riavvio automatico: " + gate.Value.Message);
                return new RestartResult(true, gate.Value);
            }
            var start = await StartCoreAsync(liveConfirmed).ConfigureAwait(false);
            if (!start.Ok) Log.Warn("il motore non è ripartito dopo il riavvio automatico: " + start.Message);
            return new RestartResult(true, start);
        }
        finally { _lifecycle.Release(); }
    }

    async Task<CommandResult> StartCoreAsync(bool liveConfirmed)
    {
        // A Faulted or self-stopped engine is still referenced here; it is released first,
        // otherwise its stale task and cancellation source would be overwritten without being
        // disposed.
        await ReleaseFinishedEngineCoreAsync().ConfigureAwait(false);
        IEngine engine;
        long generation;
        CancellationTokenSource cts;
        Task task;
        using (_gate.EnterScope())
        {
            // Faulted and Stopped both fall through, so a start is the way out of a fault.
            if (_state is BotState.Running or BotState.Starting) return new CommandResult(false, "il bot è già in esecuzione");
            if (_state == BotState.Stopping) return new CommandResult(false, "l'esecuzione precedente si sta ancora fermando");
            // Il ciclo a motore fermo fissa configurazione e memoria per la sua corsa: partire
            // mentre è in corso lascerebbe il motore a leggere quel che lui sta scrivendo.
            if (_maintenanceActive) return Refused("ciclo di apprendimento a motore fermo in corso: AVVIA è bloccato finché non finisce (di solito pochi secondi)");
            _state = BotState.Starting;
            _error = null;
            // The new generation is taken in the same scope as the switch to Starting, so the loop
            // and this method agree on which start they belong to.
            generation = ++_generation;
        }
        Log.Info("── avvio richiesto ──");
        // Construction runs outside the lock because it may be slow or throw; a throw leaves the
        // supervisor Faulted with the exception message and no engine.
        try { engine = _factory(_config, liveConfirmed); }
        catch (Exception ex)
        {
            using (_gate.EnterScope()) { _state = BotState.Faulted; _error = ex.Message; }
            Versions.Bump(Section.System);
            Log.Error("non sono riuscito a costruire il motore", ex);
            return new CommandResult(false, ex.Message);
        }
        cts = new CancellationTokenSource();
        using (_gate.EnterScope())
        {
            _engine = engine;
            _engineCts = cts;
            _startedUtc = DateTime.UtcNow;
            // Live is taken from the configured mode, not from liveConfirmed, which only goes to
            // the factory.
            _startedLive = _config.Run.Mode.IsLive();
        }
        // Un avvio cambia quasi tutto il pannello (stato, header, socket, diario): si rifà tutto.
        Versions.BumpAll();
        {
            var token = cts.Token;
            // Task.Run keeps any synchronous work at the start of RunAsync off the caller's
            // thread.
            task = Task.Run(() => RunEngineAsync(engine, generation, token));
        }
        using (_gate.EnterScope())
        {
            _engineTask = task;
            // Moves to Running only if nothing happened meanwhile: a loop that already failed has
            // set Faulted, and that state is kept.
            if (_state == BotState.Starting && _generation == generation) _state = BotState.Running;
        }
        // Un fallimento immediato (prova di connessione al primo avvio) rende un esito chiaro.
        await Task.WhenAny(task, Task.Delay(1500)).ConfigureAwait(false);
        using (_gate.EnterScope())
        {
            // Matching generation keeps a fault from an older loop from being reported as this
            // start's failure.
            if (_state == BotState.Faulted && _generation == generation)
                return new CommandResult(false, _error ?? "avvio fallito");
        }
        return new CommandResult(true, "bot avviato");
    }

    /// <summary>
    /// Runs on the pool until the loop ends; it never throws, and every exit bumps all sections.
    /// </summary>
    async Task RunEngineAsync(IEngine engine, long generation, CancellationToken ct)
    {
        Exception? failure = null;
        try
        {
            await engine.RunAsync(ct).ConfigureAwait(false);
            // Il loop ripara le eccezioni ed esce solo alla cancellazione: un'uscita pulita
            // mentre ci stiamo ancora seguendo significa che il motore si è spento da solo.
            // Prima si usciva in silenzio e lo stato restava «in esecuzione», col pallino
            // acceso su un processo morto.
            if (!ct.IsCancellationRequested)
            {
                failure = new InvalidOperationException("il ciclo del motore è finito senza che nessuno lo fermasse");
                Log.Error("il motore si è fermato da solo", failure);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            failure = ex;
            Log.Error("il motore si è fermato con un errore", ex);
        }
        using (_gate.EnterScope())
        {
            // Solo se siamo ancora noi il motore corrente: uno stop esplicito ha già cambiato stato.
            if (_generation == generation && _state is BotState.Starting or BotState.Running)
            {
                _state = failure is null ? BotState.Stopped : BotState.Faulted;
                // On a clean self-stop the previous error text is kept rather than cleared.
                _error = failure?.Message ?? _error;
            }
        }
        // Anche chi si è fermato da solo deve accorgersene: il pannello rilegge lo stato a
        // ogni giro.
        Versions.BumpAll();
    }

    /// <summary>
    /// Arresta il motore in corso. Se <paramref name="closeBaskets"/> è vero e
    /// <c>run.closeOnShutdown</c> è attivo, il comando di chiusura parte prima e nessuno
    /// torna finché i basket non sono usciti o il budget non è scaduto.
    ///
    /// Con <paramref name="shutdown"/> (l'uscita dal programma) l'arresto procede anche con
    /// un comando critico in corso, che ha il budget dell'arresto per concludersi.
    /// </summary>
    async Task<CommandResult> StopCoreAsync(bool closeBaskets, bool shutdown)
    {
        IEngine? engine;
        CancellationTokenSource? cts;
        Task? task;
        long generation;
        string? busy;
        bool forClose;
        using (_gate.EnterScope())
        {
            // Faulted passes this check, so stopping a faulted engine goes through the normal
            // epilogue and ends in Stopped.
            if (_state is BotState.Stopped or BotState.Stopping) return new CommandResult(false, "il bot non è in esecuzione");
            busy = CriticalInProgress();
            // Without the shutdown flag a critical command blocks the stop; with it the stop goes
            // on and the shutdown command below gives that command the budget to finish.
            if (busy is not null && !shutdown) return Refused(busy + " in corso: il motore non si ferma finché non è concluso, per non lasciarlo a metà; riprova fra poco");
            _state = BotState.Stopping;
            engine = _engine;
            cts = _engineCts;
            task = _engineTask;
            generation = _generation;
        }
        // Lo stato cambia subito (Stop → Stopping), così l'interfaccia aggiorna ora
        // anche mentre aspetta la chiusura dei basket.
        Versions.Bump(Section.System);
        // Baskets are closed only when the caller asks and run.closeOnShutdown is on; otherwise
        // the shutdown command is sent only to wait for a critical command.
        forClose = closeBaskets && _config.Run.CloseOnShutdown;
        Log.Info(!closeBaskets ? "── arresto per il riavvio (i basket restano aperti) ──"
            : forClose ? "── arresto richiesto: chiudo i basket prima (closeOnShutdown) ──"
            : "── arresto richiesto ──");
        try
        {
            // A loop that has already ended cannot take a command, so it goes straight to the
            // epilogue.
            if (engine is not null && task is not null && !task.IsCompleted
                && (forClose || busy is not null))
                await ShutdownCommandAsync(engine, close: forClose, busy).ConfigureAwait(false);
        }
        finally { await FinishStopAsync(engine, cts, task, generation).ConfigureAwait(false); }
        Log.Info("bot fermo");
        return new CommandResult(true, "bot fermo");
    }

    /// <summary>
    /// Il comando di arresto con il suo budget: il motore chiude i basket se richiesto, o
    /// conclude il comando critico in corso, prima che il loop venga cancellato.
    /// </summary>
    async Task ShutdownCommandAsync(IEngine engine, bool close, string? busy)
    {
        // The Argument text is the only thing that tells the engine whether to close baskets.
        var command = new EngineCommand(
            EngineCommandKind.Shutdown,
            Argument: close ? EngineCommand.CloseAll : string.Empty,
            Reason: close ? "arresto del motore (closeOnShutdown)" : "arresto del motore");
        var budget = ShutdownBudget;
        // The budget is read once, so the time in the timeout message matches the time actually
        // waited.
        using var wait = new CancellationTokenSource(budget);
        try
        {
            var result = await engine.ExecuteAsync(command, wait.Token).ConfigureAwait(false);
            if (!result.Ok) Log.Warn("arresto: " + result.Message);
        }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException)
        {
            Log.Warn(close
                ? "chiusura dei basket all'arresto non conclusa entro " + budget.TotalSeconds.ToString("0") + " s: il motore si ferma comunque, ciò che resta aperto ha solo gli stop nativi"
                : $"{busy} non concluso entro " + budget.TotalSeconds.ToString("0") + " s: il motore si ferma comunque");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Log.Error("chiusura dei basket all'arresto non riuscita", ex);
        }
    }

    /// <summary>
    /// L'epilogo dell'arresto: cancella il loop, ne aspetta l'uscita per un tempo limitato,
    /// rilascia il motore e aggiorna lo stato.
    /// </summary>
    async Task FinishStopAsync(IEngine? engine, CancellationTokenSource? cts, Task? task, long generation)
    {
        // Cancelling first makes the loop's wait end with our token set, which RunEngineAsync
        // treats as a normal end.
        if (cts is not null) await cts.CancelAsync().ConfigureAwait(false);
        if (task is not null)
        {
            // After 45 s a TimeoutException is logged and the engine is disposed while the loop
            // may still be running.
            try { await task.WaitAsync(LoopStopWait).ConfigureAwait(false); }
            catch (TimeoutException)
            {
                Log.Warn(FormattableString.Invariant($"il motore non si è fermato entro {LoopStopWait.TotalSeconds:0} s"));
            }
        }
        // The view is read before disposal so the last frame stays available to Status after the
        // engine is gone.
        var view = engine?.View;
        if (engine is not null)
        {
            try { await engine.DisposeAsync().ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Log.Warn("motore non rilasciato del tutto: " + ex.Message);
            }
        }
        cts?.Dispose();
        using (_gate.EnterScope())
        {
            // Fields are reset only if no newer start has taken over; under the life-cycle
            // semaphore the generation normally still matches.
            if (_generation == generation)
            {
                _lastView = view ?? _lastView;
                _engine = null;
                _engineTask = null;
                _engineCts = null;
                _state = BotState.Stopped;
                _startedLive = false;
            }
        }
        Versions.BumpAll();
    }

    /// <summary>
    /// Riscrive le sezioni le cui etichette contengono alcuni di <paramref name="paths"/>,
    /// nel punto sicuro più vicino. Vale solo a motore acceso: da fermo il chiamante salva e
    /// basta, e la lettura di avvio prende il resto.
    /// </summary>
    public async Task<(bool, CommandResult)> ApplySettingsAsync(IEnumerable<string> paths, string reason, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // Stopped engine: the first value false means nothing was applied live, while the result
        // is a success because saving alone is enough.
        if (!IsRunning) return (false, new CommandResult(true, "motore fermo: vale al prossimo avvio"));
        var result = await ExecuteAsync(
            new EngineCommand(EngineCommandKind.ApplySettings, string.Join(',', paths), reason), ct).ConfigureAwait(false);
        // The first value is true when the engine is still running or the command succeeded.
        // Example: the engine stops during the command and the result fails, giving false so the
        // caller knows the change waits for the next start.
        return (IsRunning || result.Ok, result);
    }

    /// <summary>
    /// Inoltra un comando al motore in marcia; i comandi critici restano registrati finché
    /// non sono conclusi.
    /// </summary>
    public async Task<CommandResult> ExecuteAsync(EngineCommand command, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(command);
        var critical = command.IsCritical;
        IEngine? engine;
        BotState state;
        using (_gate.EnterScope())
        {
            state = _state;
            // Only Running takes commands; Starting and Stopping get a refusal with a reason,
            // while Stopped and Faulted get a plain failure without a code.
            engine = state == BotState.Running ? _engine : null;
            // The critical command is registered in the same scope as the state read, so a stop
            // cannot pass between the check and the registration.
            if (engine is not null && critical) _critical.Add(command);
        }
        if (engine is null)
        {
            return state switch
            {
                BotState.Starting => Refused("il motore si sta avviando: riprova fra qualche secondo"),
                BotState.Stopping => Refused("il motore si sta fermando: comando non eseguito"),
                _ => new CommandResult(false, "il bot non è in esecuzione"),
            };
        }
        try { return await engine.ExecuteAsync(command, ct).ConfigureAwait(false); }
        catch (TimeoutException)
        {
            // Il broker è lento o il corpo gira piano: il comando resta in coda e il motore
            // lo prende da sé, ma l'esito reale non torna qui — l'interfaccia lo segue nel
            // diario.
            Log.Warn($"comando {command.Kind} senza risposta entro 120 s: resta in coda, il motore lo esegue appena è libero");
            // The "timeout" code lets callers such as PrepareAccountSwitchAsync tell this case
            // apart from an uncoded failure.
            return new CommandResult(false, critical
                ? "il motore non ha risposto entro 120 s; il comando (" + command.Describe() + ") resta in coda o in corso e il motore lo porta a termine: FERMA e i riavvii aspettano che sia concluso; l'esito sarà nel log"
                : "il motore non ha risposto entro 120 s: il comando resta in coda e lo esegue appena è libero; l'esito sarà nel log")
                { Code = "timeout" };
        }
        finally
        {
            // The registration ends however the call ends, success, timeout or exception, so stop
            // and restart are no longer held back by it.
            if (critical)
                using (_gate.EnterScope()) _critical.Remove(command);
        }
    }

    /// <summary>
    /// The basket name travels as the command detail; whether it counts as critical is decided by
    /// the command itself.
    /// </summary>
    public Task<CommandResult> CloseAsync(string basket, CancellationToken ct)
        => ExecuteAsync(new EngineCommand(EngineCommandKind.Close, basket, "chiusura manuale"), ct);

    /// <summary>
    /// Chiede al motore in marcia la tregua per il cambio account
    /// (Impostazioni): a motore spento non c'è scritta da garantire, il salvataggio
    /// torna subito (null); se il comando non è stato possibile (motore in avvio o in arresto,
    /// timeout, comando non riconosciuto) dice il perché e il chiamante sceglie se fermarsi
    /// comunque.
    /// </summary>
    public async Task<CommandResult?> PrepareAccountSwitchAsync(string what, CancellationToken ct)
    {
        IEngine? engine;
        BotState state;
        using (_gate.EnterScope())
        {
            engine = _engine;
            state = _state;
        }
        switch (state)
        {
            case BotState.Stopping:
                // Refusals carry the "refused" code, which the caller can use to choose whether to
                // stop anyway.
                return Refused("il motore si sta fermando: riprova fra qualche secondo");
            case BotState.Starting:
            // A Running engine whose decision loop has not started yet is refused like one still
            // starting.
            case BotState.Running when engine is not null && !engine.LoopStarted:
                return Refused("il motore si sta avviando (verifica, riscaldamento, riconciliazione) e non ha ancora letto il suo stato: riprova appena il ciclo di decisione è partito");
        }
        // Stopped or Faulted: null tells the caller no truce is needed and the save can go ahead.
        if (state != BotState.Running || engine is null) return null;
        // Linked source: the caller's cancellation and the SwitchCheckWait deadline both end the
        // wait.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(SwitchCheckWait);
        try
        {
            var prepared = await ExecuteAsync(
                new EngineCommand(EngineCommandKind.PrepareAccountSwitch, what, "impostazioni"),
                cts.Token).ConfigureAwait(false);
            // A success or any coded result (refused, timeout) is passed on as is; an uncoded
            // failure comes from ExecuteAsync finding the engine no longer running.
            if (prepared.Ok || prepared.Code.Length > 0) return prepared;
            return Refused("il motore ha cambiato stato durante il controllo (" + prepared.Message + "): riprova");
        }
        catch (OperationCanceledException)
        {
        }
        await CancelAccountSwitchAsync("il motore non ha risposto in tempo").ConfigureAwait(false);
        return Refused(FormattableString.Invariant(
            $"il motore è occupato e non ha risposto entro {SwitchCheckWait.TotalSeconds:0} s: riprova fra poco"));
    }

    /// <summary>
    /// Toglie la tregua se il motore è ancora in marcia, per non lasciare il loop fermo
    /// quando il salvataggio non si fa più (l'utente ha cambiato idea); a motore spento non
    /// c'è nulla da togliere.
    /// </summary>
    public async Task CancelAccountSwitchAsync(string reason)
    {
        IEngine? engine;
        // Only a Running engine can hold a truce; in any other state there is nothing to withdraw.
        using (_gate.EnterScope()) engine = _state == BotState.Running ? _engine : null;
        if (engine is null) return;
        try
        {
            using var wait = new CancellationTokenSource(SwitchCancelWait);
            var cancelled = await engine.ExecuteAsync(
                new EngineCommand(EngineCommandKind.CancelAccountSwitch, string.Empty, reason),
                wait.Token).ConfigureAwait(false);
            // A reply that arrives but is not a success is only logged; this method never reports
            // failure to the caller.
            if (!cancelled.Ok) Log.Warn("cambio annullato ma il motore non l'ha preso: " + cancelled.Message);
        }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException)
        {
            Log.Warn("cambio annullato: il motore lo prenderà appena libero (resta in coda)");
        }
    }

    /// <summary>
    /// Il nome di ciò che il motore ha in canna fuori dal loop, o null: il pannello lo mostra
    /// tra i conti, e il portale delle impostazioni lo legge per non partire insieme a una
    /// scrittura in corso.
    /// </summary>
    public string? CommandInProgress { get { using (_gate.EnterScope()) return CriticalInProgress(); } }

    /// <summary>
    /// Il comando che oggi non deve essere interrotto: prima quelli passati dal supervisor,
    /// poi quello che il motore dichiara in corso.
    /// </summary>
    string? CriticalInProgress() =>
        _critical.Count > 0
            ? _critical[0].Describe()
            : _engine?.CriticalCommand;

    /// <summary>
    /// Ciclo di apprendimento a motore fermo comandabile
    /// senza interfaccia. Il comando segue il motore se acceso e parte subito a motore spento;
    /// rifiutato se un altro ciclo è in corso o il motore si sta avviando o fermando.
    /// </summary>
    public async Task<CommandResult> RunLearningCycleAsync(CancellationToken ct = default)
    {
        // Il supervisor possiede i codici e il diario unico: la
        // strada dell'interfaccia, quella del pannello terminale e quella del servizio
        // passano di qui.
        IEngine? engine;
        BotState state;
        bool busy;
        using (_gate.EnterScope())
        {
            engine = _engine;
            state = _state;
            busy = _maintenanceActive;
        }
        if (busy)
        {
            var status = _offline.Status;
            return Refused(FormattableString.Invariant(
                $"ciclo già in corso a motore fermo dalle {status.RunningSinceUtc:HH:mm} UTC (fase: {status.Phase})"));
        }

        // Only transient states and a Running engine are handled here; Stopped and Faulted fall
        // through to the offline path below.
        switch (state)
        {
            case BotState.Starting:
            case BotState.Stopping:
            // Running with no engine is treated as a transition still in progress.
            case BotState.Running when engine is null:
                return Refused("il motore si sta avviando o fermando: riprova fra qualche secondo");
            case BotState.Running when engine is not null && !engine.LoopStarted:
                // Il comando nel motore in avvio lo scarterebbe col codice no-loop
                // (BasketEngine.cs: case CommandKind.Learn): meglio dirlo subito, con la stessa formula.
                return Refused("il motore si sta avviando (verifica, riscaldamento, riconciliazione): «Esegui ciclo» è disponibile appena il ciclo di decisione è partito");
            // With a running engine the cycle is the engine's own Learn command, waited on for at
            // most 15 s.
            case BotState.Running when engine is not null:
            {
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
                wait.CancelAfter(LearnCommandWait);
                try
                {
                    var fromEngine = await engine.ExecuteAsync(
                        new EngineCommand(EngineCommandKind.Learn, string.Empty, "ciclo di apprendimento dall'interfaccia"),
                        wait.Token).ConfigureAwait(false);
                    return fromEngine;
                }
                catch (Exception ex) when ((ex is OperationCanceledException or TimeoutException) && !ct.IsCancellationRequested)
                {
                    // Il comando resta nella coda: il motore lo prende appena è libero.
                    return new CommandResult(true, "il motore è occupato (un comando in corso): il ciclo parte appena prende il comando");
                }
            }
        }

        // Il motore è spento: il lifecycle tiene fuori gli avvii mentre il ciclo parte,
        // dopo aver staccato un eventuale motore morto.
        await _lifecycle.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await ReleaseFinishedEngineCoreAsync().ConfigureAwait(false);
            // Runs while the semaphore is still held, so no start interleaves; StartCoreAsync also
            // refuses for as long as _maintenanceActive is set.
            return StartOfflineCycle();
        }
        finally { _lifecycle.Release(); }
    }

    /// <summary>
    /// Stacca un motore morto (fault o stop da solo) prima che un nuovo avvio o un nuovo
    /// ciclo ne aspetti l'uscita all'infinito: il loop viene atteso per un tempo limitato e
    /// poi staccato comunque - resta vivo in background, ma nessuno aspetta più la sua fine.
    /// </summary>
    async Task ReleaseFinishedEngineCoreAsync()
    {
        IEngine? finished;
        CancellationTokenSource? cts;
        Task? task;
        using (_gate.EnterScope())
        {
            // Only a finished engine that is still referenced is released; Starting, Running and
            // Stopping leave everything as it is.
            if (_state is not (BotState.Stopped or BotState.Faulted) || _engine is null) return;
            finished = _engine;
            cts = _engineCts;
            task = _engineTask;
            // Fields are cleared under the lock before the slow wait, so concurrent readers
            // already see no engine.
            _lastView = finished.View ?? _lastView;
            _engine = null;
            _engineTask = null;
            _engineCts = null;
        }
        // WhenAny never throws, so a faulted or hung loop cannot block this; after 45 s disposal
        // goes ahead.
        if (task is not null) await Task.WhenAny(task, Task.Delay(LoopStopWait)).ConfigureAwait(false);
        try { await finished.DisposeAsync().ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { Log.Warn("motore in errore non rilasciato del tutto: " + ex.Message); }
        cts?.Dispose();
    }

    /// <summary>
    /// The "refused" code marks answers given without touching the engine, so callers can tell them
    /// from engine failures.
    /// </summary>
    static CommandResult Refused(string message) => new(false, message) { Code = "refused" };

    /// <summary>
    /// Resolves to &lt;DataPath&gt;/state/instance.lock.
    /// </summary>
    string InstanceLockPath =>
        Path.Combine(_config.Run.DataPath, "state", "instance.lock");

    /// <summary>
    /// Owns the held instance lock and the maintenance flag: whatever the outcome, both are
    /// released in the finally block at the end.
    /// </summary>
    async Task FinishOfflineCycleAsync(InstanceLock held, BasketStrategyConfig strategy)
    {
        try
        {
            var (trained, failure) = await _offline.WaitAndTakeAsync().ConfigureAwait(false);
            var now = DateTime.UtcNow;
            if (trained is null)
            {
                // Cancellation is recorded as "annullato" and is not logged as an error; a missing
                // failure is recorded as an unknown error.
                var reason = failure is OperationCanceledException ? "annullato" : failure?.Message ?? "errore sconosciuto";
                _offline.Failed("offline", reason, now);
                if (failure is not OperationCanceledException) Log.Error("ciclo di apprendimento a motore fermo fallito", failure);
                return;
            }
            // Applica e salva qui, non nella finestra: sono questi i dati che i nuovi avvii caricano
            // e che in questo caso ci servono sul disco prima dell'avvio.
            var ledger = new Ledger(Path.Combine(_config.Run.DataPath, "ledger"));
            try
            {
                var state = new LearningState(_config.Run.DataPath, _config.Run.KnowledgePath, ledger, strategy);
                try
                {
                    // The runner is marked completed only after Apply returns; if Apply throws,
                    // the outer catch marks it failed instead.
                    var applied = state.Apply(trained, now);
                    _offline.Completed("offline", trained.DurationMs, now);
                    Log.Info(FormattableString.Invariant(
                        $"ciclo di apprendimento a motore fermo applicato: v{applied.Version}, {applied.Rows} basket, addestrato in {trained.DurationMs} ms; {applied.Summary}"));
                }
                finally { state.Dispose(); }
            }
            finally { ledger?.Dispose(); }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // L'esito non cancella pesi e ledger già salvati.
            _offline.Failed("offline", ex.Message, DateTime.UtcNow);
            Log.Error("ciclo di apprendimento a motore fermo non applicato", ex);
        }
        finally
        {
            // The instance lock is released before the flag is cleared, so a start that sees the
            // flag cleared does not find the lock still held.
            held.Dispose();
            using (_gate.EnterScope()) { _maintenanceActive = false; _maintenance = null; }
            Versions.Bump(Section.Learning);
        }
    }

    /// <summary>
    /// Lo stato per l'esterno: da fermo, dal motore in corso, dall'ultimo fotogramma.
    /// </summary>
    public EngineStatus Status()
    {
        IEngine? engine;
        BotState state;
        string? error;
        DateTime? startedUtc;
        EngineView? lastView;
        // All five fields are read in one scope, so the returned status never mixes two moments.
        using (_gate.EnterScope()) { engine = _engine; state = _state; error = _error; startedUtc = _startedUtc; lastView = _lastView; }
        var view = engine?.View;
        // The start time is hidden only when Stopped and stays visible when Faulted; the last
        // field falls back to the saved view when there is no live engine.
        return new EngineStatus(state, error, state == BotState.Stopped ? null : startedUtc, view, view ?? lastView);
    }

    /// <summary>
    /// Il pannello per la socket: la riga aperta prima dell'avvio, quella del motore dopo.
    /// Entrambe nel formato dell'interfaccia.
    /// </summary>
    public BotSnapshot Snapshot()
    {
        IEngine? engine;
        BotState state;
        string? error;
        DateTime? startedUtc;
        using (_gate.EnterScope()) { engine = _engine; state = _state; error = _error; startedUtc = _startedUtc; }
        // A faulted engine that is still referenced gets the idle snapshot, built from the
        // configuration and the effective strategies.
        var snapshot = engine is null || state is BotState.Stopped or BotState.Faulted
            ? BasketEngine.IdleSnapshot(_config, StrategyProvider?.Invoke(), state, error, [])
            : engine.Snapshot(state, error, startedUtc, []);
        var host = HostStatusProvider?.Invoke() ?? HostStatus.Unknown;
        // The same idle test as above, so LiveNeedsConfirmation is set only when a start would
        // need live confirmation.
        bool idle = engine is null || state is BotState.Stopped or BotState.Faulted;
        return snapshot with
        {
            SecretsState = host.SecretsState,
            IgnoredEnv = host.IgnoredEnv,
            LiveNeedsConfirmation = idle && _config.Run.Mode.IsLive(),
        };
    }

    /// <summary>
    /// Ogni riga che il diario scrive diventa anche un evento del pannello: chi ha aperto
    /// l'interfaccia vede avviso, errore e il resto del log senza dover cercare il file.
    /// </summary>
    void RecordEvent(LogLine line)
    {
        // The time is formatted as HH:mm:ss through UiClock and the level name is lower-cased; the
        // full UTC time and the source travel alongside.
        var row = new EventRow(UiClock.Format(line.TimeUtc, "HH:mm:ss"), line.Level.ToString().ToLowerInvariant(), line.Message)
        {
            TimeUtc = line.TimeUtc,
            Source = line.Source,
        };
        // Exceptions from listeners are swallowed so that writing to the log never fails because
        // of the interface.
        try { EventLogged?.Invoke(row); }
        catch { } // chi ascolta non fa cadere chi scrive
    }

    /// <summary>
    /// Raised on whatever thread writes the log line, once the sink has been attached.
    /// </summary>
    public event Action<EventRow>? EventLogged;

    /// <summary>
    /// Order: detach the sink so shutdown lines no longer reach listeners, cancel the offline cycle
    /// and wait for it for up to 10 s, then shut down; when the engine is already off,
    /// ShutdownAsync only answers that it is not running.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        DetachLogSink();
        await _disposing.CancelAsync().ConfigureAwait(false);
        _offline.Cancel();
        Task? apprendimento;
        using (_gate.EnterScope()) { apprendimento = _maintenance; }
        if (apprendimento is not null) await Task.WhenAny(apprendimento, Task.Delay(TimeSpan.FromSeconds(10))).ConfigureAwait(false);
        await ShutdownAsync().ConfigureAwait(false);
        _disposing.Dispose();
    }
}
