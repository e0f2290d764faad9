/*
 * Computes realized USD results of closed positions from broker deal history, with interim
 * estimates for closes not yet booked. RealizedSettlement.Of joins requested position ids against
 * a closed-trade list and reports net, gross, fees and the ids it could not find. Estimate prices
 * a close before its deal books. RealizedToday keeps one day's confirmed total plus keyed
 * estimates. Roll must set the day first, because AddProvisional and Apply both filter by Day.
 * Every change ends in Publish, which swaps in one immutable View that readers on any thread use.
 */
using System.Collections.Generic;
using System.Linq;
using Selvedex.Core.Broker;

namespace Selvedex.Core.Baskets.History;

/// <summary>Realized USD of a set of closed positions, plus the ids the history held no trade for.</summary>
public sealed record Settlement(double NetUsd, double GrossUsd, double FeesUsd, System.Collections.Generic.IReadOnlyList<long> Missing)
{
    /// <summary>True when every requested position was found in the history.</summary>
    public bool Complete => Missing.Count == 0;
}

/// <summary>
/// Realized USD produced by a set of closed positions, joined against their deal history and split into its
/// components:
/// <list type="bullet">
/// <item><description><see cref="Settlement.NetUsd"/> — the summed <see cref="ClosedTrade.NetProfit"/> less the summed
/// <see cref="ClosedTrade.Fees"/>;</description></item>
/// <item><description><see cref="Settlement.GrossUsd"/> — the summed <see cref="ClosedTrade.NetProfit"/>;</description></item>
/// <item><description><see cref="Settlement.FeesUsd"/> — the summed <see cref="ClosedTrade.Fees"/>.</description></item>
/// </list>
/// <para>
/// Why deal history rather than the account's floating P&amp;L: the trade manager closes the winner then the loser. While
/// the winner is confirming, the account still carries the loser's open loss, so the floating figure is wrong for the
/// entire confirmation window. Realized P&amp;L changes only when a deal books, so this is correct at every instant.
/// </para></summary>
/// <remarks>
/// History is indexed once so the lookup is O(1). <see cref="Settlement.Missing"/> lists closed positions the history has
/// NO trade for. NEVER substitute a best guess for a gap: the estimate can point the wrong way, and the displayed number
/// must not lie (see <see cref="Settlement.Complete"/>).
/// </remarks>
public static class RealizedSettlement
{
    /// <summary>
    /// Example: ids {1,2,3}, with history holding 1 (NetProfit 10, Fees 1) and 2 (NetProfit -4,
    /// Fees 0.5), gives Gross 6, Fees 1.5, Net 4.5 and Missing [3]. Empty ids give zeros and
    /// Complete is true.
    /// </summary>
    public static Settlement Of(System.Collections.Generic.IEnumerable<long> ids, System.Collections.Generic.IReadOnlyList<ClosedTrade> history)
    {
        System.ArgumentNullException.ThrowIfNull(ids);
        System.ArgumentNullException.ThrowIfNull(history);

        var byId = new System.Collections.Generic.Dictionary<long, ClosedTrade>();
        // When the history holds several trades for one PositionId, the later one overwrites the
        // earlier, so only the last trade in list order is used.
        foreach (var t in history) byId[t.PositionId] = t;

        double profit = 0, fees = 0;
        var missing = new System.Collections.Generic.List<long>();
        // Distinct stops a position that is requested twice from being added twice.
        foreach (var id in System.Linq.Enumerable.Distinct(ids))
        {
            if (byId.TryGetValue(id, out var t)) { profit += t.NetProfit; fees += t.Fees; }
            else missing.Add(id);
        }

        // Missing keeps the order in which unmatched ids were first requested.
        return new(NetUsd: profit - fees, GrossUsd: profit, FeesUsd: fees, Missing: missing);
    }

    /// <summary>
    /// The estimated USD result of a close, for use before its settlement deal is booked: the price move times
    /// <paramref name="units"/> times <paramref name="conversionRate"/>, less <paramref name="feesUsd"/>.
    /// <para><paramref name="conversionRate"/> converts the symbol's profit currency to USD, so
    /// <c>move × units × conversionRate</c> is the USD figure. Sample it ONCE per close: the live rate moves tick to tick.</para>
    /// <para>Returns <see cref="double.NaN"/> when ANY input is missing or non-finite — callers treat NaN as "not known
    /// yet", so the estimate degrades rather than booking a half-computed number.</para></summary>
    public static double Estimate(bool isBuy, double units, double openRate, double closeRate, double conversionRate, double feesUsd)
    {
        // The negated comparisons also reject NaN, because every comparison with NaN is false. A
        // zero conversion rate is rejected, while fees of zero or below pass.
        if (!(units > 0) || !(openRate > 0) || !(closeRate > 0) || !double.IsFinite(conversionRate) || conversionRate <= 0 || !double.IsFinite(feesUsd))
            return double.NaN;
        // Buy: open 1.1000, close 1.1050, units 10000, rate 1, fees 2 gives 0.0050×10000×1−2 = 48.
        // The same close as a sell gives −50−2 = −52.
        return ((isBuy ? closeRate - openRate : openRate - closeRate) * units * conversionRate) - feesUsd;
    }
}

/// <summary>
/// "Today's closed trades" by USD rule: won = net &gt; 0, lost = net ≤ 0, broken down by basket and lone legs.
/// The hero and its tags read this one record, so the headline and the pills can never disagree.
/// </summary>
/// <param name="Baskets">Pair baskets closed today.</param>
/// <param name="Won">Closed today with net &gt; 0 — baskets and lone legs combined.</param>
/// <param name="Lost">Closed today with net ≤ 0 — baskets and lone legs combined.</param>
/// <param name="LoneLegs">Closed today outside a basket. Disjoint from <paramref name="Baskets"/>.</param>
public sealed record TodayClosedStats(int Baskets, int Won, int Lost, int LoneLegs)
{
    /// <summary>
    /// Shared all-zero instance that Roll uses as the reset value for confirmed counts.
    /// </summary>
    public static readonly TodayClosedStats Empty = new(0, 0, 0, 0);
}

/// <summary>
/// Realized USD booked during the current day — the hero number of the RESULTS panel.
/// <para>
/// Only history trades closed within <see cref="Day"/> (UTC midnight to midnight) are folded in.
/// </para>
/// <para>
/// <b>Two merges, and why both exist:</b> the broker's deal history only knows CONFIRMED closes, and a close confirms
/// asynchronously. A close whose settlement deal has not landed yet is covered by the caller's ESTIMATE
/// (<see cref="AddProvisional"/>) under its permanent key, so the figure doesn't understate closes the client has already
/// seen. A provisional key is DROPPED once the broker's history contains all of its ids (<see cref="Apply"/>), so the
/// confirmed total never double counts.
/// </para>
/// <para>
/// THREADING: single writer. Readers on any thread read the immutable snapshot the publish step swaps in — never the
/// dictionaries.
/// </para></summary>
public sealed class RealizedToday
{
    /// <summary>
    /// Estimates keyed by permanent key. Re-adding a key replaces its entry, and Apply removes an
    /// entry once all its ids appear in history.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, (long[] ids, double estimate, bool lone)> _provisional = new(System.StringComparer.Ordinal);
    /// <summary>
    /// Counts from confirmed history only, set by Apply. Publish adds the estimates' counts on top.
    /// </summary>
    private TodayClosedStats _settledStats = TodayClosedStats.Empty;
    /// <summary>
    /// NaN until Apply runs for the current day. Roll puts it back to NaN.
    /// </summary>
    private double _settled = double.NaN;
    /// <summary>
    /// The starting view is NaN, so Value reads as unknown before any publish.
    /// </summary>
    private View _view = new(double.NaN, 0, 0, TodayClosedStats.Empty);

    /// <summary>Published state, swapped as ONE reference: readers on any thread see the values of a single publish,
    /// never a mix of two. Only the writer swaps it.</summary>
    private sealed record View(double Settled, double ProvisionalSum, int ProvisionalCount, TodayClosedStats Closed);

    /// <summary>A NaN <see cref="Settled"/> means "not known yet" — the hero and its tile render "—" rather than a
    /// false 0.00.</summary>
    public double Settled => System.Threading.Volatile.Read(in _view).Settled;

    /// <summary>True once a day's history has been applied at least once — gates the figure against a false "0.00".</summary>
    public bool IsKnown => double.IsFinite(Settled);

    /// <summary>The displayed headline: confirmed deal history plus the close estimates still pending.
    /// <b>NaN until <see cref="IsKnown"/>, independent of pending estimates</b> — a finite sum over a NaN settled base
    /// would manufacture a true-looking "+$X.XX" from a "—" truth.</summary>
    public double Value { get { var v = System.Threading.Volatile.Read(in _view); return double.IsFinite(v.Settled) ? v.Settled + v.ProvisionalSum : double.NaN; } }

    /// <summary>True while the headline includes at least one provisional close estimate.</summary>
    public bool IsProvisional => System.Threading.Volatile.Read(in _view).ProvisionalCount > 0;

    /// <summary>How many close estimates the headline is currently including.</summary>
    public int ProvisionalCount => System.Threading.Volatile.Read(in _view).ProvisionalCount;

    /// <summary>Today's closed counts — confirmed (<see cref="Settled"/>) folded with the WHOLE provisional set,
    /// computed in the SAME pass as <see cref="Value"/> so both describe the same closes.</summary>
    public TodayClosedStats Closed => System.Threading.Volatile.Read(in _view).Closed;

    /// <summary>
    /// Re-anchors the panel to the date of <paramref name="nowUtc"/>, clearing everything when the day changed.
    /// Idempotent and cheap.
    /// </summary>
    /// <returns>True when the day rolled (the caller publishes only then).</returns>
    public bool Roll(System.DateTime nowUtc)
    {
        // FromDateTime takes the date part as given, without converting Kind, so the argument must
        // already be UTC.
        var day = System.DateOnly.FromDateTime(nowUtc);
        // The same day returns before clearing anything, which keeps repeated calls cheap.
        if (day == Day) return false;
        Day = day;
        // Back to unknown until Apply runs for the new day, so the new day never shows the old
        // day's total.
        _settled = double.NaN;
        _settledStats = TodayClosedStats.Empty;
        // The old day's estimates are discarded; they are never pruned across days.
        _provisional.Clear();
        // Publishing right away makes readers stop seeing the old day's numbers.
        Publish();
        return true;
    }

    /// <summary>
    /// Before the first Roll this is the default DateOnly, so AddProvisional drops ordinary closes
    /// and Apply's window matches no realistic trade.
    /// </summary>
    public System.DateOnly Day { get; private set; }

    /// <summary>
    /// Records a just-made close so "today" includes it before its settlement deal lands. Closes dated outside
    /// <see cref="Day"/> are ignored.
    /// <para>
    /// <b>Keys must be PERMANENT</b> (never derived from a basket's lifecycle status). <paramref name="lone"/> routes the
    /// estimate's count to <see cref="TodayClosedStats.LoneLegs"/>; otherwise it counts as a basket.
    /// </para></summary>
    public void AddProvisional(string key, IReadOnlyCollection<long> ids, double estimate, System.DateTime closedUtc, bool lone = false)
    {
        System.ArgumentNullException.ThrowIfNull(key);
        System.ArgumentNullException.ThrowIfNull(ids);
        // The check uses the close's own date, so a close just before midnight added after the
        // roll is ignored.
        if (System.DateOnly.FromDateTime(closedUtc) != Day) return;
        // ToArray takes a copy, so later changes to the caller's collection cannot affect the
        // prune. A NaN estimate is stored and counted, but Publish leaves it out of the sum.
        _provisional[key] = (System.Linq.Enumerable.ToArray(ids), estimate, lone);
        // Publishing on every add lets the headline include the close at once.
        Publish();
    }

    /// <summary>
    /// Recomputes the confirmed total and closed counts from the broker's closed-trade history. Estimates whose ids are
    /// all in the history are dropped first. Trades closed outside <see cref="Day"/>, positions still covered by a
    /// remaining estimate and positions the bot does not own are skipped; each position counts once. Positions are
    /// grouped by their owner's unit key: a basket-origin unit with a basket id counts as a basket, any other as a lone leg.
    /// </summary>
    public void Apply(System.Collections.Generic.IReadOnlyList<ClosedTrade> history, System.Func<long, PositionOwner> owner)
    {
        System.ArgumentNullException.ThrowIfNull(history);
        System.ArgumentNullException.ThrowIfNull(owner);

        // The window is half-open, [start, end), from UTC midnight to the next midnight.
        var start = Day.ToDateTime(System.TimeOnly.MinValue, System.DateTimeKind.Utc);
        var end = start.AddDays(1);
        // Pruning uses every history id whatever its date. An estimate with an empty id list is
        // never pruned and stays until the day rolls.
        var inHistory = new System.Collections.Generic.HashSet<long>();
        foreach (var t in history) inHistory.Add(t.PositionId); // distinct ids (dup deals collapse for the prune)

        // A provisional whose ids are ALL in the broker history is confirmed — keeping the estimate would count it twice.
        foreach (var key in _provisional.Where(p => p.Value.ids.Length > 0 && p.Value.ids.All(inHistory.Contains)).Select(p => p.Key).ToList())
            _provisional.Remove(key);

        // Ids still covered by a surviving estimate are counted through that estimate, not from history.
        var distinct = new System.Collections.Generic.HashSet<long>();
        // Trades for these ids are skipped below so that each position is counted through exactly
        // one source.
        foreach (var (ids, _, _) in _provisional.Values) distinct.UnionWith(ids);

        var settledSeen = new System.Collections.Generic.HashSet<long>();
        // Nets are summed per unit key. The lone flag is rewritten on each trade, so the unit's
        // last trade decides it.
        var basketEstimates = new System.Collections.Generic.Dictionary<string, (double net, bool lone)>(System.StringComparer.Ordinal);
        // Starting at 0 rather than NaN makes the day known after any Apply, even one with no
        // trades today.
        double settled = 0;
        var lastDeal = new System.Collections.Generic.Dictionary<long, int>();
        for (var i = 0; i < history.Count; i++) lastDeal[history[i].PositionId] = i;
        var index = -1;
        foreach (var t in history)
        {
            index++;
            if (t.ClosedUtc < start || t.ClosedUtc >= end) continue; // wide sweeps carry earlier days too
            if (distinct.Contains(t.PositionId))
            {
                // Folded as an ESTIMATE instead — one class, not both.
                continue;
            }
            if (lastDeal[t.PositionId] != index || !settledSeen.Add(t.PositionId)) continue; // OPEN + CLOSE carry the same ID; count the position once, by its last deal
            // The owner lookup runs once per distinct, in-day position that no estimate covers.
            var p = owner(t.PositionId);
            if (!p.IsBot) continue; // non-bot closes contribute to neither counter NOR this headline
            settled += t.NetUsd;
            // Legs are grouped by unit key. Two basket legs netting +30 and −10 form one unit of
            // +20, counted as one basket and one won.
            var uk = p.UnitKey(t.PositionId);
            // A unit is lone unless it is basket-origin with a basket id.
            basketEstimates[uk] = (basketEstimates.GetValueOrDefault(uk).net + t.NetUsd,
                    p.Origin != "basket" || p.BasketId.Length == 0);
        }
        // The total is replaced on every call rather than added to, so reapplying the same history
        // gives the same figure.
        _settled = settled;
        // Won and Lost split all units, with exactly zero counting as lost. Baskets and LoneLegs
        // split the same units.
        _settledStats = new TodayClosedStats(
            Baskets: basketEstimates.Values.Count(u => !u.lone), Won: basketEstimates.Values.Count(u => u.net > 0),
            Lost: basketEstimates.Values.Count(u => u.net <= 0), LoneLegs: basketEstimates.Values.Count(u => u.lone));
        Publish();
    }

    /// <summary>
    /// Combines the confirmed figures with the current estimates and publishes them as one
    /// snapshot. Called at the end of every change.
    /// </summary>
    private void Publish()
    {
        // ONE pass over the estimates: the hero's value sum, the count that gates "approximate", and the pills' counts are
        // derived together so all three describe the SAME set.
        int baskets = _settledStats.Baskets, won = _settledStats.Won, lost = _settledStats.Lost, loneLegs = _settledStats.LoneLegs;
        double provSum = 0;
        foreach (var (_, estimate, lone) in _provisional.Values)
        {
            // Every estimate counts as a basket or lone leg, even a NaN one.
            if (lone) loneLegs++; else baskets++;
            // A non-finite estimate is left out of the sum and of won/lost, so Won+Lost can be
            // lower than Baskets+LoneLegs.
            if (!double.IsFinite(estimate)) continue;
            provSum += estimate;
            // A zero estimate counts as lost, matching the confirmed net ≤ 0 rule.
            if (estimate > 0) won++; else lost++;
        }
        // The settled value is published as is, so a NaN base keeps Value NaN whatever the
        // estimates sum to.
        var stats = new TodayClosedStats(baskets, won, lost, loneLegs);
        // Read by any-thread readers; single writer.
        System.Threading.Volatile.Write(ref _view, new View(_settled, provSum, _provisional.Count, stats));
    }
}
