/*
 * Reads the weekly calendar JSON: an array of objects with title, country (the currency code),
 * date (ISO 8601 with offset), impact, forecast, previous and, once published, actual. Entries
 * without a title or a readable date are skipped; a document that is not an array is a
 * JsonException, as is malformed JSON.
 */
namespace Selvedex.Core.News;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

/// <summary>Parser del calendario macro settimanale in formato JSON.</summary>
public static class CalendarParser
{
    public static List<CalendarEvent> ParseJson(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        using var doc = JsonDocument.Parse(json.TrimStart('\uFEFF'));
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
        {
            throw new JsonException("calendario: atteso un array JSON");
        }

        var events = new List<CalendarEvent>();
        foreach (var e in doc.RootElement.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            var title = Text(e, "title").Trim();
            if (title.Length == 0
                || !DateTimeOffset.TryParse(Text(e, "date"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var when))
            {
                continue;
            }
            // Labels outside the enum (e.g. "Non-Economic") count as no impact.
            var impact = Enum.TryParse<EventImpact>(Text(e, "impact").Trim(), true, out var imp) ? imp : EventImpact.None;
            events.Add(new CalendarEvent(
                title,
                Text(e, "country").Trim().ToUpperInvariant(),
                when.UtcDateTime,
                impact,
                Text(e, "forecast").Trim(),
                Text(e, "previous").Trim(),
                Text(e, "actual").Trim()));
        }
        return events;
    }

    /// <summary>String value of a property; numbers keep their raw text, anything else is empty.</summary>
    private static string Text(JsonElement e, string name) =>
        !e.TryGetProperty(name, out var v)
            ? string.Empty
            : v.ValueKind switch
            {
                JsonValueKind.String => v.GetString() ?? string.Empty,
                JsonValueKind.Number => v.GetRawText(),
                _ => string.Empty
            };
}
