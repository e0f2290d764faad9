/*
 * Counts latency samples into fixed microsecond buckets using atomic operations, so Record can run
 * on many threads without a lock. Summary builds a one-line report of count, mean, percentiles and
 * maximum, where each percentile is the upper bound of the bucket it falls in.
 */
using System.Diagnostics;
using System.Globalization;

namespace Selvedex.Bot.Diagnostics;

/// <summary>
/// Lock-free latency histogram with fixed microsecond buckets. Percentiles are estimated from the
/// buckets, which is plenty for spotting a stall; this is not a place for exact quantiles.
/// </summary>
public sealed class LatencyHistogram
{
    /// <summary>
    /// Inclusive upper bounds; long.MaxValue makes the final bucket catch every sample above one
    /// second.
    /// </summary>
    private static readonly long[] BoundsMicros =
    [
        50, 100, 250, 500, 1_000, 2_500, 5_000, 10_000, 25_000, 50_000, 100_000, 250_000, 1_000_000,
        long.MaxValue,
    ];

    private readonly long[] _buckets;
    private long _count;
    private long _sumMicros;
    private long _maxMicros;

    public LatencyHistogram(string name)
    {
        _buckets = new long[BoundsMicros.Length];
        Name = name;
    }

    public string Name { get; }

    public long Count => Interlocked.Read(ref _count);

    public void Record(long micros)
    {
        if (micros < 0)
        {
            return;
        }

        var index = 0;
        // Finds the first bound not below the sample: 300 µs is above 50, 100 and 250 and lands in
        // the 500 bucket.
        while (index < BoundsMicros.Length - 1 && micros > BoundsMicros[index])
        {
            index++;
        }

        Interlocked.Increment(ref _buckets[index]);
        Interlocked.Increment(ref _count);
        Interlocked.Add(ref _sumMicros, micros);

        // Compare-and-swap loop that retries only while this sample is still larger than the
        // maximum another thread just stored.
        long observed = Interlocked.Read(ref _maxMicros);
        while (micros > observed)
        {
            long prior = Interlocked.CompareExchange(ref _maxMicros, micros, observed);
            if (prior == observed)
            {
                break;
            }

            observed = prior;
        }
    }

    /// <summary>
    /// Expects a Stopwatch.GetTimestamp value; fractional microseconds are truncated.
    /// </summary>
    public void RecordSince(long startTimestamp) => Record((long)Stopwatch.GetElapsedTime(startTimestamp).TotalMicroseconds);

    public string Summary()
    {
        long count = Interlocked.Read(ref _count);
        if (count == 0)
        {
            return $"{Name}: no samples";
        }

        double mean = (double)Interlocked.Read(ref _sumMicros) / count;
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{Name}: n={count} avg={Format(mean)} p50={Format(Percentile(0.50, count))} " +
            $"p95={Format(Percentile(0.95, count))} p99={Format(Percentile(0.99, count))} " +
            $"max={Format(Interlocked.Read(ref _maxMicros))}");
    }

    private double Percentile(double percentile, long total)
    {
        // With 200 samples, p95 gives rank 190, and the first bucket whose running count reaches
        // 190 is reported.
        var rank = (long)Math.Ceiling(percentile * total);
        long cumulative = 0;
        for (var i = 0; i < _buckets.Length; i++)
        {
            cumulative += Interlocked.Read(ref _buckets[i]);
            if (cumulative >= rank)
            {
                // Report the bucket's upper bound; the open-ended last bucket falls back on the
                // last finite bound rather than reporting "infinity".
                return BoundsMicros[i] == long.MaxValue ? BoundsMicros[^2] : BoundsMicros[i];
            }
        }

        // Bucket counts and the total are read separately. If concurrent recording leaves the
        // running sum short of rank, the last finite bound is returned.
        return BoundsMicros[^2];
    }

    /// <summary>
    /// 2,500 µs prints as 2.5ms, and 250 prints as 250us.
    /// </summary>
    private static string Format(double micros) => micros >= 1_000
        ? string.Create(CultureInfo.InvariantCulture, $"{micros / 1_000:F1}ms")
        : string.Create(CultureInfo.InvariantCulture, $"{micros:F0}us");
}
