/*
 * Restores entry scores, runs training cycles through a background runner and applies their
 * results during the engine tick, and publishes a report for the panel. Each tick, LearningTick
 * first applies a finished cycle, then may start the weekly cycle, then republishes when the
 * runner's change counter moved or the heartbeat elapsed. StartLearning must create the state
 * first: Learner throws without it, while LearningTick and PublishLearning just return. The report
 * is swapped with Volatile.Write, so readers get either the old report or the new one.
 */
using System.Globalization;
using System.Text.Json;
using Selvedex.Core.Baskets;
using Selvedex.Core.Baskets.Learning;

namespace Selvedex.Engine.Baskets;

/// <summary>
/// The bot's own learning: restoring entry scores, running the learning cycle on a background
/// thread and applying its result, and publishing the live learning report for the panel.
/// </summary>
public sealed partial class BasketEngine
{
    /// <summary>The latest learning report, read by the panel without a lock.</summary>
    public LearningLiveReport Learning => Volatile.Read(ref _learningLive);

    private LearningState Learner => _learning
        ?? throw new InvalidOperationException("apprendimento non ancora caricato: il motore non ha preso il lock di istanza");

    /// <summary>
    /// The state is created once; later calls return the same instance.
    /// </summary>
    internal LearningState StartLearning()
        => _learning ??= new LearningState(_dataDir, _config.Run.KnowledgePath, _ledger, _strategy);

    /// <summary>
    /// Restores on a slot the entry score its basket opened with, taken from the learning's
    /// entry memory, together with the features and the explanation of that score.
    /// </summary>
    private void RestoreEntryScore(BasketSlot slot)
    {
        // Nothing is restored when learning is not loaded, when the basket id has no memory, or
        // when the stored probability is NaN or infinite.
        EntryMemory? memory = _learning?.EntryOf(slot.PositionBasketId);
        if (memory is null || !double.IsFinite(memory.PAtEntry)) return;
        ScoreExplanation explained = memory.Explained();
        // a recorded explanation that does not match the stored score is replaced by a fresh
        // score of the same features, when that one matches
        if (!explained.Explains(memory.PAtEntry))
        {
            // _learning is not null here, since the memory came from it.
            ScoreExplanation? raw = _learning!.Score(memory.Features);
            // When neither explanation matches, the recorded one is kept.
            if (raw is not null && raw.Explains(memory.PAtEntry)) explained = raw;
        }

        // The spread builds a new collection, so the slot does not share the memory's features.
        slot.LastFeatures = [.. memory.Features];
        slot.PMl = memory.PAtEntry;
        // A default timestamp is stored as null.
        slot.PMlUtc = memory.Utc == default ? null : memory.Utc;
        slot.Explained = explained;
    }

    /// <summary>The training function the background cycle runs.</summary>
    internal Func<CycleInputs, IProgress<string>, CancellationToken, CycleResult> CycleTrainer
    {
        get => _cycles.Trainer;
        set => _cycles.Trainer = value;
    }

    /// <summary>
    /// The learning's share of the engine tick: applies a finished cycle, starts the weekly
    /// cycle when due, and republishes the report on a change or at the heartbeat.
    /// </summary>
    private void LearningTick(DateTime now)
    {
        if (_learning is null) return;
        ApplyFinishedCycle(now);
        // A weekly start needs learning enabled, the weekly option on, no running cycle,
        // CycleRetryAfterFailure elapsed since the last failure, and the schedule due.
        if (_strategy.Learning.Enabled && _strategy.Learning.WeeklyCycle && !_cycles.IsRunning
            && now - _lastCycleFailureUtc >= CycleRetryAfterFailure
            && LearningSchedule.IsDue(_learning.LastCycleUtc, now))
            StartLearningCycle("settimanale", now);
        // PublishLearning records the counter it saw, so each runner change causes a single
        // republish.
        if (_cycles.Changes != _cycleChangesSeen || now - _lastLearningPublishUtc >= LearningHeartbeat)
            PublishLearning(now);
    }

    /// <summary>Starts a learning cycle on its background thread, unless the runner refuses it.</summary>
    private CommandResult StartLearningCycle(string trigger, DateTime now)
    {
        LearningState state = Learner;
        var cycleIn = new CycleInputs(_dataDir, _config.Run.KnowledgePath, _strategy.MlMinProbability,
            state.TrainChallenger, trigger, now);
        // A refusal leaves the learning state untouched and returns the runner's text with code
        // "refused".
        if (!_cycles.TryStart(cycleIn, _runToken, out string refused))
            return new CommandResult(false, refused) { Code = "refused" };

        // BeginCycle runs only once the runner has accepted. ApplyFinishedCycle later ends it with
        // Apply or AbortCycle.
        state.BeginCycle();
        Logging.Log.Info($"ciclo di apprendimento ({trigger}) avviato in background: il motore continua a lavorare, il risultato si applica appena pronto");
        PublishLearning(now);
        return new CommandResult(true, "ciclo di apprendimento avviato: il motore continua a lavorare, l'avanzamento è nella pagina Apprendimento");
    }

    /// <summary>
    /// Applies a cycle the background thread has finished; a cancelled or failed cycle is
    /// recorded as failed and the current model keeps serving.
    /// </summary>
    private void ApplyFinishedCycle(DateTime now)
    {
        // Returns at once when no cycle has finished since the last call.
        if (!_cycles.TryTakeCompleted(out CycleResult? completed, out Exception? error)) return;
        LearningState learner = Learner;
        if (completed is null)
        {
            // cancelled by a shutdown, or failed: the failure time holds off the next weekly start
            learner.AbortCycle();
            // Even a shutdown cancellation sets this time, so the next weekly start waits
            // CycleRetryAfterFailure.
            _lastCycleFailureUtc = now;
            // A cancellation is labelled "annullato"; other errors use their message, with a
            // fallback when there is no exception.
            string why = error is OperationCanceledException ? "annullato" : error?.Message ?? "errore sconosciuto";
            _cycles.Failed(CycleTriggerOf(error), why, now);
            if (error is OperationCanceledException) Logging.Log.Info("ciclo di apprendimento annullato (arresto del motore)");
            else Logging.Log.Error("ciclo di apprendimento fallito", error);
            PublishLearning(now);
            return;
        }

        try
        {
            CycleApplied applied = learner.Apply(completed, now);
            _cycles.Completed(completed.Inputs.Trigger, completed.DurationMs, now);
            Logging.Log.Info(string.Create(CultureInfo.InvariantCulture,
                $"ciclo di apprendimento ({completed.Inputs.Trigger}) applicato: v{applied.Version}, {applied.Rows} basket, addestrato in {completed.DurationMs} ms; {applied.Summary}"));
            // A notice is sent only when the active flag flips, in either direction.
            if (applied.Active != applied.WasActive)
                _notifier.Notify(Core.Notifications.NotificationKind.Info, "Meta-modello", TelegramEscape(
                    applied.Active
                        ? $"attivazione superata (v{applied.Version}): filtra gli ingressi solo con learning.enabled acceso"
                        : $"torna in ombra (v{applied.Version})"));
        }
        catch (Exception unexpected) when (unexpected is not OutOfMemoryException)
        {
            // Any failure while applying, other than OutOfMemoryException, is handled like a
            // failed cycle under the completed cycle's own trigger.
            learner.AbortCycle();
            _lastCycleFailureUtc = now;
            _cycles.Failed(completed.Inputs.Trigger, unexpected.Message, now);
            Logging.Log.Error("ciclo di apprendimento non applicato", unexpected);
        }
        // Publishing after both outcomes lets the panel see the new cycle status.
        PublishLearning(now);
    }

    /// <summary>
    /// The trigger recorded for the running cycle; without one, a cancellation counts as manual.
    /// </summary>
    private string CycleTriggerOf(Exception? error)
    {
        // An empty trigger gives "manuale" on a cancellation and an empty string on any other
        // error.
        string? recorded = _cycles.Status.Trigger;
        if (recorded is { Length: > 0 }) return recorded;
        return error is OperationCanceledException ? "manuale" : string.Empty;
    }

    /// <summary>
    /// Builds the learning report and publishes it for the panel; a failure keeps the previous
    /// report.
    /// </summary>
    internal void PublishLearning(DateTime now)
    {
        if (_learning is null) return;
        try
        {
            // The counter is read before building. A change made during the build therefore counts
            // as new on the next tick, and a failed build waits for a change or the heartbeat
            // instead of retrying every tick.
            _cycleChangesSeen = _cycles.Changes;
            LearningLiveReport report = BuildLearningLive(now);
            _learningHeadline = LearningHeadline.From(report);
            // The report is written before the version bump, so a reader notified by the bump
            // finds it.
            Volatile.Write(ref _learningLive, report);
            _lastLearningPublishUtc = now;
            _versions.Bump(Section.Learning);
        }
        catch (Exception unexpected) when (unexpected is not OutOfMemoryException)
        {
            Logging.Log.Debug($"rapporto dell'apprendimento non pubblicato: {unexpected.Message}");
        }
    }

    /// <summary>
    /// Builds the learning report from one capture of the learning state, with a row per basket.
    /// </summary>
    private LearningLiveReport BuildLearningLive(DateTime now)
    {
        // Every field below comes from this single capture.
        LearningCapture state = Learner.Capture();
        bool enabled = _strategy.Learning.Enabled;
        bool weekly = _strategy.Learning.WeeklyCycle;
        double peMl = _strategy.MlMinProbability;
        var rows = new List<BasketLearningRow>(_slots.Count);
        string volModel = "EWMA";
        var stats = false;
        foreach (BasketSlot slot in _slots)
        {
            VolStats raw = slot.Vol.Stats(_strategy.VolAverageDays);
            int context = ThompsonBandit.VolatilityContext(raw.ForecastSigma, _volHistory);
            BasketVolRow vol = LearningRows.Vol(raw, context, _strategy.VolScaleMin, _strategy.VolScaleMax);
            // The model name comes from the first enabled basket with at least one bar; "EWMA" is
            // shown when none qualifies.
            if (!stats && slot.Enabled && raw.Bars > 0)
            {
                volModel = raw.ActiveModel;
                stats = true;
            }
            // a disabled basket that holds nothing shows as Disabled
            string shown = slot.Enabled || slot.Position is not null || slot.Pending is not null || slot.State != BasketState.Idle
                ? slot.State.ToString() : "Disabled";
            // True for an open position or a pending state; it selects the row kind.
            bool has = slot.Position is not null || BasketLifecycle.IsPending(slot.State);
            rows.Add(LearningRows.Basket(slot.Name, slot.Cross.Symbol, slot.Enabled, shown, slot.PMl,
                slot.PMlUtc, LearningRows.KindOf(has), peMl, slot.Explained, vol));
        }
        CycleRunStatus status = _cycles.Status;
        CycleSchedule schedule = LearningSchedule.Build(
            state.LastCycleUtc, enabled && weekly, status, state.LastCycle, now);
        // basket ids still open in a slot or waiting in the settlement queue
        var open = new HashSet<string>(_slots.Select(s => s.PositionBasketId).Where(id => id.Length > 0), StringComparer.Ordinal);
        // Basket ids still waiting in the settlement queue also count as open, so they are left
        // out of the ids passed to the warnings.
        open.UnionWith(_settlements.Queue.Items.Select(s => s.Row.BasketId).Where(id => id.Length > 0));
        var status1 = new LearningStatus(
            LearningStatus.ModeOf(enabled, state.Active), enabled, weekly, _strategy.Learning.Challenger,
            state.Active, enabled && state.Active, state.Champion,
            state.Version, state.Logistic.Seen, peMl, 0.52, state.LastReport,
            LearningStatus.ReasonOf(enabled, state.Active, peMl, state.LastCycle), state.TrackedIds.Count);
        // Interlocked gives every build a higher version than the previous one. The bandit section
        // is a copy of the captured one with the current preset and the suspect flag filled in.
        var report = new LearningLiveReport
        {
            Version = Interlocked.Increment(ref _learningVersion),
            BuiltUtc = now,
            Status = status1,
            Dataset = state.Dataset,
            Logistic = state.Logistic,
            Challenger = state.Challenger,
            LastCycle = state.LastCycle,
            Rolling = state.Rolling,
            Baskets = rows,
            Bandit = state.Bandit with
            {
                CurrentPreset = _decider.Preset.Name.ToString(),
                RewardsSuspect = LearningWarnings.RewardsSuspect(state)
            },
            Volatility = LearningRows.VolContext(_volHistory),
            Schedule = schedule,
            Warnings = LearningWarnings.For(state, schedule, enabled,
                [.. state.TrackedIds.Where(id => !open.Contains(id))], now),
            LabelsFixedUtc = state.LabelsFixedUtc,
            LabelledRows = state.LabelledRows,
            VolModel = volModel
        };
        return report;
    }
}
