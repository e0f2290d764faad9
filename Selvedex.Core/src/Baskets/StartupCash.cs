/*
 * Works out which vanished positions the gap must account for, then checks a broker history
 * against them. Expected gathers ids from the saved session, the unsettled ledger and the due
 * retries into one sorted list. Judge takes that list with the history fetched for the gap. It
 * returns the net cash closed after the last observed moment plus the ids with no recorded trade,
 * and the verdict is Complete when none are left.
 */
namespace Selvedex.Core.Baskets;

/// <summary>
/// Has the managed book's cash side been accounted for across the gap the engine
/// was down? Pure data: the verdict carries the net cash closed after the last
/// observed tick and the expected positions whose outcome the broker history
/// did not carry.
/// </summary>
public sealed record StartupCashVerdict(
    double ClosedNet,
    IReadOnlyList<long> Missing)
{
    /// <summary>True when every expected position has a recorded outcome — the
    /// auto-settle may then run on its own evidence.</summary>
    public bool Complete => Missing.Count == 0;
}

/// <summary>
/// The decision logic behind the startup cash check.
/// </summary>
public static class StartupCash
{
    /// <summary>
    /// The position ids the gap should have known closing prices for: every id of
    /// the saved session that is no longer on the account, every closure the
    /// ledger holds unsettled, and every settlement retry due after the last
    /// observed moment whose positions are no longer on the account.
    /// </summary>
    public static IReadOnlyList<long> Expected(
        IEnumerable<long> lastPositionIds,
        IReadOnlySet<long> onAccount,
        IEnumerable<long> vanishedUnsettled,
        IEnumerable<(IReadOnlyCollection<long> Ids, DateTime DueUtc)> pendingSettlements,
        DateTime lastObservedUtc)
    {
        ArgumentNullException.ThrowIfNull(lastPositionIds);
        ArgumentNullException.ThrowIfNull(onAccount);
        ArgumentNullException.ThrowIfNull(vanishedUnsettled);
        ArgumentNullException.ThrowIfNull(pendingSettlements);

        // A set merges the three sources, so an id named by several of them counts once.
        var expected = new HashSet<long>();
        // For a saved session of 1, 2, 3 with only 2 still on the account, 1 and 3 are expected.
        foreach (var id in lastPositionIds.Where(id => !onAccount.Contains(id)))
            expected.Add(id);
        // Ledger closures are added as given, without checking the account.
        expected.UnionWith(vanishedUnsettled);
        // Only retries due strictly after the last observed moment count; one due exactly then is
        // skipped.
        foreach (var (ids, dueUtc) in pendingSettlements)
            if (dueUtc > lastObservedUtc)
                expected.UnionWith(ids.Where(id => !onAccount.Contains(id)));
        // A zero id is the "no position" sentinel, never a real position, and can
        // never earn a closed outcome — the gap's book could never come up Complete.
        expected.Remove(0L);
        // Ascending order makes the result stable for the same inputs.
        var sorted = new List<long>(expected.Count);
        sorted.AddRange(expected.Order());
        return sorted.AsReadOnly();
    }

    /// <summary>
    /// The verdict over a broker history fetched for the gap window: an expected
    /// position is Missing unless the history carries its outcome, and ClosedNet
    /// is the net cash from trades closed after the last observed moment.
    /// </summary>
    public static StartupCashVerdict Judge(
        DateTime lastObservedUtc,
        IEnumerable<long> expected,
        IReadOnlyList<Broker.ClosedTrade> history)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(history);

        var seen = new HashSet<long>();
        double closedNet = 0.0;
        foreach (var trade in history)
        {
            // Every trade counts as an outcome, even one closed before the last observed moment,
            // so it clears its id from Missing without adding to ClosedNet.
            seen.Add(trade.PositionId);
            if (trade.ClosedUtc > lastObservedUtc)
                closedNet += trade.NetUsd;
        }
        var missing = new List<long>();
        // Duplicates in expected are reported once, in the order they first appear; an empty
        // result makes the verdict Complete.
        missing.AddRange(expected.Distinct().Where(id => !seen.Contains(id)));
        return new StartupCashVerdict(closedNet, missing.AsReadOnly());
    }
}
