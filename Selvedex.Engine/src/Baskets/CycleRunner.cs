/*
 * Runs the trainer on a background task, with at most one pass per runner, and keeps the current
 * phase and the last pass's outcome behind one lock. The calls go in order: TryStart, then
 * TryTakeCompleted or WaitAndTakeAsync to collect the result and free the slot, then Completed or
 * Failed to record the outcome and clear the in-progress fields. Between the take and the record
 * the slot is already free, but the start time and phase remain. Every state change bumps Changes
 * and calls Changed.
 */
using System.Globalization;
using Selvedex.Core.Baskets.Learning;

namespace Selvedex.Engine.Baskets;

/// <summary>
/// L'esecuzione di un <see cref="LearningCycle"/> in background: un solo
/// ciclo in volo per runner (single-flight), con la fase corrente e l'esito
/// dell'ultima passata esposti come stato.
/// </summary>
public sealed class CycleRunner
{
    private readonly Lock _gate = new();
    /// <summary>
    /// Set by TryStart and cleared only by TryTakeCompleted, even after the task has finished. This
    /// field alone decides whether a new start is refused.
    /// </summary>
    private Task<CycleResult>? _task;
    private CancellationTokenSource? _cts;
    private DateTime? _since;
    private string _phase = string.Empty;
    private string _trigger = string.Empty;
    private long? _lastDurationMs;
    private string _lastError = string.Empty;
    private string _lastTrigger = string.Empty;
    private DateTime? _lastFinishedUtc;
    /// <summary>
    /// Only incremented, through Interlocked, so a reader that compares two readings detects any
    /// change in between.
    /// </summary>
    private long _changes;

    /// La funzione di addestramento, letta al lancio di ogni passata.
    public Func<CycleInputs, IProgress<string>?, CancellationToken, CycleResult> Trainer { get; set; } = LearningCycle.Train;

	/// Il contatore da cui chi legge capisce che lo stato di questa sorgente
	/// e' cambiato, senza rileggerlo ogni volta.
    public long Changes => Interlocked.Read(ref _changes);

    /// Avvisato a ogni cambiamento dello stato.
    public Action? Changed { get; set; }

    /// La passata in corso, gia' conclusa compresa finche' qualcuno non chiama
    /// <see cref="TryTakeCompleted"/>: e' il gate del single-flight.
    public bool IsRunning { get { using var scope = _gate.EnterScope(); return _task is not null; } }

    /// Lo stato mostrato all'esterno.
    public CycleRunStatus Status
    {
        get
        {
            using var scope = _gate.EnterScope();
            return new CycleRunStatus(
                _task is not null, _since, _phase, _trigger,
                _lastError, _lastDurationMs, _lastTrigger, _lastFinishedUtc);
        }
    }

    /// <summary>
    /// Avvia una passata; se ce n'e' gia' una si rifiuta. Legge Trainer al
    /// lancio. <paramref name="refusal"/> spiega il rifiuto.
    /// </summary>
    public bool TryStart(CycleInputs inputs, CancellationToken outer, out string refusal)
    {
        ArgumentNullException.ThrowIfNull(inputs);

        using (var scope = _gate.EnterScope())
        {
        if (_task is not null)
        {
            // For a pass started at 14:05 UTC that is still building data, the message ends with
            // "dalle 14:05 UTC (fase: dataset)".
            refusal = string.Create(CultureInfo.InvariantCulture, $"ciclo già in corso dalle {_since:HH:mm} UTC (fase: {_phase})");
            return false;
        }

        // Linked to outer, so cancelling either the caller's token or this runner through Cancel
        // stops the pass.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(outer);
        _cts = cts;
        _since = inputs.StartedUtc;
        _trigger = inputs.Trigger;
        _phase = LearningCycle.PhaseDataset;
        // The trainer is copied under the lock, so replacing Trainer later affects only the next
        // pass.
        var trainer = Trainer;
        var progress = new PhaseProgress(this);
        var ct = cts.Token;
        // If the token is cancelled before the delegate starts, the task ends Canceled without
        // calling the trainer. An OperationCanceledException on that token also ends it Canceled
        // rather than Faulted.
        _task = Task.Run(() => trainer(inputs, progress, ct), ct);
        }
        Moved();
        refusal = string.Empty;
        return true;
    }

    /// La fase vale soltanto mentre una passata gira o non e' ancora stata
    /// chiusa: un annuncio arrivato dopo non resuscita lo stato in corsa.
    private void SetPhase(string phase)
    {
        using (var scope = _gate.EnterScope())
        {
            // _since survives TryTakeCompleted until Completed or Failed calls Reset, so notes
            // arriving in that window still land. They are dropped only once both fields are
            // clear.
            if (_task is not null || _since is not null) _phase = phase;
        }
        Moved();
    }

    /// True quando c'era un ciclo concluso; <paramref name="error"/> non-null
    /// se e' fallito o annullato. Se e' ancora in corso, no.
    public bool TryTakeCompleted(out CycleResult? result, out Exception? error)
    {
        using (var scope = _gate.EnterScope())
        {
            var task = _task;
            if (task is null || !task.IsCompleted)
            {
                result = null; error = null;
                return false;
            }

            // Clearing the task frees the slot for the next TryStart, while the start time, phase
            // and trigger stay until Completed or Failed.
            _task = null;
            _cts?.Dispose();
            _cts = null;
            if (task.IsCompletedSuccessfully)
            {
                result = task.Result;
                error = null;
            }
            else
            {
                result = null;
                // A canceled task yields a new OperationCanceledException. A faulted task yields
                // the innermost exception unwrapped from its AggregateException, or a generic one
                // if there is none.
                error = task.IsCanceled
                    ? new OperationCanceledException("ciclo annullato")
                    : task.Exception?.GetBaseException() ?? new InvalidOperationException("ciclo fallito");
            }
        }
        Moved();
        return true;
    }

    /// Attende la passata in corso, se c'e', e ne prende l'esito.
    public async Task<(CycleResult? Result, Exception? Error)> WaitAndTakeAsync()
    {
        Task? inFlight;
        using (var scope = _gate.EnterScope()) inFlight = _task;

        if (inFlight is not null)
        {
            try { await inFlight.ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { /* l'esito lo riporta TryTakeCompleted */ }
        }
        // If nothing was running, or another caller took the outcome first, the tuple carries an
        // InvalidOperationException instead.
        return TryTakeCompleted(out var result, out var error)
            ? (result, error)
            : (null, new InvalidOperationException("nessun ciclo in corso"));
    }

    /// <summary>
    /// Registra la conclusione riuscita dell'ultima passata.
    /// </summary>
    public void Completed(string trigger, long durationMs, DateTime nowUtc)
    {
        using (var scope = _gate.EnterScope())
        {
            _lastDurationMs = durationMs;
            _lastTrigger = trigger; _lastError = string.Empty; _lastFinishedUtc = nowUtc;
            // The last-run fields are written first. Reset then clears the running fields only if
            // no new pass has started since the take.
            Reset();
        }
        Moved();
    }

    public void Failed(string trigger, string error, DateTime nowUtc)
    {
        using (var scope = _gate.EnterScope())
        {
            _lastTrigger = trigger; _lastError = error; _lastFinishedUtc = nowUtc;
            Reset();
        }
        Moved();
    }

    public void Cancel()
    {
        using var scope = _gate.EnterScope();
        try { _cts?.Cancel(); }
        catch (ObjectDisposedException) { /* gia concluso */ }
    }

    /// Attende la passata in corso al massimo per <paramref name="timeout"/>;
    /// niente in corso: torna subito.
    public Task WaitAsync(TimeSpan timeout)
    {
        Task? inFlight;
        using (var scope = _gate.EnterScope()) inFlight = _task;
        // WhenAny finishes on whichever completes first and does not throw for a failed pass. On
        // timeout the pass keeps running and keeps the slot.
        return inFlight is null ? Task.CompletedTask : Task.WhenAny(inFlight, Task.Delay(timeout));
    }

    private void Reset()
    {
        if (_task is null) { _since = null; _phase = string.Empty; _trigger = string.Empty; }
    }

	private void Moved()
    {
        Interlocked.Increment(ref _changes);
		// The counter moves before the callback, so anyone polling Changes sees the change even
		// when the listener throws.
		try { Changed?.Invoke(); }
		catch (Exception ex) when (ex is not OutOfMemoryException) { /* lo stato resta */ }
	}

    private sealed class PhaseProgress(CycleRunner owner) : IProgress<string>
    {
        /// <summary>
        /// Called directly on the trainer's background thread; SetPhase takes the lock itself.
        /// </summary>
        public void Report(string value) => owner.SetPhase(value);
    }
}
