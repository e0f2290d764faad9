/*
 * One macro calendar entry. Values stay as the feed prints them ("0.3%", "25.0K"); Surprise reads
 * them as numbers only when both actual and forecast are known.
 */
namespace Selvedex.Core.News;

using System;
using System.Globalization;

/// <summary>
/// A calendar event in UTC. <see cref="Key"/> identifies the same event across rereads of the
/// week, so a later read with the published actual replaces the earlier one.
/// </summary>
public sealed record CalendarEvent(
    string Title,
    string Currency,
    DateTime TimeUtc,
    EventImpact Impact,
    string Forecast,
    string Previous,
    string Actual)
{
    /// <summary>Currency, time to the minute and title: the values that do not change once the
    /// event is listed.</summary>
    public string Key =>
        string.Create(CultureInfo.InvariantCulture, $"{Currency}|{TimeUtc:yyyy-MM-ddTHH:mm}|{Title}");

    /// <summary>
    /// Relative deviation of actual from forecast, (actual − forecast) / |forecast|, clamped to
    /// ±5; with a zero forecast the plain difference. NaN while either value is missing or not
    /// numeric. Example: forecast 0.2%, actual 0.3% gives +0.5.
    /// </summary>
    public double Surprise
    {
        get
        {
            if (!TryNumber(Actual, out var actual) || !TryNumber(Forecast, out var forecast))
            {
                return double.NaN;
            }
            var diff = actual - forecast;
            var value = Math.Abs(forecast) > 1e-12 ? diff / Math.Abs(forecast) : diff;
            return Math.Clamp(value, -5, 5);
        }
    }

    /// <summary>Reads "0.3%", "-18.2B", "25.0K", "&lt;0.10%" as a number; the suffix scales K/M/B/T.</summary>
    private static bool TryNumber(string? text, out double value)
    {
        value = double.NaN;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        var s = text.Trim().TrimStart('<', '>', '~').TrimEnd('%');
        double scale = 1;
        if (s.Length > 0)
        {
            switch (char.ToUpperInvariant(s[^1]))
            {
                case 'K': scale = 1e3; s = s[..^1]; break;
                case 'M': scale = 1e6; s = s[..^1]; break;
                case 'B': scale = 1e9; s = s[..^1]; break;
                case 'T': scale = 1e12; s = s[..^1]; break;
            }
        }
        if (!double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var v))
        {
            return false;
        }
        value = v * scale;
        return true;
    }
}
