/*
 * Turns a news context view into per-basket features for the two basket legs. Calendar distances
 * and last surprise cover all of the basket's currencies, while sentiment is taken as long minus
 * short. A short text for the nearest high-impact event is also built. Missing data becomes NaN or
 * zero, never an exception, except for a null view.
 */
using System.Globalization;
using Selvedex.Core.News;
using Selvedex.Engine.Baskets;

namespace Selvedex.Engine;

/// <summary>
/// Le feature di contesto di un basket (calendario, sentiment, risk-off) ricavate dal livello
/// notizie. Nessun passaggio qui aggiusta la previsione, la size o l'uscita.
/// </summary>
public static class ContextFeatures
{
    /// <summary>Le feature del basket <paramref name="longCurrency"/>/<paramref name="shortCurrency"/>.</summary>
    public static BasketContextFeatures For(
        ContextView view, string longCurrency, string shortCurrency,
        string commonCurrency, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(view);
        // The ordinal set collapses duplicates, so a common currency equal to one of the legs is
        // counted once for calendar matching.
        var currencies = new HashSet<string>(StringComparer.Ordinal)
        {
            longCurrency, shortCurrency, commonCurrency,
        };
        var toEvent = CalendarFeatures.MinutesToNextHigh(view.Events, currencies, nowUtc, out var next);
        var sinceEvent = CalendarFeatures.MinutesSinceLastHigh(view.Events, currencies, nowUtc, out var last);
        // Sentiment rows are matched by exact currency string, and the first match wins. A missing
        // row leaves the leg null, so every difference involving it becomes NaN.
        var leg = view.Sentiment.FirstOrDefault(s => s.Currency == longCurrency);
        var other = view.Sentiment.FirstOrDefault(s => s.Currency == shortCurrency);
        // Returns the difference only when both values exist, for example 0.4 and 0.1 give 0.3.
        // Otherwise it returns NaN.
        double Diff(double? a, double? b) => a is { } x && b is { } y ? x - y : double.NaN;
        // Under 90 minutes the text shows whole minutes; from 90 up it shows hours with one
        // decimal in invariant culture, so 150 gives "fra 2.5 h".
        var background = next is null
            ? "nessun evento ad alto impatto noto"
            : string.Create(CultureInfo.InvariantCulture,
                $"{next.Currency} {next.TimeUtc:HH:mm} {next.Title} ({(toEvent < 90 ? $"fra {toEvent} min" : $"fra {toEvent / 60.0:0.0} h")})");
        // The news count sums both legs and treats a missing row as 0. Surprise is NaN when there
        // is no previous event.
        return new BasketContextFeatures(
            toEvent, sinceEvent, last?.Surprise ?? double.NaN,
            Diff(leg?.Net1h, other?.Net1h), Diff(leg?.Net4h, other?.Net4h), Diff(leg?.Net24h, other?.Net24h),
            Diff(leg?.Hawkish4h, other?.Hawkish4h),
            view.RiskOff4h, (leg?.Count24h ?? 0) + (other?.Count24h ?? 0), background);
    }
}
