/*
 * Records are plain value holders; ContextRow bundles sentiment and calendar lists with status
 * strings, and only CalendarRow derives values, recomputed on every read.
 */
namespace Selvedex.Engine;

public sealed record SentimentRow(
    string Currency,
    double Net1h,
    double Net4h,
    double Net24h,
    double Hawkish,
    double RiskOff,
    int Count24h);

public sealed record CalendarRow(
    DateTime TimeUtc,
    string Currency,
    string Title,
    string Impact,
    string Forecast,
    string Previous)
{
    public string TimeLocal => Settings.UiClock.Format(TimeUtc, "ddd dd/MM HH:mm");

    public string InMinutes
    {
        get
        {
            // Measured against the current clock on every read; TimeUtc must hold a UTC value
            // because DateTime subtraction ignores Kind.
            double mins = (TimeUtc - DateTime.UtcNow).TotalMinutes;
            // Past events read "passato"; under 90 minutes shows whole minutes, otherwise hours to
            // one decimal, so 150 minutes gives "fra 2.5 h".
            return mins < 0
                ? "passato"
                : mins < 90
                    ? $"fra {mins:0} min"
                    : $"fra {mins / 60.0:0.0} h";
        }
    }
}

public sealed record ContextRow(
    IReadOnlyList<SentimentRow> Sentiment,
    IReadOnlyList<CalendarRow> NextEvents,
    string VolForecast,
    string MlState,
    string BanditProposal,
    string CalendarState,
    string NewsState);

/// <summary>Immutable snapshot of one event row.</summary>
public sealed record EventRow(string Time, string Level, string Message)
{
    /// <summary>Timestamp of the event when the row is historical.</summary>
    public DateTime TimeUtc { get; init; }

    /// <summary>Provider/source label for historical broker-visible events.</summary>
    public string Source { get; init; } = string.Empty;
}
