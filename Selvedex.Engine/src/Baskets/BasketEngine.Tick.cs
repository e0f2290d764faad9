/*
 * Does three jobs within a basket tick: it builds a slot's decision context, applies the equity
 * stop, and closes single orphan legs. They share engine state. _equityStopped and
 * _entriesBlocked, which the stop and orphan paths set, come back through BuildContextAsync as
 * EquityStopped and EntriesBlockedReason, and these gate new entries for every slot. BuildContextAsync
 * also writes the slot's features as a side effect. CloseOrphanAsync keeps a per-position attempt
 * count for the run, and a successful close removes the position from the tracking maps.
 */
using System.Globalization;
using Selvedex.Core.Baskets;
using Selvedex.Core.Baskets.Learning;
using Selvedex.Core.Broker;
using Selvedex.Core.Notifications;
using Selvedex.Engine.Logging;

namespace Selvedex.Engine.Baskets;

/// <summary>Tick dei basket: snapshot del conto, freni e gestione delle gambe per ogni cross.</summary>
public sealed partial class BasketEngine
{
    /// <summary>
    /// Contesto del tick di uno slot: feature del cross al momento attuale, markup e overnight
    /// delle due gambe, valore del pip in USD, stato del conto e freni sugli ingressi.
    /// </summary>
    private async Task<BasketContext> BuildContextAsync(BasketSlot slot, DateTime now, bool isBarClose, CancellationToken ct)
    {
        var (baseCcy, counterCcy) = slot.Cross.Exposure();
        var features = _context.For(baseCcy, counterCcy, slot.Cross.Common, now);
        // Stored on the slot as a side effect, so slot.Features holds this tick's values even for
        // code that never reads the returned context.
        slot.Features = features;

        var (markupA, overnightA) = await MarkupPipsAsync(slot.A, ct).ConfigureAwait(false);
        var (markupB, overnightB) = await MarkupPipsAsync(slot.B, ct).ConfigureAwait(false);

        // Averaged only when both legs are finite: 0.4 and 0.6 give 0.5. If either is NaN the
        // result stays NaN, unlike markups and pip values, which fall back to 0.
        var overnightPipsPerDay = double.IsFinite(overnightA) && double.IsFinite(overnightB) ? (overnightA + overnightB) / 2d : double.NaN;

        var pipValueUsdA = PipMath.PipValueUsd(slot.A.Symbol, 1, MidOf);
        var pipValueUsdB = PipMath.PipValueUsd(slot.B.Symbol, 1, MidOf);
        // A null conversion becomes NaN here and is turned into 0 in the context.
        var usdPerQuoteA = PipMath.QuoteToUsd(PipMath.QuoteCurrency(slot.A.Symbol), MidOf) ?? double.NaN;
        var usdPerQuoteB = PipMath.QuoteToUsd(PipMath.QuoteCurrency(slot.B.Symbol), MidOf) ?? double.NaN;

        // Counts only other slots on the same cross that hold a position and are not closing; the
        // slot itself is excluded.
        var sameCrossOpen = _slots.Any(existing => existing != slot &&
                                                   Equals(existing.Cross, slot.Cross) &&
                                                   existing.Position is not null && existing.State != BasketState.Exiting);
        var equity = NetEquityNow;
        // NaN when no day-start equity is set or equity is not finite; equity 10,250 against a day
        // start of 10,000 gives 250. This uses NetEquityNow, while the Equity field below uses
        // _account.Equity.
        var dailyPnl = _dayStartEquity > 0 && double.IsFinite(equity) ? equity - _dayStartEquity : double.NaN;
        var dailyLossHit = UpdateDailyLoss();

        return new BasketContext
        {
            TimeUtc = now,
            BasketId = slot.Id,
            Name = slot.Name,
            Cross = slot.Cross,
            A = slot.A,
            B = slot.B,
            Equity = _account.Equity,
            PeakEquity = _equity.PeakEquity,
            DailyPnlUsd = dailyPnl,
            OpenBaskets = _slots.Count(s => s.Position is not null || s.State == BasketState.Closed || s.State.IsPending()),
            SameCrossOpen = sameCrossOpen,
            DailyLossHit = dailyLossHit,
            AvailableMargin = _account.TimeUtc == DateTime.MinValue ? double.NaN : _account.Available,
            UsedMargin = _account.UsedMargin,
            LeverageA = BasketExecutor.ChooseLeverage(slot.A.Instrument, _strategy.OrderLeverage),
            LeverageB = BasketExecutor.ChooseLeverage(slot.B.Instrument, _strategy.OrderLeverage),
            MarkupPipsA = double.IsFinite(markupA) ? markupA : 0,
            MarkupPipsB = double.IsFinite(markupB) ? markupB : 0,
            OvernightPipsPerDay = overnightPipsPerDay,
            PipValueUsdA = double.IsNaN(pipValueUsdA) ? 0 : pipValueUsdA,
            PipValueUsdB = double.IsNaN(pipValueUsdB) ? 0 : pipValueUsdB,
            UsdPerQuoteA = double.IsNaN(usdPerQuoteA) ? 0 : usdPerQuoteA,
            UsdPerQuoteB = double.IsNaN(usdPerQuoteB) ? 0 : usdPerQuoteB,
            IsBarClose = isBarClose,
            MinutesToNextHigh = features.MinutesToNextHigh,
            MinutesSinceLastHigh = features.MinutesSinceLastHigh,
            SurpriseLast = features.SurpriseLast,
            JustOpened = _context.JustOpened(now, _strategy.OpenDelayMinutes),
            EquityStopped = _equityStopped,
            KillSwitched = _killSwitched,
            EntriesBlockedReason = _stopping ? StopReason : _switchBlock ?? _entriesBlocked ?? StaleQuoteReason(slot, now),
            SigmaForecast = slot.Vol.Count > 0 ? slot.Vol.Forecast() : double.NaN,
            SigmaAverage30d = slot.Vol.AverageVolatility(_strategy.VolAverageDays),
            LastOutcomes = Learner.LastOutcomes,
            NetSentimentDiff1h = features.NetSentimentDiff1h,
            NetSentimentDiff4h = features.NetSentimentDiff4h,
            NetSentimentDiff24h = features.NetSentimentDiff24h,
            HawkishDiff = features.HawkishDiff,
            RiskOff = features.RiskOff,
            NewsCount = features.NewsCount,
            PMl = slot.PMl,
            MlActive = false,
            Mid = MidOf,
            Position = slot.Position,
        };
    }

    private async Task CheckEquityStopAsync(CancellationToken ct)
    {
        // Does nothing once stopped, or before a positive net-equity peak exists, so the stop
        // fires at most once per stopped state.
        if (_equityStopped || _equity.PeakNetEquity <= 0)
        {
            return;
        }

        var drawdown = _equity.Drawdown(_account.Equity);
        // Written as a negated comparison so a NaN drawdown never trips the stop; with
        // EquityStopPct 10 the threshold is 0.10, and a drawdown of 0.12 triggers it.
        if (!(drawdown >= _strategy.EquityStopPct / 100d))
        {
            return;
        }

        // Set before closing, so a later tick returns early even if CloseAllAsync fails partway.
        _equityStopped = true;
        _haltReason = $"equity {_account.Equity.ToString("F2", CultureInfo.InvariantCulture)} a {drawdown.ToString("P2", CultureInfo.InvariantCulture)} " +
                      $"dal picco {_equity.PeakEquity.ToString("F2", CultureInfo.InvariantCulture)} " +
                      $"(soglia {_strategy.EquityStopPct.ToString("0.#", CultureInfo.InvariantCulture)} %)";
        Log.Error($"EQUITY STOP: {_haltReason}. Chiudo tutto e mi blocco: serve un reset manuale con motivazione.");
        _notifier.Notify(NotificationKind.Error, "EQUITY STOP", TelegramEscape($"{_haltReason}. Chiudo tutto e mi blocco: serve un reset con motivazione."));
        _ledger.Correction(_runId, string.Empty, $"equity stop: {_haltReason}");
        await CloseAllAsync("equity stop", ct).ConfigureAwait(false);
        // Saved after the closes so the stopped state and halt reason survive a restart.
        SaveState();
    }

    /// <summary>
    /// Chiude una gamba orfana e, se non è già registrata, ne registra la chiusura con la stima
    /// del realizzato, in attesa dello storico eToro.
    /// </summary>
    /// <remarks>
    /// Dopo tre tentativi falliti nella run l'orfana non viene più ritentata: gli ingressi si
    /// bloccano e parte un avviso.
    /// </remarks>
    private async Task<bool> CloseOrphanAsync(ClassifiedPosition c, string exitReason, string why, CancellationToken ct)
    {
        var bp = c.Position;
        // Calls one to three raise the count to 3; the fourth call sees 3 and returns false
        // without trying again.
        var attempts = _orphanAttempts.GetValueOrDefault(bp.PositionId);
        if (attempts >= 3)
        {
            // Only the first blocking reason is kept, so the error and notification are sent once,
            // not on every tick.
            if (_entriesBlocked is null)
            {
                _entriesBlocked = $"gamba orfana {bp.PositionId} non chiudibile dopo tre tentativi: chiudila a mano su eToro";
                Log.Error(_entriesBlocked);
                _notifier.Notify(NotificationKind.Error, "Orfana non chiudibile", TelegramEscape(_entriesBlocked));
            }

            return false;
        }

        // Incremented before the close call, so an exception thrown by the executor also uses up
        // an attempt.
        _orphanAttempts[bp.PositionId] = attempts + 1;
        var symbol = SymbolOf(bp.InstrumentId);
        var outcome = await _executor.ClosePositionAsync(bp, symbol, c.Basket, $"{exitReason}: {why}", ct).ConfigureAwait(false);
        if (!outcome.Closed)
        {
            Log.Warn($"gamba orfana {bp.PositionId} su {symbol}: chiusura non riuscita al tentativo {attempts + 1} ({outcome.Error})");
            return false;
        }

        // After a successful close, clears the attempt count, removes the position from known and
        // classified tracking, and resets the last reconcile time to MinValue.
        _orphanAttempts.Remove(bp.PositionId);
        _knownPositions.Remove(bp.PositionId);
        ForgetClassified(bp.PositionId);
        _lastReconcileUtc = DateTime.MinValue;
        // Returns true without a new row when the position is already recorded, which avoids
        // duplicate closes in the ledger.
        if (IsRecorded(bp.PositionId))
        {
            Log.Info($"gamba orfana {bp.PositionId} su {symbol}: già registrata in baskets.csv o in attesa dello storico eToro, nessuna riga nuova");
            return true;
        }

        var leg = new BasketLeg
        {
            Symbol = symbol,
            InstrumentId = bp.InstrumentId,
            IsBuy = bp.IsBuy,
            Units = bp.Units,
            EntryPrice = bp.OpenRate,
            PositionId = bp.PositionId,
            OpenedUtc = bp.OpenedUtc,
        };
        // Uses the symbol as the basket name when the position has none; the estimate is built
        // from the close outcome, the position's fees and its last unrealized P&L.
        var estimate = RecordLoneLegClose(
            c.Basket.Length > 0 ? c.Basket : symbol, string.Empty, leg, outcome, exitReason, why, bp.Fees, bp.UnrealizedPnl);
        Log.Warn($"gamba orfana {bp.PositionId} su {symbol} chiusa @ {outcome.CloseRate.ToString(CultureInfo.InvariantCulture)}: " +
                 $"stima {Signed(estimate)} USD, il realizzato arriva dallo storico eToro");
        // The note records only the estimate; the realized figure comes later from the broker's
        // history.
        _ledger.Note(_runId, "orfana_chiusa", string.Empty, $"{why}: stima {Signed(estimate)} USD, in attesa dello storico eToro",
            w =>
            {
                w.WriteString("basket", c.Basket);
                w.WriteString("symbol", symbol);
                w.WriteNumber("positionId", bp.PositionId);
                w.WriteNumber("openRate", bp.OpenRate);
                w.WriteNumber("estimatedPnlUsd", estimate);
                w.WriteString("exitReason", exitReason);
            });
        return true;
    }
}
