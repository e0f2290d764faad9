namespace Selvedex.Core.Market;

/// <summary>
/// Helpers for <see cref="TimeFrame"/>, whose values are the nominal bar length in seconds; the string
/// mapping in <see cref="ToAlpaca"/> follows Alpaca's aggregate bar vocabulary.
/// </summary>
public static class TimeFrameExtensions
{
    /// <summary>Nominal bar length in seconds.</summary>
    public static int Seconds(this TimeFrame tf) => (int)tf;

    /// <summary>Alpaca aggregate-bar timeframe string.</summary>
    public static string ToAlpaca(this TimeFrame tf) => tf switch
    {
        TimeFrame.OneMinute => "1Min",
        TimeFrame.FiveMinutes => "5Min",
        TimeFrame.FifteenMinutes => "15Min",
        TimeFrame.OneHour => "1Hour",
        TimeFrame.OneDay => "1Day",
        _ => throw new ArgumentOutOfRangeException(nameof(tf), tf, "Unsupported timeframe."),
    };

    /// <summary>Parses a loosely formatted timeframe (for example "5m", "1Hour", "day").</summary>
    public static bool TryParse(string? text, out TimeFrame tf)
    {
        // Matching uses the trimmed, upper-cased text, so "5m", " 5Min " and "5MIN" are the same.
        // Null falls through to the failure path.
        switch (text?.Trim().ToUpperInvariant())
        {
            // "1M" means one minute here, not one month.
            case "1MIN" or "1M" or "MINUTE":
                tf = TimeFrame.OneMinute;
                return true;

            case "5MIN" or "5M":
                tf = TimeFrame.FiveMinutes;
                return true;

            case "15MIN" or "15M":
                tf = TimeFrame.FifteenMinutes;
                return true;

            case "HOUR" or "1H" or "1HOUR":
                tf = TimeFrame.OneHour;
                return true;

            case "1DAY" or "1D" or "DAY":
                tf = TimeFrame.OneDay;
                return true;
        }

        // On failure tf is still set to OneMinute; callers must check the return value rather than
        // the out value.
        tf = TimeFrame.OneMinute;
        return false;
    }
}
