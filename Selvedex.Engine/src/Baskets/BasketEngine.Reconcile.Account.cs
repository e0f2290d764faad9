/*
 * Refreshes the cached account snapshot from the broker and passes it to the equity tracker. The
 * tracker is either rebased or asked to observe the snapshot against closed P&L, which may report
 * a cash movement. On the first usable snapshot it fixes the day-start net equity. It then updates
 * the daily loss and records any movement in the ledger and in saved state. Returns false only
 * when the account read fails, in which case _account keeps its previous value.
 */
using System.Globalization;

using Selvedex.Core.Baskets;
using Selvedex.Core.Broker;
using Selvedex.Engine.Logging;

namespace Selvedex.Engine.Baskets;

/// <summary>
/// Riconciliazione con il broker: letture, registri, conto.
/// </summary>
public sealed partial class BasketEngine
{
    /// <summary>Il conto, per ricondurre il picco di equity e il giorno contabile.</summary>
    /// <remarks>
    /// Se è chiesto un ribasamento e il P&amp;L chiuso non è noto, l'equity viene ribasata;
    /// altrimenti l'osservazione può segnalare un movimento di cassa.
    /// </remarks>
    private async Task<bool> RefreshAccountAsync(double closedNetSinceLast, CancellationToken ct, bool rebase = false)
    {
        try
        {
            // Cancellation propagates. Any other read failure logs a warning and returns false
            // before anything else is touched.
            _account = await _broker.GetAccountAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { Log.Warn($"conto non letto: {ex.Message}"); return false; }

        // A rebase happens only when it is requested and the closed P&L is not finite.
        if (rebase && !double.IsFinite(closedNetSinceLast))
        {
            _equity.Rebase(DateTime.UtcNow, _account.Balance, _account.Equity);
        }

        // Uses the same condition as the rebase, so a rebased snapshot is never also observed.
        // Observe returns either a movement or null.
        var movement = rebase && !double.IsFinite(closedNetSinceLast)
            ? null
            : _equity.Observe(DateTime.UtcNow, _account.Balance, _account.Equity, closedNetSinceLast);

        // Written as !(x > 0) so that zero, negative and NaN all count as "no baseline yet".
        if (!(_dayStartEquity > 0))
        {
            // Baseline netta: sottraggo i depositi/prelievi già avvenuti — altrimenti
            // un versamento il primo giorno farebbe scattare la perdita giornaliera.
            _dayStartEquity = _equity.NetEquity(_account.Equity);
            Log.Info($"equity netta di inizio giornata {_dayStartEquity.ToString("F2", CultureInfo.InvariantCulture)} (al netto dei movimenti di cassa): base della perdita giornaliera");
        }

        // Tells the daily-loss update whether the closed P&L figure was finite.
        UpdateDailyLoss(double.IsFinite(closedNetSinceLast));

        if (movement is not null)
        {
            Log.Warn($"MOVIMENTO DI CASSA: {movement.Motivazione}");
            _ledger.Note(_runId, "movimento_di_cassa", string.Empty, movement.Motivazione,
                w => { w.WriteNumber("importo", movement.Amount); w.WriteNumber("saldo_prima", movement.BalanceBefore); w.WriteNumber("saldo_dopo", movement.BalanceAfter); });
            // State is persisted only when a cash movement was detected.
            SaveState();
        }

        return true;
    }
}
