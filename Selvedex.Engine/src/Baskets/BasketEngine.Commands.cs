/*
 * Operator commands are queued from any thread together with a reply source, and the engine loop
 * runs them one at a time in DrainCommandsAsync. RunCommandAsync picks the action by command kind:
 * close a basket, run the kill switch, pause or resume entries, report history, reload
 * strategy.json, clean up orphans, or prepare or cancel an account switch. Every command, whether
 * run or rejected, is removed from the critical list, written to the ledger and answered exactly
 * once. Once CloseCommands has run, new commands are refused and queued ones are answered as
 * interrupted. Pause, resume and applied settings call SaveState.
 */
using Selvedex.Core;
using Selvedex.Core.Baskets;
using Selvedex.Core.Baskets.History;
using Selvedex.Core.Baskets.Learning;
using Selvedex.Core.Notifications;
using Selvedex.Engine.Logging;
using Selvedex.Engine.Settings;
using Selvedex.Core.Broker;

namespace Selvedex.Engine.Baskets;

public sealed partial class BasketEngine : IEngine, IAsyncDisposable
{
    private const string StopReason = "arresto del motore in corso";
    /// <summary>
    /// Set only under _commandGate by CloseCommands; once true, ExecuteAsync answers Interrupted
    /// instead of queuing.
    /// </summary>
    private bool _commandsClosed;
    private bool _loopStarted;
    private bool _stopping;
    /// <summary>
    /// Non-null while a prepared account switch blocks new entries; holds the block text. A refused
    /// switch and CancelAccountSwitch reset it to null.
    /// </summary>
    private string? _switchBlock;
    /// <summary>
    /// Acts as a marker in _entriesBlocked, so that Resume clears only a block that Pause set and
    /// leaves any other reason in place.
    /// </summary>
    private const string PauseReason = "pausa dell'operatore";
    private const int WarmupBars = 3000;
    private const int ReconcileSeconds = 20;
    private const int MaxQuoteAgeSeconds = 15;
    private const bool LogEveryBar = true;
    private const int RecentCapacity = 20;
    private readonly Selvedex.Engine.Configuration.BotConfig _config;
    private readonly BasketStrategyConfig _strategy;
    private readonly string _strategyPath;
    private readonly Selvedex.Core.Baskets.ExecutionMode _mode;
    private readonly Selvedex.Etoro.EtoroOptions _etoro;
    private readonly Selvedex.Etoro.EtoroBroker _feed;
    private readonly IBroker _broker;
    private readonly BasketDecider _decider;
    private readonly BasketExecutor _executor;
    private readonly OrderTracker _tracker;
    private readonly INotifier _notifier;
    private readonly Ledger _ledger;
    private LearningState _learning;
    private readonly IContextProvider _context;
    private readonly bool _ownsContext;
    private readonly ContextRefresher _contextRefresher;
    private readonly SectionVersions _versions;
    private readonly string _runId;
    private readonly string _dataDir;
    private readonly string _marketDir;
    private readonly string _statePath;
    private readonly string _stopFile;
    private readonly PositionOrigins _origins;
    private readonly Settlements _settlements;
    private string _configHash;
    private DateOnly _sessionDate;
    private bool _killSwitched;
    private bool _equityStopped;
    private string? _haltReason;
    private string? _entriesBlocked;
    private DateTime _lastPollUtc;
    private DateTime _lastReconcileUtc;
    private DateTime _lastStatusUtc;
    private DateTime _lastStopCheckUtc;
    private DateTime _lastQuoteUtc;
    private int _consecutiveApiErrors;
    private DateTime _startedUtc;
    private DateOnly _lastDailySummary;
    private DateOnly _dailyLossNotified;
    private DateOnly _dailyLossUnexplainedNoted;
    /// <summary>
    /// Kept apart from _entriesBlocked because Pause does not overwrite a reason that is already
    /// there, so the flag is the only sure sign of an operator pause.
    /// </summary>
    private bool _pausedByOperator;
    private double _cashFlowBeforeUnexplained;
    private DateTime? _entriesBlockedUntilUtc;
    /// <summary>
    /// Tells KillAsync where the close-foreign choice came from: the strategy setting or the
    /// command argument. ForeignByCommand is also the ledger note category and the default kill
    /// reason.
    /// </summary>
    private const string ForeignBySetting = "impostazione";
    private const string ForeignByCommand = "comando";
    private LearningLiveReport? _learningLive;
    private long _learningVersion;
    private CancellationToken _runToken;
    private DateTime _lastPendingWarnUtc;
    private DateTime _lastPruneUtc;
    private DateTime _nextHistoryUtc;
    private DateTime _lastHistoryWarnUtc;
    private (DateTime, DateTime, IReadOnlyList<ClosedTrade>)? _historyCache;
    private List<PendingSettlement>? _collect;
    private DateTime _signaturesUtc;
    private DateTime? _unreconciledSince;
    private int _orphanCount;
    private int _foreignCount;
    private DateTime _vanishedSinceUtc;
    private double _pendingClosedNet;
    private InstanceLock? _instanceLock;
    private DateTime _lastHeartbeatUtc;
    private DateTime _lastTickUtc;
    private bool _recoveryPending;
    private TimeSpan _recoveryInactivity;
    private DateTime _recoveryDeferredWarnUtc;
    private static (string Path, DateTime Stamp, long Length, BasketStrategyConfig Cfg)? _idleStrategy;
    private bool _stateLoaded;
    private EngineView? _view;
    private Dictionary<string, List<string>>? _usedBy;

    /// <summary>Comando critico in mano adesso (<c>null</c> se il motore sta girando e basta).</summary>
    public string? CriticalCommand
    {
        // Critical commands are added at enqueue time under this same lock, so index 0 is the
        // oldest unfinished one; with none in hand the result is null.
        get { lock (_commandGate) return _criticalInHand.Count > 0 ? _criticalInHand[0].Describe() : null; }
    }

    // Il comando è finito (in qualunque modo): non blocca più lo spegnimento.
    private void DoneWith(EngineCommand command)
    {
        // Non-critical commands are never added to the list, so there is nothing to remove.
        if (!command.IsCritical) return;
        lock (_commandGate) _criticalInHand.Remove(command);
    }
    /// <summary>
    /// A new result is built on each read, and the "refused" code lets callers tell a stopped
    /// engine apart from a failed command.
    /// </summary>
    private static CommandResult Interrupted =>
        new(false, "comando interrotto: il motore si è fermato") { Code = "refused" };

    /// <summary>Chi guarda lo stato non deve leggere strutture del Main mentre il motore è un'altra cosa.</summary>
    public bool LoopStarted => Volatile.Read(ref _loopStarted);

    /// <summary>Porta un comando al motore: lo esegue nel suo ciclo e torna quando è fatto.</summary>
    public Task<CommandResult> ExecuteAsync(EngineCommand command, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Continuations run asynchronously so that TrySetResult in the drain loop does not run the
        // caller's code inline on the engine loop.
        var source = new TaskCompletionSource<CommandResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_commandGate) // Se si è chiuso la coda dopo il finally qui sotto non c'è più chi svuota: non accodiamo
        {
            // Checking and enqueuing inside the same lock that CloseCommands uses to set the flag
            // means any queued command is either drained later or rejected by CloseCommands, never
            // stranded.
            if (!_commandsClosed)
            {
                if (command.IsCritical) _criticalInHand.Add(command);
                _commands.Enqueue((command, source));
                // The caller stops waiting on the CommandWait timeout or on cancellation, but the
                // command stays queued and may still run; its later reply then goes to nobody.
                return source.Task.WaitAsync(CommandWait, ct);
            }
        }
        // Reached only after the queue has been closed.
        Log.Warn($"comando {command.Kind} non eseguito: il motore si è fermato");
        return Task.FromResult(Interrupted);
    }

    internal async Task DrainCommandsAsync(CancellationToken ct)
    {
        // Runs until the queue is empty, including commands queued while earlier ones were
        // running.
        while (_commands.TryDequeue(out var item))
        {
            // Starts as Interrupted so that, if cancellation rethrows below, the finally block
            // still answers the caller with that result.
            var result = Interrupted;
            try
            {
                result = await RunCommandAsync(item.Command, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation of the engine token propagates so the loop can stop; commands still
                // queued are left for CloseCommands to reject.
                Log.Warn($"comando {item.Command.Kind} interrotto: il motore si ferma");
                throw;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Any other failure becomes a failed result. An OperationCanceledException here
                // did not come from ct, so it is reported as a timeout. OutOfMemoryException is
                // not caught.
                Log.Error($"comando {item.Command.Kind} fallito", ex);
                result = new CommandResult(false, ex is OperationCanceledException
                    ? "comando non concluso: tempo scaduto" : ex.Message);
            }
            finally
            {
                // The command is released and noted before the reply, so a caller that sees the
                // result no longer finds it in CriticalCommand.
                DoneWith(item.Command);
                NoteCommand(item.Command, result);
                item.Reply.TrySetResult(result);
            }
        }
    }

    /// <summary>Niente accetta nuovi comandi; quelli non ancora presi li rifiuta, non li perde.</summary>
    private void CloseCommands()
    {
        // The flag is set under the lock first; the loop then empties the queue outside the lock,
        // since no enqueue can follow.
        lock (_commandGate) _commandsClosed = true;
        while (_commands.TryDequeue(out var item))
        {
            var result = Interrupted;
            Log.Warn($"comando {item.Command.Kind} non eseguito: il motore si è fermato prima di prenderlo");
            DoneWith(item.Command);
            NoteCommand(item.Command, result);
            item.Reply.TrySetResult(result);
        }
    }

    /// <summary>
    /// One ledger line holding kind, argument, reason, ok/NO and only the first line of the
    /// message, plus structured fields for kind, argument and outcome.
    /// </summary>
    private void NoteCommand(EngineCommand command, CommandResult result) =>
        _ledger.Note(_runId, ForeignByCommand, string.Empty,
            $"{command.Kind} {command.Argument} ({command.Reason}) → {(result.Ok ? "ok" : "NO")}: {FirstLine(result.Message)}",
            w => { w.WriteString(ForeignByCommand, command.Kind.ToString()); w.WriteString("argomento", command.Argument); w.WriteBoolean("ok", result.Ok); });

    internal async Task<CommandResult> RunCommandAsync(EngineCommand c, CancellationToken ct)
    {
        switch (c.Kind)
        {
            case EngineCommandKind.Close:
            {
                // Matches the basket name case-insensitively and takes the first match.
                var slot = _slots.FirstOrDefault(s => s.Name.Equals(c.Argument, StringComparison.OrdinalIgnoreCase));
                if (slot is null) return new CommandResult(false, $"basket {c.Argument} sconosciuto");
                if (slot.Position is null) return new CommandResult(false, $"{slot.Name} non ha un basket aperto");
                var context = await BuildContextAsync(slot, DateTime.UtcNow, false, ct).ConfigureAwait(false);
                await ExecuteExitAsync(slot, context, null, c.Reason.Length > 0 ? c.Reason : "chiusura manuale",
                    "manual", ct).ConfigureAwait(false);
                // Success is judged by whether the slot's position is gone after the exit, so an
                // exit that leaves the basket open reports false.
                var closed = slot.Position is null;
                return new CommandResult(closed, closed ? $"{slot.Name} chiuso" : $"chiusura di {slot.Name} non completata");
            }
            case EngineCommandKind.KillSwitch:
            {
                // ForeignChoice returns null when the argument makes no choice. The strategy's
                // Risk.CloseForeignOnKill then applies and the source is labelled as the setting.
                var choice = EngineCommand.ForeignChoice(c.Argument);
                var report = await KillAsync(c.Reason.Length > 0 ? c.Reason : ForeignByCommand,
                    choice ?? _strategy.Risk.CloseForeignOnKill, ct,
                    choice is null ? ForeignBySetting : ForeignByCommand).ConfigureAwait(false);
                // Ok only when the report is flat; the payload carries _haltResidue, the positions
                // left behind.
                return new CommandResult(report.Flat, report.Flat
                    ? $"kill-switch eseguito: {report.Summary}; nuove entrate bloccate fino al reset"
                    : $"kill-switch con RESIDUO: {report.Summary}") { Payload = _haltResidue };
            }
            case EngineCommandKind.ApplySettings:
                return ApplySettings(c);
            case EngineCommandKind.Learn:
                return StartLearningCycle("manuale", DateTime.UtcNow);
            case EngineCommandKind.Pause:
                // The "??=" keeps any block reason already present, and SaveState persists the
                // pause so it holds across a restart.
                _pausedByOperator = true;
                _entriesBlocked ??= PauseReason;
                Log.Warn($"PAUSA ({c.Reason}): nessuna nuova entrata fino a /riprendi, anche dopo un riavvio; le uscite restano attive");
                SaveState();
                return new CommandResult(true, "in pausa: nessuna nuova entrata, uscite attive");
            case EngineCommandKind.Resume:
                // Fails when not paused. The block is cleared only if it is still the pause
                // marker. Example: if another reason was blocking entries before the pause, resume
                // clears the flag but reports that entries stay blocked.
                if (!_pausedByOperator) return new CommandResult(false, "non era in pausa");
                _pausedByOperator = false;
                if (_entriesBlocked == PauseReason) _entriesBlocked = null;
                SaveState();
                Log.Info($"ripresa ({c.Reason}): entrate riabilitate" +
                         (_entriesBlocked is null ? "" : $" salvo {_entriesBlocked}"));
                return new CommandResult(true, _entriesBlocked is null
                    ? "entrate riabilitate" : $"pausa tolta, ma le entrate restano bloccate: {_entriesBlocked}");
            case EngineCommandKind.History:
            {
                // Trims spaces and then any trailing d/D/g/G, so "30d" or "30g" gives 30. An empty
                // or non-numeric value gives 7; values are clamped, so "0" gives 1 and "999" gives
                // 365.
                var text = c.Argument.Trim().TrimEnd('d', 'D', 'g', 'G');
                var days = text.Length > 0 && int.TryParse(text, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? Math.Clamp(parsed, 1, 365) : 7;
                var since = DateTime.UtcNow.AddDays(-days);
                // Keeps corrected basket rows closed within the window and returns them as the
                // payload as well as in the text report.
                var rows = _ledger.ReadBasketsCorrected().Where(r => r.ClosedUtc >= since).ToList();
                return new CommandResult(true, TelegramReports.Period($"ultimi {days} giorni", rows,
                    _equity.Drawdown(_account.Equity))) { Payload = rows };
            }
            case EngineCommandKind.ResetEquityStop:
                return await ResetAsync(c.Reason, ct).ConfigureAwait(false);
            case EngineCommandKind.CloseResidue:
                return await CloseResidueAsync(c.Argument, ct).ConfigureAwait(false);
            case EngineCommandKind.Bonifica:
                return await BonificaAsync(c.Argument, ct).ConfigureAwait(false);
            case EngineCommandKind.Shutdown:
                return await PrepareStopAsync(c, ct).ConfigureAwait(false);
            case EngineCommandKind.PrepareAccountSwitch:
                return await PrepareAccountSwitchAsync(c, ct).ConfigureAwait(false);
            case EngineCommandKind.CancelAccountSwitch:
                return CancelAccountSwitch(c);
            default:
                return new CommandResult(false, $"comando {c.Kind} non supportato");
        }
    }

    /// <summary>Quel che c'è ancora in sospeso sul conto: basket, gambe, pendenti, orfane e chiusure da saldare.</summary>
    internal AccountActivity CurrentActivity()
    {
        // Orphans are the bot orphans from the last classification plus the halt residue; the set
        // removes duplicates found in both, and id 0 is not counted.
        var orphans = new HashSet<long>(_classified
            .Where(c => c.Origin == PositionOrigin.OrphanBot)
            .Select(c => c.Position.PositionId));
        orphans.UnionWith(_haltResidue.Select(r => r.PositionId));
        orphans.Remove(0L);
        // Per slot it passes the state, whether a basket is open, whether any leg id remains and
        // whether it is busy. Engine-wide it adds pending orders, orphans, queued settlements and
        // whether state was loaded.
        return AccountActivity.FromEngine(
            _slots.Select(s => new SlotActivity(s.State, s.Position is not null, s.LegPositionIds().Any(), s.Busy)),
            _tracker.PendingCount, orphans.Count, _settlements.Queue.Count, _stateLoaded);
    }

    /// <summary>
    /// Prepara il cambio di conto: rifiuta se sul conto c'è ancora un basket, una gamba o un pendente;
    /// altrimenti blocca ogni nuova entrata fino al riavvio.
    /// </summary>
    private async Task<CommandResult> PrepareAccountSwitchAsync(EngineCommand c, CancellationToken ct)
    {
        var label = c.Argument.Length > 0 ? c.Argument : "cambio di conto";
        // The block is set before the awaited reconcile so that no entry can start while the check
        // is running.
        _switchBlock = label + " in corso: nessuna nuova entrata fino al riavvio";
        // Without loaded state the reconcile is skipped and the account counts as settled;
        // otherwise a failed reconcile marks the activity as AccountUnread.
        var settled = !_stateLoaded || await ReconcileStepAsync(DateTime.UtcNow, ct).ConfigureAwait(false);
        var activity = CurrentActivity() with { AccountUnread = !settled };
        // When anything is still pending the block is removed again, so refusing a switch never
        // leaves entries stopped.
        if (activity.Busy)
        {
            _switchBlock = null;
            Log.Info($"{label} rifiutato: sul conto {(Selvedex.Core.Baskets.ExecutionModeExtensions.IsLive(_mode) ? "reale" : "demo")} c'è ancora qualcosa in sospeso ({activity.Describe()})");
            return new CommandResult(false, activity.Describe()) { Code = "refused", Payload = activity };
        }
        // On success _switchBlock stays set; only CancelAccountSwitch or a restart lifts it.
        Log.Warn($"{label}: sul conto {(Selvedex.Core.Baskets.ExecutionModeExtensions.IsLive(_mode) ? "reale" : "demo")} non c'è niente in sospeso; nessuna nuova entrata fino al riavvio");
        return new CommandResult(true,
            $"{label}: conto senza niente in sospeso, entrate bloccate fino al riavvio") { Payload = activity };
    }

    private CommandResult CancelAccountSwitch(EngineCommand c)
    {
        // Succeeds even when no switch is in progress, so repeating it is harmless.
        if (_switchBlock is null) return new(true, "nessun cambio di conto in corso");
        _switchBlock = null;
        // Blocks held in _entriesBlocked are untouched and named in the log.
        Log.Info($"cambio annullato ({(c.Reason.Length > 0 ? c.Reason : "impostazioni")}): entrate di nuovo permesse" +
                 (_entriesBlocked is null ? "" : $" salvo {_entriesBlocked}"));
        return new CommandResult(true, "entrate di nuovo permesse");
    }

    private static string FirstLine(string s)
    {
        // Cuts at the first '\n' using an ordinal search, so "a\r\nb" gives "a\r"; text without a
        // newline is returned whole.
        var nl = s.IndexOf('\n', StringComparison.Ordinal);
        return nl < 0 ? s : s[..nl];
    }

    /// <summary>
    /// Rilegge le impostazioni modificate da strategy.json per prendere i valori nuovi senza riavvio: soglie,
    /// bracket di nuovi basket, abilitazioni. I basket aperti tengono take-profit, perdita massima, zStop e
    /// aggiunte; cambiamenti di struttura (perni, ticker, cross) richiedono riavvio.
    /// </summary>
    private CommandResult ApplySettings(EngineCommand c)
    {
        // Le scadenze dell'app valgono anche per il login fatto ora: i margini sono codice, non colonna.
        _etoro.FillTimeoutSeconds = _config.Etoro.FillTimeoutSeconds;
        // These timeouts are copied before strategy.json is loaded, so they change even when the
        // strategy file is rejected.
        _etoro.RequestTimeoutSeconds = _config.Etoro.RequestTimeoutSeconds;
        BasketStrategyConfig fresh;
        List<string> warnings;
        try
        {
            // Warnings are logged only when both Load and Validate succeed. Exceptions outside the
            // caught types reach DrainCommandsAsync as a failed command.
            fresh = BasketStrategyConfig.Load(_strategyPath, out warnings);
            fresh.Validate();
            foreach (var w in warnings)
                Log.Warn($"strategy.json: {w}");
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
            or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            Log.Warn($"impostazioni non applicate al motore: strategy.json non valido ({ex.Message})");
            return new CommandResult(false, $"strategy.json non valido: {ex.Message}");
        }
        // Inversion is forced off, whatever the file says.
        fresh.InvertSignal = false; // l'inversione dal file non si applica mai a caldo: è del paper
        // Structural changes are refused with the "restart" code before any engine state has
        // changed.
        if (!fresh.SameStructure(_strategy))
            return new CommandResult(false, "la strategia cambia i basket o i cross diretti: serve un riavvio del motore")
                { Code = "restart" };

        // The hash and preset are captured before the copy so that the log, the ledger and the
        // notification can compare old and new values.
        var before = _configHash;
        var presetBefore = PresetLabel;
        // Computed before CopyFrom, because afterwards both sides would be equal.
        var anchorChanged = fresh.SignalMode != _strategy.SignalMode || fresh.AnchorBars != _strategy.AnchorBars;
        // The shared instance is changed in place rather than replaced, so every holder sees the
        // new values.
        _strategy.CopyFrom(fresh); // il decider e gli executor tengono questa istanza: si aggiorna in place
        _decider.Reload(anchorChanged);

        // Abilitazioni dei basket.
        foreach (var slot in _slots)
        {
            // A slot is on only if its definition is enabled and it is available. Unchanged slots
            // are skipped, and a disabled slot with an open basket keeps being followed.
            var on = slot.Definition.Enabled && slot.Available;
            if (on == slot.Enabled) continue;
            slot.Enabled = on;
            slot.DisabledReason = DisabledReasonOf(slot.Definition.Enabled, slot.Available);
            Log.Info($"[{slot.Name}] {(on ? "riattivato" : "disattivato: niente nuove entrate" +
                (slot.Position is not null ? ", il basket aperto resta seguito fino alla chiusura" : ""))}");
        }

        // Recomputed after the copy; an unchanged hash makes the reply just "applicato".
        _configHash = _strategy.Hash();
        // An empty argument is shown as "—" and gives an empty keys array, because the split drops
        // empty entries.
        var keys = c.Argument.Length > 0 ? c.Argument : "—";
        var line = $"impostazioni applicate ({c.Reason}): {keys}; preset {presetBefore} → {PresetLabel}; " +
                   $"impronta della strategia {before} → {_configHash}. " +
                   $"I basket aperti tengono take-profit, perdita massima, zStop e aggiunte con cui sono entrati.";
        _ledger.Note(_runId, "configurazione", string.Empty, line,
            w =>
            {
                w.WriteString("config_hash_precedente", before);
                w.WriteString("config_hash", _configHash);
                w.WriteString("preset", PresetLabel);
                w.WriteStartArray("chiavi");
                foreach (var k in c.Argument.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    w.WriteStringValue(k);
                w.WriteEndArray();
            });
        Log.Info(line);
        // The ledger and the log always get the line, but a notification is sent only when the
        // hash or the preset has changed.
        if (before != _configHash || presetBefore != PresetLabel)
            _notifier.Notify(Core.Notifications.NotificationKind.Safety, "Impostazioni applicate",
                TelegramEscape($"preset {PresetLabel}, impronta {_configHash}; i basket aperti non cambiano"));
        SaveState();
        return new CommandResult(true, before == _configHash ? "applicato" : $"applicato: impronta della strategia {_configHash}");
    }

    private async Task<CommandResult> BonificaAsync(string argument, CancellationToken ct)
    {
        // A null argument is treated as empty.
        var arg = (argument ?? string.Empty).Trim();
        if (arg.Length == 0 || arg.Equals("list", StringComparison.OrdinalIgnoreCase))
        {
            // Sempre sui dati vivi: la lista non deve dipendere da quando c'è stata l'ultima riconciliazione
            await ReconcileAsync(ct).ConfigureAwait(false);
            // Lists every position not owned by a basket, labelled as a bot orphan or as external,
            // from the fresh classification.
            var rows = _classified.Where(c => c.Origin != PositionOrigin.Basket)
                .Select(c => new PositionInfo(c.Position.PositionId, SymbolOf(c.Position.InstrumentId),
                    c.Position.IsBuy, c.Position.Units, c.Position.OpenedUtc, c.Position.UnrealizedPnl,
                    c.Origin == PositionOrigin.OrphanBot ? "orfana-bot" : "esterna", c.Basket, c.Reason))
                .ToList();
            var orph = rows.Count(r => r.Origin == "orfana-bot");
            return new CommandResult(true, $"{orph} gambe orfane del bot, {rows.Count - orph} posizioni esterne")
                { Payload = rows };
        }
        if (arg.Equals("done", StringComparison.OrdinalIgnoreCase))
        {
            // Only switches the policy; orphans are closed at later reconciliations, not here.
            OrphanPolicy = OrphanPolicy.Close;
            Log.Info("bonifica conclusa: da ora le gambe orfane vengono chiuse alla riconciliazione");
            return new CommandResult(true, "bonifica conclusa");
        }
        // Six characters skip the "close:" prefix. A non-numeric id such as "close:abc" falls
        // through to the usage message.
        if (arg.StartsWith("close:", StringComparison.OrdinalIgnoreCase) &&
            long.TryParse(arg.AsSpan(6), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var positionId))
        {
            // Looks only in the last reconciliation's classification, which is not refreshed
            // before this close.
            var hit = _classified.FirstOrDefault(x => x.Position.PositionId == positionId);
            if (hit is null)
                return new CommandResult(false, $"posizione {positionId} non trovata nell'ultima riconciliazione");
            // Basket legs and external positions are refused; only bot orphans are closed here.
            if (hit.Origin != PositionOrigin.OrphanBot)
                return new CommandResult(false, $"posizione {positionId} è " +
                    (hit.Origin == PositionOrigin.Basket ? "una gamba di un basket" : "esterna") +
                    ": la bonifica chiude solo le orfane del bot");
            // The unrealized PnL is read before closing and serves as the fallback if the history
            // has no row.
            var pnlBefore = hit.Position.UnrealizedPnl;
            _orphanAttempts.Remove(positionId);
            var closed = await CloseOrphanAsync(hit, "bonifica_orfana",
                "chiusa dalla bonifica con conferma dell'operatore", ct).ConfigureAwait(false);
            if (closed)
            {
                // The realized result is fetched and reported only when the close succeeded.
                var realized = await RealizedOfAsync(positionId, pnlBefore, ct).ConfigureAwait(false);
                AppendBonificaReport(hit, realized);
            }
            return new CommandResult(closed, closed ? $"posizione {positionId} chiusa" : $"posizione {positionId} non chiusa: vedi il log");
        }
        // Any other argument gets the usage text and a failed result.
        return new CommandResult(false, "argomenti: list | close:<positionId> | done");
    }

    /// <summary>
    /// Il risultato vero della posizione appena chiusa dalla bonifica, dallo storico degli ultimi 30 giorni;
    /// se lo storico non la riporta o non si legge, il flottante di prima della chiusura.
    /// </summary>
    private async Task<double> RealizedOfAsync(long positionId, double fallback, CancellationToken ct)
    {
        try
        {
            // Looks back 30 days and takes the first row with this position id. Example: with
            // -12.5 unrealized before the close and no history row, the result is -12.5.
            var trades = await _broker.GetClosedTradesAsync(DateTime.UtcNow.AddDays(-30), ct).ConfigureAwait(false);
            var row = trades.FirstOrDefault(t => t.PositionId == positionId);
            return row is null ? fallback : row.NetUsd;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation propagates to the caller; any other error is logged and the fallback is
            // returned.
            Log.Warn($"storico non letto per la posizione {positionId}: {ex.Message}");
            return fallback;
        }
    }
}
