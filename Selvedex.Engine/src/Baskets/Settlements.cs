/*
 * Settles pending baskets and records every outcome. Pending items go into the in-memory Queue
 * through Enqueue. Apply then asks the queue which of them the closed-trade history now accounts
 * for. RecordNow settles one item directly from figures the caller already has. Every outcome,
 * from either path, goes through Record in a fixed order: ledger row, row callback, ledger note,
 * log line, learning callback, chat notification. Only the learning step is guarded against
 * exceptions, so a failing ledger write stops Record before any notification is sent.
 */
using System.Globalization;
using System.Text.Json;
using Selvedex.Core.Baskets.History;
using Selvedex.Core.Broker;
using Selvedex.Core.Notifications;
using Selvedex.Engine.Logging;

namespace Selvedex.Engine.Baskets;

/// <summary>
/// Settles the baskets held in limbo after an exit whose outcome must be read back from the eToro
/// closed-positions history, and turns every settled outcome into its consequences: the ledger
/// row, the learning callback, the notification.
/// </summary>
public sealed class Settlements
{
    private readonly Ledger _ledger;
    private readonly string _runId;
    private readonly INotifier _notifier;
    private readonly Action<SettledOutcome> _teach;
    private readonly Action<BasketOutcomeRow> _rowWritten;
    private readonly Action<SettledOutcome> _untaught;

    /// <summary>Creates the settlement workflow around the ledger and learning callback.</summary>
    public Settlements(
        Ledger ledger,
        string runId,
        INotifier notifier,
        Action<SettledOutcome> teach,
        Action<BasketOutcomeRow>? rowWritten = null,
        Action<SettledOutcome>? untaught = null)
    {
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        // A null run id becomes empty, so ledger notes never receive null.
        _runId = runId ?? string.Empty;
        // A null notifier falls back to the shared no-op instance, so Record calls Notify without
        // a null check.
        _notifier = notifier ?? NullNotifier.Instance;
        // The learning callback is required; the row and untaught callbacks are optional and
        // invoked only when set.
        _teach = teach ?? throw new ArgumentNullException(nameof(teach));
        _rowWritten = rowWritten;
        _untaught = untaught;
    }

    /// <summary>The in-memory queue of pending settlements.</summary>
    public SettlementQueue Queue { get; } = new();

    /// <summary>Queues one limbo after an exit whose outcome must be read back from the eToro history.</summary>
    public bool Enqueue(PendingSettlement settlement) => Queue.Add(settlement);

    /// <summary>Settles the queued baskets that the history now answers for and records each outcome.</summary>
    public List<SettledOutcome> Apply(IReadOnlyList<ClosedTrade> history, DateTime nowUtc)
    {
        // Outcomes are recorded in the order Resolve returns them, and the same list is handed
        // back to the caller.
        var outcomes = Queue.Resolve(history, nowUtc);
        foreach (var outcome in outcomes)
        {
            Record(outcome);
        }

        return outcomes;
    }

    /// <summary>Records a settlement already in hand, without reading the history.</summary>
    public SettledOutcome RecordNow(PendingSettlement settlement, double gross, double net, SettlementSource source)
    {
        // Builds the outcome from the given gross and net through the static Settle, without
        // consulting any history.
        var outcome = SettlementQueue.Settle(settlement, gross, net, source);
        Record(outcome);
        return outcome;
    }

    private void Record(SettledOutcome s)
    {
        var p = s.Pending;
        // The basket row is written before the learning step, so the ledger keeps the row even
        // when learning throws.
        _ledger.Basket(s.Row);
        _rowWritten?.Invoke(s.Row);
        // Any source other than history or estimate gets the simulator label.
        var source = s.Source switch
        {
            SettlementSource.Venue => "storico eToro",
            SettlementSource.Estimate => "stima dai prezzi di chiusura",
            _ => "simulatore",
        };
        // The estimate suffix appears only for history-sourced outcomes whose estimate is finite;
        // a net of -3.2 prints as "-3.20".
        var outcome = FormattableString.Invariant($"{(p.IsLoneLeg ? "gamba singola" : "basket")} {p.Row.Basket} ({p.Row.ExitReason}): netto {Signed(s.NetUsd)} USD dallo {source}{(s.Source == SettlementSource.Venue && double.IsFinite(p.Estimate) ? $", stimato {Signed(p.Estimate)} alla chiusura" : string.Empty)}");
        _ledger.Note(_runId, "realizzato", p.Row.BasketId, outcome, w =>
        {
            w.WriteString("basket", p.Row.Basket);
            w.WriteString("exit_reason", p.Row.ExitReason);
            w.WriteString("fonte", source);
            w.WriteStartArray("position_ids");
            foreach (var id in p.Ids)
            {
                w.WriteNumberValue(id);
            }

            w.WriteEndArray();
            Num(w, "pnl_lordo", s.GrossUsd);
            Num(w, "pnl_netto", s.NetUsd);
            // Non-finite figures become JSON null through Num; finite ones are rounded to two
            // decimals.
            Num(w, "stima", p.Estimate);
        });

        // Estimate-based rows are logged as warnings, every other source at info level.
        if (s.Source == SettlementSource.Estimate)
        {
            Log.Warn(
                $"[{p.Row.Basket}] {outcome}: lo storico eToro non mostra le posizioni {string.Join(", ", p.Ids)} dopo 30 minuti; la riga resta una stima e non insegna niente ai modelli");
        }
        else
        {
            Log.Info($"[{p.Row.Basket}] realizzato {p.Row.BasketId}: {outcome}");
        }

        if (p.Learn)
        {
            try
            {
                // Only a final outcome with a finite net is taught; any other outcome goes to the
                // untaught callback, if one exists.
                if (s.IsFinal && double.IsFinite(s.NetUsd))
                {
                    _teach(s);
                }
                else
                {
                    _untaught?.Invoke(s);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so a shutdown is not absorbed here; any other learning
                // error is only logged and the notification still follows.
                throw;
            }
            catch (Exception ex)
            {
                Log.Error($"[{p.Row.Basket}] apprendimento non aggiornato per {p.Row.BasketId}", ex);
            }
        }

        // An empty title suppresses the notification; source and detail are HTML-escaped, and the
        // signed figure needs no escaping.
        if (p.Title.Length > 0)
        {
            _notifier.Notify(
                NotificationKind.System,
                p.Title,
                $"netto <b>{Signed(s.NetUsd)}</b> USD ({TelegramNotifier.Escape(source)})" + (p.Detail.Length > 0 ? $", {TelegramNotifier.Escape(p.Detail)}" : string.Empty));
        }
    }

    /// <summary>
    /// 5 prints "+5.00", -1.5 prints "-1.50", 0 prints "0.00"; NaN or infinity prints a dash.
    /// </summary>
    private static string Signed(double v) => double.IsFinite(v)
        ? v.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture)
        : "—";

    /// <summary>
    /// Writes null for non-finite values, since JSON has no representation for NaN or infinity.
    /// </summary>
    private static void Num(Utf8JsonWriter w, string name, double v)
    {
        if (double.IsFinite(v))
        {
            w.WriteNumber(name, Math.Round(v, 2));
        }
        else
        {
            w.WriteNull(name);
        }
    }
}
