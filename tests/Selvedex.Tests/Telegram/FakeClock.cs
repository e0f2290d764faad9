using System.Globalization;

namespace Selvedex.Tests.Telegram;

/// <summary>
/// A wall clock shifted by an offset for the child processes started with its <see cref="Environment"/> (libfaketime,
/// Debian package <c>faketime</c>, which .ci/run installs). The offset sits in a file the processes re-read every second,
/// so they share one fake clock and <see cref="Set"/> moves it for all of them while they run. Monotonic clocks stay
/// real, so timers and timeouts are unaffected. Keep the fake time ahead of the real one: the stand-ins' certificate is
/// valid from the moment stubs/cert.sh made it.
/// </summary>
internal sealed class FakeClock : IDisposable
{
    private const string Library = "/usr/lib/x86_64-linux-gnu/faketime/libfaketime.so.1";
    private readonly string _file = Path.Combine(Path.GetTempPath(), "selvedex-faketime-" + Guid.NewGuid().ToString("N")[..8]);

    /// <summary>A clock that reads <paramref name="nowUtc"/> at this moment and runs on from there.</summary>
    public FakeClock(DateTime nowUtc)
    {
        if (!File.Exists(Library))
            throw new InvalidOperationException($"{Library} missing: `apt-get install faketime` (.ci/run does it)");
        Set(nowUtc);
        Environment = new Dictionary<string, string>
        {
            ["LD_PRELOAD"] = Library,
            ["FAKETIME_TIMESTAMP_FILE"] = _file,
            ["FAKETIME_CACHE_DURATION"] = "1",
            ["FAKETIME_DONT_FAKE_MONOTONIC"] = "1",
            ["TZ"] = "UTC",
        };
    }

    /// <summary>The environment of a process that runs on this clock.</summary>
    public IReadOnlyDictionary<string, string> Environment { get; }

    /// <summary>The next Wednesday (1 to 7 days ahead) at <paramref name="time"/> UTC: a weekday, away from the weekend window.</summary>
    public static DateTime NextWednesday(TimeSpan time)
    {
        var today = DateTime.UtcNow.Date;
        int days = ((int)DayOfWeek.Wednesday - (int)today.DayOfWeek + 7) % 7;
        return today.AddDays(days == 0 ? 7 : days) + time;
    }

    /// <summary>From now on (within a second) the processes' clocks read <paramref name="nowUtc"/>.</summary>
    public void Set(DateTime nowUtc)
    {
        long shift = (long)Math.Round((nowUtc - DateTime.UtcNow).TotalSeconds);
        File.WriteAllText(_file + ".tmp", shift.ToString("+0;-0", CultureInfo.InvariantCulture));
        File.Move(_file + ".tmp", _file, overwrite: true);
    }

    public void Dispose() => File.Delete(_file);
}
