/*
 * Distances in whole minutes from now to the next high-impact event, and from the last one to now,
 * for a set of currencies. An event tagged ALL concerns every currency. With no such event the
 * distance is int.MaxValue and the out event is null.
 */
namespace Selvedex.Core.News;

using System;
using System.Collections.Generic;

/// <summary>Grandezze di calendario per un insieme di valute.</summary>
public static class CalendarFeatures
{
    /// <summary>Minuti (troncati) al prossimo evento ad alto impatto da adesso in poi.</summary>
    public static int MinutesToNextHigh(IEnumerable<CalendarEvent> events, IReadOnlySet<string> currencies,
        DateTime nowUtc, out CalendarEvent? next)
    {
        next = null;
        foreach (var e in events)
        {
            if (Concerns(e, currencies) && e.TimeUtc >= nowUtc && (next is null || e.TimeUtc < next.TimeUtc))
            {
                next = e;
            }
        }
        return next is null ? int.MaxValue : Minutes(next.TimeUtc - nowUtc);
    }

    /// <summary>Minuti (troncati) dall'ultimo evento ad alto impatto già passato.</summary>
    public static int MinutesSinceLastHigh(IEnumerable<CalendarEvent> events, IReadOnlySet<string> currencies,
        DateTime nowUtc, out CalendarEvent? last)
    {
        last = null;
        foreach (var e in events)
        {
            if (Concerns(e, currencies) && e.TimeUtc < nowUtc && (last is null || e.TimeUtc > last.TimeUtc))
            {
                last = e;
            }
        }
        return last is null ? int.MaxValue : Minutes(nowUtc - last.TimeUtc);
    }

    private static bool Concerns(CalendarEvent e, IReadOnlySet<string> currencies) =>
        e.Impact == EventImpact.High && (currencies.Contains(e.Currency) || e.Currency == "ALL");

    private static int Minutes(TimeSpan span) => (int)Math.Min(int.MaxValue - 1, Math.Floor(span.TotalMinutes));
}
