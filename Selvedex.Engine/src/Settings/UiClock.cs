/*
 * Converts stored UTC instants into one process-wide display zone, defaulting to the computer's
 * zone. The screens use it for the offset label, the zone name and formatted timestamps, and the
 * settings page uses it for the list of zone choices.
 */
namespace Selvedex.Engine.Settings;

using System.Globalization;

/// <summary>The time zone in which the screens show UTC instants.</summary>
public static class UiClock
{
    private static TimeZoneInfo _zone = TimeZoneInfo.Local;

    /// <summary>The running zone; <see cref="TimeZoneInfo.Local" /> until set.</summary>
    public static TimeZoneInfo Zone
    {
        get => _zone;
        // Assigning null restores the computer's zone rather than leaving no zone.
        set => _zone = value ?? TimeZoneInfo.Local;
    }

    /// <summary>The label of the running zone, as the screens mark the timestamps: "UTC" and the offset of today (which carries the
    /// daylight saving time in force).</summary>
    public static string Label
    {
        get
        {
            // The offset is taken for the present instant, so the label shifts when daylight
            // saving starts or ends.
            var offset = _zone.GetUtcOffset(DateTime.UtcNow);
            // The hh\:mm TimeSpan format drops the sign, so it is added by hand. An offset of −5
            // hours gives "UTC-05:00", and +5:30 gives "UTC+05:30".
            return offset == TimeSpan.Zero
                ? "UTC"
                : string.Create(CultureInfo.InvariantCulture, $"UTC{(offset < TimeSpan.Zero ? "-" : "+")}{offset:hh\\:mm}");
        }
    }

    /// <summary>The zone's full name, for the settings page.</summary>
    public static string ZoneName => ReferenceEquals(_zone, TimeZoneInfo.Local) ? $"{_zone.Id} (fuso del computer)" : _zone.Id;

    /// <summary>A UTC instant in the running zone.</summary>
    public static DateTime ToZone(DateTime utc) => TimeZoneInfo.ConvertTimeFromUtc(
        utc.Kind == DateTimeKind.Utc ? utc : DateTime.SpecifyKind(utc, DateTimeKind.Utc), _zone);

    /// <summary>A UTC instant in the running zone, in the given .NET format; a zero instant is "—".</summary>
    public static string Format(DateTime utc, string format)
        => utc == default ? "—" : ToZone(utc).ToString(format, CultureInfo.CurrentCulture);

    /// <summary>The zones of the settings page, the computer's one first: "computer", "UTC" and every zone of the operating
    /// system.</summary>
    public static IReadOnlyList<string> Choices()
    {
        // These two fixed entries always lead the list.
        var choices = new List<string> { "computer", "UTC" };
        try
        {
            // The system's own "UTC" id is filtered out, in any letter case, so it does not appear
            // twice.
            choices.AddRange(TimeZoneInfo.GetSystemTimeZones().Select(z => z.Id)
                .Where(id => !id.Equals("UTC", StringComparison.OrdinalIgnoreCase)));
        }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException or System.IO.IOException) { }
        // If listing the system zones fails, the two fixed entries are still returned.
        return choices;
    }
}
