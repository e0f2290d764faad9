/*
 * Closes the positions left on the account after a kill-switch, either all of them or a single one
 * chosen by id. It then waits until those positions and the legs of the baskets have left the
 * account, and closes as external any basket whose legs are all gone. Settlements are gathered in
 * the shared _collect list only while the try block runs. Its totals feed a ledger note, after
 * which the state is saved.
 */
using System.Globalization;
using Selvedex.Core.Broker;
using Selvedex.Core.Baskets;
using Selvedex.Core.Baskets.History;
using Selvedex.Engine.Logging;

namespace Selvedex.Engine.Baskets;

public sealed partial class BasketEngine : IEngine, IAsyncDisposable
{
    /// <summary>
    /// Chiude il residuo rimasto sul conto dopo un kill-switch, ne regola
    /// le chiusure e aggiunge una nota al registro delle sessioni: i basket
    /// le cui leg non sono più sul conto vengono chiusi come esterni.
    /// </summary>
    private async Task<CommandResult> CloseResidueAsync(string argument, CancellationToken ct)
    {
        if (_haltResidue.Count == 0)
            return new CommandResult(false, "nessun residuo da chiudere");

        // An integer argument selects only the residue position with that id; any argument that
        // isn't an integer selects the whole residue.
        List<PositionInfo> chosen =
            long.TryParse(argument, NumberStyles.Integer, CultureInfo.InvariantCulture, out long one)
                ? _haltResidue.Where(r => r.PositionId == one).ToList()
                : _haltResidue.ToList();

        if (chosen.Count == 0)
            return new CommandResult(false, $"posizione {argument} non è fra i residui");

        var targets = chosen
            .Select(pos => new FlattenTarget(pos.PositionId, 0, pos.Symbol, pos.IsBuy, pos.Units, pos.Basket,
                pos.Origin == "esterna" ? "esterna" : "orfana-bot"))
            .ToList();

        // Lo strumento di una leg mancante, si prende dalla posizione classificata.
        foreach (FlattenTarget t in targets.Where(t => t.InstrumentId == 0).ToList())
        {
            // A target with instrument 0 is removed and re-added with the classified position's
            // instrument; if no classified position matches, the target is dropped and not closed.
            ClassifiedPosition? c = _classified.FirstOrDefault(x => x.Position.PositionId == t.PositionId);
            targets.Remove(t);
            if (c != null)
                targets.Add(t with { InstrumentId = c.Position.InstrumentId, Symbol = SymbolOf(c.Position.InstrumentId) });
        }

        List<BasketSlot> slots = _slots.ToList();
        // The flatness check covers the residue plus every leg of the baskets, so that
        // baskets whose legs vanished can be recognised below.
        var pending = new HashSet<long>(_haltResidue.Select(r => r.PositionId));
        foreach (BasketSlot slot in slots)
            pending.UnionWith(slot.LegPositionIds());

        // _collect holds a fresh list only for the try block; the finally resets it to null even
        // if closing or verification throws.
        _collect = new List<PendingSettlement>();
        FlattenCloses closes;
        double outsideUsd;
        int outsideTradeCount;
        List<long> stillThere;
        List<PendingSettlement> collected;
        try
        {
            closes = await FlattenProcedure.CloseTargetsAsync(
                targets, ClosePositionAsync,
                m => Log.Warn(m), ct).ConfigureAwait(false);

            (outsideUsd, outsideTradeCount, _) =
                SettleFlattened(closes, "kill_switch", "chiusura del residuo dopo il kill-switch");
            // Waits up to 30 seconds and returns the ids from pending that are still on the
            // account.
            stillThere = await new FlattenProcedure(_broker, _tracker, m => Log.Warn(m)) { FlatnessTimeout = TimeSpan.FromSeconds(30) }
                .VerifyFlatAsync(pending.ToArray(), ct).ConfigureAwait(false);

            // Ogni basket che aveva una sua leg su questo residuo, la cui chiusura va invece dichiarata esterna.
            foreach (BasketSlot slot in slots)
            {
                BasketPosition? bp = slot.Position;
                if (bp == null)
                    continue;
                // A basket is closed as external only when none of its legs is still present.
                if (slot.LegPositionIds().Any(stillThere.Contains))
                    continue;
                RecordExternalClose(slot, bp, "chiusura del residuo dopo il kill-switch", "kill_switch");
            }
            collected = _collect;
        }
        finally
        {
            _collect = null;
        }

        IReadOnlyList<long> closedIds = closes.Closed;
        IReadOnlyList<long> failed = closes.Failed;
        // Residue is pruned by presence, not by close result, so a failed close whose position has
        // since gone also leaves the list.
        _haltResidue = _haltResidue.Where(r => !stillThere.Contains(r.PositionId)).ToList();
        var remaining = _haltResidue.Select(r => r.PositionId).ToList();
        if (_haltResidue.Count == 0)
            ForgetResidueInHaltReason();
        (double netUsd, int tradeCount) = Sum(collected);

        // The external estimate is appended only when SettleFlattened reported at least one
        // outside trade.
        _ledger.Note(_runId, "residuo_chiuso", string.Empty, string.Create(CultureInfo.InvariantCulture,
            $"{closedIds.Count} chiuse, {failed.Count} fallite, {remaining.Count} ancora sul conto; " +
            $"P&L del bot: {Describe(netUsd, collected.Count, tradeCount)}" +
            $"{(outsideTradeCount > 0 ? $"; esterne: stima {Signed(outsideUsd)} USD" : string.Empty)}"));
        SaveState();
        // Success needs both no failed close and no leftover residue, so 3 closed, 1 failed and 0
        // remaining still reports false.
        bool closedAll = failed.Count == 0 && remaining.Count == 0;
        return new CommandResult(closedAll,
            string.Create(CultureInfo.InvariantCulture, $"{closedIds.Count} chiuse, {remaining.Count} residui"));
    }
}
