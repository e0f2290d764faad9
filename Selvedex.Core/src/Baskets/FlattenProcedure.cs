/*
 * Runs the bot's emergency flatten in three stages that share one broker and order tracker. First
 * it cancels pending orders and polls the tracker until each is cancelled or filled. Next it
 * closes every target, including positions born from fills during that wait. Last it polls open
 * positions until none of the target IDs remain or a timeout passes. Broker errors on a single
 * order, close or check are logged and absorbed, so RunAsync always reaches its summary report.
 */
using System.Globalization;
using Selvedex.Core.Broker;

namespace Selvedex.Core.Baskets;

/// <summary>
/// Procedura dello spegnimento d'emergenza: annulla gli ordini, gestisce i fill che arrivano
/// intanto, chiude le posizioni e verifica che non ne resti nessuna.
/// </summary>
public sealed class FlattenProcedure
{
    /// <summary>
    /// The tracker's pending set is what the cancel stage drains and what the final summary counts
    /// as still unresolved.
    /// </summary>
    private readonly IBroker _broker;
    private readonly OrderTracker _tracker;
    private readonly Action<string> _log;

    public FlattenProcedure(IBroker broker, OrderTracker tracker, Action<string> log)
    {
        _broker = broker;
        _tracker = tracker;
        _log = log;
    }

    /// <summary>Quanto si attende, dopo aver richiesto l'annullamento, perché ogni ordine risulti
    /// annullato oppure eseguito.</summary>
    public TimeSpan CancelWait { get; init; }

    /// <summary>Durata massima della verifica che non resti nulla del bot; oltre si dichiara residuo.</summary>
    public TimeSpan FlatnessTimeout { get; init; }

    /// <summary>Intervallo tra due verifiche di stato del broker.</summary>
    public TimeSpan PollInterval { get; init; }

    /// <summary>
    /// Annulla gli ordini pendenti e attende che ognuno risulti annullato oppure eseguito. Un errore
    /// del broker su un singolo ordine non interrompe il resto: l'ordine che resta senza esito entro
    /// il tempo di attesa resta nel tracker e viene gestito quando comparirà.
    /// </summary>
    public async Task<(List<long> Cancelled, List<BrokerPosition> Filled)> CancelPendingAsync(CancellationToken ct)
    {
        var cancelled = new List<long>();
        var filled = new List<BrokerPosition>();
        // With nothing pending, both lists come back empty and no waiting happens.
        var pending = _tracker.Pending;
        if (pending.Count == 0) return (cancelled, filled);

        foreach (var o in pending)
        {
            // Orders without a positive ID get no cancel request but stay in the tracker and are
            // still polled below.
            if (o.OrderId <= 0) continue;
            try
            {
                // A false result only skips the log line; the order is polled like the others.
                if (await _broker.CancelOrderAsync(o.OrderId, ct).ConfigureAwait(false))
                    _log($"kill-switch: richiesto l'annullamento dell'ordine {o.OrderId} ({o.Describe()})");
            }
            catch (BrokerException ex)
            {
                // A failed cancel request is not retried; the order's fate is left to the polling
                // loop.
                _log($"kill-switch: annullamento dell'ordine {o.OrderId} non riuscito ({ex.Message}): attendo la risoluzione");
            }
        }

        // The deadline starts after all cancel requests are sent. A zero or negative CancelWait
        // skips the loop entirely.
        var deadline = DateTime.UtcNow + CancelWait;
        while (_tracker.PendingCount > 0 && DateTime.UtcNow < deadline)
        {
            // Clearing LastCheckUtc before every pass makes each resolve pass treat all pending
            // orders as never checked.
            foreach (var o in _tracker.Pending)
                o.LastCheckUtc = default;
            var resolved = await _tracker
                .ResolveAsync(_broker, DateTime.UtcNow, null, ct)
                .ConfigureAwait(false);
            // Only a fill with a positive position ID becomes a position to close. Every other
            // resolution, including a fill lacking a position ID, is reported as cancelled.
            foreach (var (o, r) in resolved)
            {
                if (r.Filled && r.PositionId > 0)
                {
                    _log($"kill-switch: l'ordine {o.OrderId} è stato eseguito nel frattempo (posizione {r.PositionId}): la chiudo");
                    // Built from the fill's units, rate and time. The caller reads only
                    // PositionId, InstrumentId, IsBuy and Units from it.
                    filled.Add(new BrokerPosition(r.PositionId, o.InstrumentId, o.IsBuy, r.Units,
                        r.FillRate, r.TimeUtc, 0, 0, 1, 0, 0, 0, r.FillRate));
                }
                else cancelled.Add(o.OrderId);
            }
            // Sleeps only while orders remain, so the loop ends without a trailing delay.
            if (_tracker.PendingCount > 0)
                await Task.Delay(PollInterval, ct).ConfigureAwait(false);
        }

        // Orders still unresolved are logged here but not returned; RunAsync reports only their
        // count.
        foreach (var o in _tracker.Pending)
            _log($"kill-switch: {o.Describe()} ancora senza esito dopo {CancelWait.TotalSeconds:0} s: "
                 + $"resta nel registro e verrà chiuso quando comparirà");
        return (cancelled, filled);
    }

    /// <summary>
    /// Chiude ogni posizione-obiettivo. Quando l'esito non riporta il P&L della chiusura, la
    /// posizione è contata a parte come P&L non noto. Un errore del broker non interrompe le altre
    /// chiusure: la posizione resta tra quelle non chiuse, con il motivo.
    /// </summary>
    public static async Task<FlattenCloses> CloseTargetsAsync(
        IReadOnlyList<FlattenTarget> targets,
        Func<FlattenTarget, CancellationToken, Task<CloseOutcome>> closer, Action<string> log, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(targets);
        ArgumentNullException.ThrowIfNull(closer);
        ArgumentNullException.ThrowIfNull(log);

        var closed = new List<long>();
        var failed = new List<long>();
        var perTarget = new List<(FlattenTarget Target, CloseOutcome Outcome)>();
        // realized sums only finite P&L values. unknown counts closed positions whose P&L is NaN
        // or infinite.
        double realized = 0;
        int unknown = 0;
        foreach (var p in targets)
        {
            CloseOutcome outcome;
            try
            {
                outcome = await closer(p, ct).ConfigureAwait(false);
            }
            catch (BrokerException ex)
            {
                // Only BrokerException is turned into a not-closed outcome carrying the message.
                // Any other exception propagates and stops the remaining closes.
                outcome = new CloseOutcome(false, false, 0, 0, 0, DateTime.UtcNow, double.NaN, ex.Message);
            }
            // A missing outcome ID is replaced by the target's. For example, an outcome with
            // PositionId 0 for target 42 is stored as 42.
            perTarget.Add((p, outcome.PositionId <= 0 ? outcome with { PositionId = p.PositionId } : outcome));
            if (outcome.Closed)
            {
                closed.Add(p.PositionId);
                string pnlText;
                if (double.IsFinite(outcome.RealizedPnl))
                {
                    realized += outcome.RealizedPnl;
                    // For example, 12.5 becomes "+12.50 USD" and -3.2 becomes "-3.20 USD".
                    pnlText = outcome.RealizedPnl.ToString("+0.00;-0.00", CultureInfo.InvariantCulture) + " USD";
                }
                else
                {
                    unknown++;
                    pnlText = "P&L dallo storico eToro";
                }
                log(string.Create(CultureInfo.InvariantCulture,
                    $"kill-switch: chiusa {p.Kind} {p.PositionId} {p.Symbol} {(p.IsBuy ? "long" : "short")} {p.Units:0.##} ({pnlText})"));
            }
            else
            {
                failed.Add(p.PositionId);
                log($"kill-switch: {p.Kind} {p.PositionId} {p.Symbol} NON chiusa: {outcome.Error}");
            }
        }
        return new FlattenCloses(closed, failed, realized, unknown, perTarget);
    }

    /// <summary>
    /// Verifica di piattezza: interroga il broker finché nessuna delle posizioni indicate compare tra
    /// quelle aperte, entro il tempo massimo. Il criterio è solo l'assenza di queste posizioni, non il
    /// conto piatto per intero. Un errore della verifica stessa viene registrato e si ritenta.
    /// </summary>
    public async Task<List<long>> VerifyFlatAsync(IReadOnlyCollection<long> mustBeGone, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(mustBeGone);
        var deadline = DateTime.UtcNow + FlatnessTimeout;
        // Starting from the full list means that if every poll fails until the deadline, every ID
        // is reported as residue.
        var residue = mustBeGone.ToList();
        while (true)
        {
            try
            {
                var open = await _broker.GetPositionsAsync(ct).ConfigureAwait(false);
                var openIds = new HashSet<long>();
                foreach (var p in open) openIds.Add(p.PositionId);
                // Keeps the order and any duplicates of mustBeGone.
                residue = mustBeGone.Where(openIds.Contains).ToList();
            }
            catch (BrokerException ex)
            {
                _log($"kill-switch: verifica di piattezza non riuscita ({ex.Message}): riprovo");
            }
            // The deadline is checked only after an attempt, so even a zero FlatnessTimeout polls
            // the broker once.
            if (residue.Count == 0 || DateTime.UtcNow >= deadline) return residue;
            await Task.Delay(PollInterval, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Esegue la procedura: annulla gli ordini pendenti, aggiunge agli obiettivi le posizioni
    /// nate da fill nel frattempo, chiude tutto e verifica che nulla resti aperto.
    /// <paramref name="targets"/> elenca ciò che il bot aveva e di cui deve disfarsi;
    /// <paramref name="symbolOf"/> risolve il simbolo di uno strumento.</summary>
    public async Task<FlattenReport> RunAsync(
        IReadOnlyList<FlattenTarget> targets,
        Func<FlattenTarget, CancellationToken, Task<CloseOutcome>> closer,
        Func<long, string?>? symbolOf, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(targets);
        ArgumentNullException.ThrowIfNull(closer);

        // Positions from fills during cancellation are added as targets so the same close step
        // handles them.
        var (cancelled, preexisting) = await CancelPendingAsync(ct).ConfigureAwait(false);

        // Le posizioni nate da fill durante l'annullamento entrano tra gli obiettivi
        // e vengono chiuse con lo stesso passo.
        var all = targets.ToList();
        // A fill already listed among the targets is not added twice. Without a symbol, instrument
        // 1001 is labelled "1001".
        foreach (var p in preexisting)
            if (all.All(t => t.PositionId != p.PositionId))
                all.Add(new FlattenTarget(p.PositionId, p.InstrumentId,
                    symbolOf?.Invoke(p.InstrumentId) ?? p.InstrumentId.ToString(CultureInfo.InvariantCulture), p.IsBuy,
                    p.Units, string.Empty, "orfana-bot"));

        var closes = await CloseTargetsAsync(all, closer, _log, ct).ConfigureAwait(false);

        // Failed closes are verified too, so a position that stayed open shows up as residue.
        var residue = await VerifyFlatAsync(
            [.. all.Select(t => t.PositionId)], ct).ConfigureAwait(false);
        // Flat here means only that the bot's positions are gone, not that the whole account is
        // empty.
        var flat = residue.Count == 0;
        var summary = string.Create(CultureInfo.InvariantCulture,
            $"{closes.Closed.Count} posizioni chiuse su {all.Count} ({closes.Describe()}), {cancelled.Count} ordini annullati, {preexisting.Count} eseguiti nel frattempo, {_tracker.PendingCount} ancora senza esito; {(flat ? "conto piatto per le posizioni del bot" : "RESIDUO: " + string.Join(", ", residue))}");
        return new FlattenReport(cancelled, [.. preexisting.Select(p => p.PositionId)], closes.Closed, residue,
            closes.RealizedKnown, flat, summary) { UnknownPnl = closes.UnknownPnl };
    }

    /// <summary>Una motivazione vale se, tolti gli spazi iniziali e finali, ha almeno dieci
    /// caratteri.</summary>
    public static bool IsValidResetReason(string reason) =>
        (reason ?? string.Empty).Trim().Length >= 10;
}
