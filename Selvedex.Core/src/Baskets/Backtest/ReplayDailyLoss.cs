/*
 * Gates new basket entries during a replay by keeping each UTC day's opening equity and passing
 * it, with current equity and the loss percentage, to a DailyLossLatch. Blocked is meant to be
 * called per bar in time order, since the first bar seen on a new day sets that day's start.
 */
namespace Selvedex.Core.Baskets.Backtest;

/// <summary>
/// A single-account latch for the replay: tracks the day-start equity and asks a
/// <see cref="DailyLossLatch"/> whether new entries are halted for the day once equity
/// has fallen <c>dailyLossPct</c> from the day-start.
/// </summary>
public sealed class ReplayDailyLoss
{
    private readonly DailyLossLatch _latch = new();

    /// <summary>The day-start equity, or <see cref="double.NaN"/> before the first evaluated day.</summary>
    public double DayStartEquity { get; private set; } = double.NaN;

    /// <summary>The UTC calendar day the current latch (and day-start) belongs to.</summary>
    public DateOnly Day { get; private set; }

    /// <summary>
    /// True when new basket entries are blocked at this bar. A new UTC day takes the
    /// current equity as its day-start equity before the latch is evaluated.
    /// </summary>
    public bool Blocked(DateTime barUtc, double equityNow, double dailyLossPct)
    {
        var day = DateOnly.FromDateTime(barUtc);
        // Day starts as the default DateOnly, so the first evaluated bar normally takes this
        // branch and replaces the NaN day-start.
        if (day != Day)
        {
            Day = day;
            DayStartEquity = equityNow;
        }

        return _latch.Evaluate(Day, DayStartEquity, equityNow, dailyLossPct);
    }
}
