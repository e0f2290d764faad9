/*
 * Computes when the weekly walk-forward cycle is next due and bundles that with the pipeline's run
 * status. NextDue moves one week past the end of the last cycle, never earlier than now, and then
 * to the first Sunday slot. IsDue and Build compare now against that result.
 */
using System.Linq;

namespace Selvedex.Core.Baskets.Learning;

/// <summary>
/// Cadenza del ciclo walk-forward: domenica alle 10 UTC.
/// <i>Funzione pura</i> dei propri argomenti — niente tempo, file, rete.
/// </summary>
public static class LearningSchedule
{
    /// <summary>
    /// Prima domenica alle 10:00 UTC a partire da una settimana dopo l'ultimo
    /// ciclo, mai prima di <paramref name="nowUtc"/>. <paramref name="lastCycleUtc"/>
    /// <c>null</c> significa che il ciclo non è mai stato eseguito: si parte da adesso.
    /// </summary>
    /// <param name="lastCycleUtc"><i>Fine</i> dell'ultimo ciclo completato.</param>
    public static DateTime NextDue(DateTime? lastCycleUtc, DateTime nowUtc)
    {
        // A last cycle within the first week of the DateTime range, such as the default value, is
        // treated as no cycle.
        DateTime after = lastCycleUtc is { } last && last > DateTime.MinValue.AddDays(7) ? last.AddDays(7) : nowUtc;
        after = after < nowUtc ? nowUtc : after;
        // On the first Sunday in these eight days, due is the later of 10:00 and after. If after
        // is Sunday 15:00 it returns Sunday 15:00; if after is a Monday it returns the next Sunday
        // at 10:00.
        foreach (var day in Enumerable.Range(0, 8).Select(i => after.Date.AddDays(i)))
        {
            if (day.DayOfWeek != DayOfWeek.Sunday)
            {
                continue;
            }
            DateTime slot = day.AddHours(10);
            DateTime due = after > slot ? after : slot;
            if (due.Date == day)
            {
                return DateTime.SpecifyKind(due, DateTimeKind.Utc);
            }
        }
        return DateTime.SpecifyKind(after.Date.AddDays(7).AddHours(10), DateTimeKind.Utc);
    }

    /// <summary>E' l'ora del ciclo? <paramref name="lastCycleUtc"/> <c>null</c> vuol dire che non è mai stato eseguito.</summary>
    public static bool IsDue(DateTime? lastCycleUtc, DateTime nowUtc) =>
        nowUtc >= NextDue(lastCycleUtc, nowUtc);

    /// <summary>Scadenza, stato della pipeline e ultimo esito di <i>questo</i> bot.</summary>
    /// <param name="lastCycleUtc"><i>Fine</i> dell'ultimo ciclo completato.</param>
    public static CycleSchedule Build(
        DateTime? lastCycleUtc,
        bool runsInBot,
        CycleRunStatus run,
        CycleSummary? lastCycle,
        DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(run);
        DateTime? next = runsInBot ? NextDue(lastCycleUtc, nowUtc) : null;
        // Because NextDue never precedes now, Due holds only when NextDue returns now itself. That
        // happens on a Sunday at or after 10:00 UTC, once a week has passed or when no cycle has
        // run. The trigger comes from the run if it is non-empty, then from the last cycle,
        // otherwise it is empty.
        return new CycleSchedule(
            LastCycleUtc: lastCycleUtc,
            NextDueUtc: next,
            RunsInBot: runsInBot,
            Due: runsInBot && next is { } due && nowUtc >= due,
            Running: run.Running,
            RunningSinceUtc: run.RunningSinceUtc,
            RunningPhase: run.Phase,
            LastDurationMs: run.LastDurationMs ?? lastCycle?.DurationMs,
            LastError: run.LastError,
            LastTrigger: run.LastTrigger.Length > 0 ? run.LastTrigger : lastCycle?.Trigger ?? string.Empty);
    }
}
