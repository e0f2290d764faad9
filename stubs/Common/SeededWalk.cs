/*
 * Local stand-in code for tests and local runs, shared by the stand-ins in stubs/: the seeded price walk.
 */
namespace Selvedex.Stubs;

/// <summary>
/// A seeded log-value path over the time since an epoch. Daily points follow an AR(1) walk (factor <c>phi</c> a day,
/// daily sigma <c>sigmaDay</c>) from zero; minutes inside a day and seconds inside a minute are Brownian bridges between
/// the coarser points, so any level agrees with the others. Each draw hashes (seed, salt + level × levelStep, key).
/// Not thread-safe: callers lock.
/// </summary>
public sealed class SeededWalk(ulong seed, double phi, double sigmaDay, ulong salt = 0, ulong levelStep = 1)
{
    private readonly List<double> _days = [0];
    private readonly Dictionary<long, double[]> _minutes = [];
    private readonly Dictionary<long, double[]> _seconds = [];

    /// <summary>The value at a time since the epoch (before it: the value at the epoch), seconds interpolated linearly.</summary>
    public double At(TimeSpan sinceEpoch)
    {
        var ticks = Math.Max(0, sinceEpoch.Ticks);
        long second = ticks / TimeSpan.TicksPerSecond, minute = second / 60, day = minute / 1440;
        if (ticks % TimeSpan.TicksPerMinute == 0)
            return Minutes(day)[(int)(minute - day * 1440)];
        var s = Seconds(day, minute);
        var k = (int)(second % 60);
        var frac = (ticks % TimeSpan.TicksPerSecond) / (double)TimeSpan.TicksPerSecond;
        return s[k] + frac * (s[k + 1] - s[k]);
    }

    /// <summary>The 1441 minute points of a day (the last is the next day's first).</summary>
    public double[] Minutes(long day)
    {
        if (_minutes.TryGetValue(day, out var m)) return m;
        if (_minutes.Count > 2000) _minutes.Clear();
        return _minutes[day] = Bridge(Day(day), Day(day + 1), 1440, sigmaDay / Math.Sqrt(1440), 1, day);
    }

    /// <summary>The 61 second points of a minute (counted from the epoch) of a day.</summary>
    public double[] Seconds(long day, long minute)
    {
        if (_seconds.TryGetValue(minute, out var s)) return s;
        if (_seconds.Count > 20_000) _seconds.Clear();
        var m = Minutes(day);
        var i = (int)(minute - day * 1440);
        return _seconds[minute] = Bridge(m[i], m[i + 1], 60, sigmaDay / Math.Sqrt(1440 * 60), 2, minute);
    }

    private double Day(long d)
    {
        while (_days.Count <= d)
            _days.Add(phi * _days[^1] + sigmaDay * Normal(0, _days.Count));
        return _days[(int)d];
    }

    /// <summary>n steps of a seeded walk from a to b, pinned at both ends.</summary>
    private double[] Bridge(double a, double b, int n, double sigma, int level, long key)
    {
        var w = new double[n + 1];
        for (var j = 1; j <= n; j++)
            w[j] = w[j - 1] + sigma * Normal(level, key * 4096 + j);
        var gap = w[n] - (b - a);
        for (var j = 0; j <= n; j++)
            w[j] = a + w[j] - gap * j / n;
        return w;
    }

    private double Normal(int level, long key)
    {
        ulong h = Mix(seed ^ Mix(salt + (ulong)level * levelStep) ^ (ulong)key);
        return Math.Sqrt(-2 * Math.Log(Unit(h))) * Math.Cos(2 * Math.PI * Unit(Mix(h)));
    }

    /// <summary>SplitMix64 finaliser.</summary>
    public static ulong Mix(ulong z)
    {
        z += 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    /// <summary>A hash as a number in (0, 1).</summary>
    public static double Unit(ulong h) => ((h >> 11) + 0.5) / (1UL << 53);
}
