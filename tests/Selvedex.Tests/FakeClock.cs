using System.Globalization;

namespace Selvedex.Tests;

/// <summary>
/// A wall clock shifted by an offset for the child processes started with its <see cref="Environment"/> (libfaketime,
/// Debian package <c>faketime</c>, which .ci/run installs). The offset sits in a file the processes re-read every second,
/// so they share one fake clock and <see cref="Set"/> moves it for all of them while they run. Monotonic clocks stay
/// real, so timers and timeouts are unaffected. Keep the fake time ahead of the real one: the stand-ins' certificate is
/// valid from the moment stubs/cert.sh made it.
/// </summary>
internal sealed class FakeClock : IDisposable
{
    /// <summary>The library where the package put it: /usr/lib/&lt;multiarch triplet&gt;/faketime (x86_64, aarch64, …).</summary>
    private static readonly string? Library = Directory.GetDirectories("/usr/lib")
        .Select(dir => Path.Combine(dir, "faketime", "libfaketime.so.1")).FirstOrDefault(File.Exists);

    private static readonly Lazy<FakeClock> Weekday = new(() =>
    {
        var clock = new FakeClock(NextWednesday(DateTime.UtcNow.TimeOfDay));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => clock.Dispose();
        return clock;
    });

    private TimeSpan _shift;
    private readonly string _file = Path.Combine(Path.GetTempPath(), "selvedex-faketime-" + Guid.NewGuid().ToString("N")[..8]);

    /// <summary>A clock that reads <paramref name="nowUtc"/> at this moment and runs on from there.</summary>
    public FakeClock(DateTime nowUtc)
    {
        if (Library is null)
            throw new InvalidOperationException("libfaketime.so.1 missing under /usr/lib: `apt-get install faketime` (.ci/run does it)");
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

    /// <summary>The time the processes on this clock read now.</summary>
    public DateTime UtcNow => DateTime.UtcNow + _shift;

    /// <summary>
    /// The clock for a test that needs the engine to enter: none (the real clock) on weekdays; in the weekend window
    /// (Friday 23:00 to Sunday 22:00 UTC, now or within 15 minutes), when the engine keeps no entries by the machine's
    /// clock, one clock shared by the test run that reads the next Wednesday at the same time of day.
    /// </summary>
    public static FakeClock? ForEntries
    {
        get
        {
            static bool Closed(DateTime t) => t.DayOfWeek == DayOfWeek.Saturday
                || (t.DayOfWeek == DayOfWeek.Friday && t.Hour >= 23) || (t.DayOfWeek == DayOfWeek.Sunday && t.Hour < 22);
            return Closed(DateTime.UtcNow) || Closed(DateTime.UtcNow.AddMinutes(15)) ? Weekday.Value : null;
        }
    }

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
        _shift = TimeSpan.FromSeconds(shift);
        File.WriteAllText(_file + ".tmp", shift.ToString("+0;-0", CultureInfo.InvariantCulture));
        File.Move(_file + ".tmp", _file, overwrite: true);
    }

    public void Dispose() => File.Delete(_file);
}
