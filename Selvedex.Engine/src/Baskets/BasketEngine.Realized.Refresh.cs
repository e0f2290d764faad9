/*
 * Reads the closed-trade history on a schedule held in _nextHistoryUtc. Read trades are settled
 * through the settlement queue, then today's P&L is recomputed using the origin classifier. A
 * failed read retries after 30 s and warns at most once every ten minutes. A successful pass
 * schedules the next read from the queue's next check-in. State is saved only when at least one
 * closure was settled.
 */
using System.Text.Json;

using Selvedex.Core.Baskets;
using Selvedex.Core.Baskets.History;
using Selvedex.Core.Broker;
using Selvedex.Core.Notifications;
using Selvedex.Engine.Logging;

namespace Selvedex.Engine.Baskets;

/// <summary>P&L realizzato: regolamento delle chiusure e calendario a due cadenze, entrambi via /history.</summary>
public sealed partial class BasketEngine
{
    /// <summary>
    /// P&L REALIZZATO: la fonte è /history. Le chiusure lette sono regolate e applicate al
    /// P&L di oggi; la lettura successiva segue la coda delle chiusure in attesa.
    /// </summary>
    private async Task RefreshRealizedAsync(DateTime now, CancellationToken ct, bool force = false)
    {
        // force skips the schedule. Otherwise the call is a no-op until the next due time.
        if (!force && now < _nextHistoryUtc)
        {
            return;
        }

        IReadOnlyList<ClosedTrade> trades;
        try
        {
            trades = await ReadHistoryAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // A failed read leaves settlements and today's P&L untouched and always retries after
            // a fixed 30 s.
            _nextHistoryUtc = now.AddSeconds(30);

            // Un avviso al massimo ogni dieci minuti: il P&L di oggi resta com'è e il rintento è a cadenza.
            if (now - _lastHistoryWarnUtc > TimeSpan.FromMinutes(10))
            {
                _lastHistoryWarnUtc = now;
                Log.Warn($"storico delle chiusure non letto: {ex.Message}; P&L di oggi invariato{(_today.IsKnown ? string.Empty : " (sconosciuto)")}, {_settlements.Queue.Count} chiusure in attesa; riprovo fra 30 s");
            }

            return;
        }

        // Se il regolamento fallisce, si ritenta fra 30 s.
        _nextHistoryUtc = now.AddSeconds(30);

        try
        {
            // Settlement runs before today's P&L, so a throw here also skips the P&L update.
            var settled = _settlements.Apply(trades, now);

            _today.Apply(trades, _origins.Classify);

            // Overrides the 30 s fallback only when both Apply calls succeeded. For example, if
            // NextCheckIn returns 2 minutes, the next read is at now + 2 min.
            _nextHistoryUtc = now + _settlements.Queue.NextCheckIn(now);

            if (settled.Count > 0)
            {
                SaveState();
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // The error is logged, not rethrown, so the 30 s fallback schedule stays in force.
            Log.Error("regolamento delle chiusure o P&L di oggi non aggiornati", ex);
        }
    }
}
