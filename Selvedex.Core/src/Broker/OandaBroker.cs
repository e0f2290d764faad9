/*
 * Holds the broker plumbing: a settled-trade record, an exception carrying an HTTP status, a
 * thread-safe latency average and a request limiter. LatencyWindow and RateLimiter both stamp
 * entries with Environment.TickCount64 and prune entries older than their window whenever they add
 * or read. So their averages and counts cover only the recent past. RateLimiter callers await
 * WaitAsync before each request and call Pause on a server 429. Usage snapshots both states into a
 * QuotaUsage record.
 */
namespace Selvedex.Core.Broker;

/// <summary>
/// One settled trade: position, instrument, side, units, entry and exit
/// rates and times, realised profit and accumulated fees.
/// </summary>
public sealed record ClosedTrade(
    long PositionId,
    long InstrumentId,
    bool IsBuy,
    double Units,
    double OpenRate,
    double CloseRate,
    DateTime OpenedUtc,
    DateTime ClosedUtc,
    double NetProfit,
    double Fees)
{
    /// <summary>Realised net USD for the leg: P&amp;L minus accumulated fees/financing.</summary>
    public double NetUsd => NetProfit - Fees;
}

/// <summary>
/// Broker-level failure. Carries the HTTP status so callers can tell a
/// genuine rejection (4xx) from a transient outage (5xx / network).
/// </summary>
public sealed class BrokerException : Exception
{
    /// <summary>
    /// StatusCode is 0 when the caller supplies none.
    /// </summary>
    public BrokerException(string message, int statusCode = 0, Exception? inner = null)
        : base(message, inner) => StatusCode = statusCode;

    public int StatusCode { get; }
}

/// <summary>
/// Rolling window of round-trip latency samples.
/// </summary>
public sealed class LatencyWindow
{
    private readonly Lock _gate = new();
    private readonly Queue<(long AtMs, double Ms)> _samples = new();
    /// <summary>
    /// Running total kept equal to the sum of queued samples, so Average divides without rescanning
    /// the queue.
    /// </summary>
    private double _sum;
    /// <summary>
    /// Stays NaN until the first sample is accepted.
    /// </summary>
    private double _last = double.NaN;

    public LatencyWindow(TimeSpan window) => Window = window;

    public TimeSpan Window { get; }

    public double Last { get { lock (_gate) return _last; } }

    public void Add(double milliseconds) => Add(milliseconds, Environment.TickCount64);

    public void Add(double milliseconds, long nowMs)
    {
        // NaN, infinite and negative readings are dropped silently, leaving both Last and the
        // average unchanged.
        if (!double.IsFinite(milliseconds) || milliseconds < 0) return;
        lock (_gate)
        {
            _last = milliseconds;
            _samples.Enqueue((nowMs, milliseconds));
            _sum += milliseconds;
            Trim(nowMs);
        }
    }

    public double Average() => Average(Environment.TickCount64);

    public double Average(long nowMs)
    {
        lock (_gate)
        {
            Trim(nowMs);
            // With samples of 10 and 30 ms inside the window this returns 40 / 2 = 20. An empty
            // window gives NaN, not zero.
            return _samples.Count == 0 ? double.NaN : _sum / _samples.Count;
        }
    }

    private void Trim(long nowMs)
    {
        // A sample exactly Window old is dropped. With a 5000 ms window and now at 12000, the
        // floor is 7000 and a sample stamped 7000 goes.
        var floor = nowMs - (long)Window.TotalMilliseconds;
        while (_samples.Count > 0 && _samples.Peek().AtMs <= floor) _sum -= _samples.Dequeue().Ms;
        // Resetting to zero on empty discards rounding error left by repeated subtraction.
        if (_samples.Count == 0) _sum = 0;
    }
}

/// <summary>
/// A point-in-time reading of one quota window. Limit-vs-used is the whole
/// point: a bucket running near-full is the thing that stalls requests.
/// </summary>
public sealed record QuotaUsage(
    string Name,
    int Used,
    int Limit,
    double WindowSeconds,
    DateTime? PausedUntilUtc,
    long Count429)
{
    /// <summary>0..1 share of the window consumed.</summary>
    public double UsedFraction => Limit <= 0 ? 0 : (double)Used / Limit;
}

/// <summary>
/// Sliding-window request quota. The guard is a FIFO timestamp queue: a
/// request takes a slot only while fewer than <see cref="Limit"/> dispatches
/// fall inside the last <see cref="Window"/>; otherwise it waits for the
/// oldest to age out. A server 429 force-pauses the whole bucket for the
/// server's own Retry-After (floor 1s), because one pause signal stalls
/// every caller.
///
/// <para>This gates the client's own pacing, not the server's count, and
/// the ledger resets when the process restarts.</para>
/// </summary>
public sealed class RateLimiter
{
    /// <summary>
    /// Dispatch times in TickCount64 milliseconds, oldest first, guarded by lock(_stamps). _gate
    /// only serializes waiters.
    /// </summary>
    private readonly Queue<long> _stamps = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Monotonic deadline in TickCount64 milliseconds. Any value at or before now means not paused.
    /// </summary>
    private long _pausedUntil;
    private long _count429;

    public RateLimiter(int limit, TimeSpan window, string name = "")
    {
        // Clamping keeps at least one slot.
        Limit = Math.Max(1, limit);
        Window = window;
        Name = name;
    }

    public int Limit { get; }
    public TimeSpan Window { get; }
    public string Name { get; }

    /// <summary>Dispatches inside the current window (pruned on read).</summary>
    public int Used { get { lock (_stamps) { Trim(Environment.TickCount64); return _stamps.Count; } } }

    public long Count429 => Interlocked.Read(ref _count429);

    public DateTime? PausedUntilUtc
    {
        get
        {
            // Converts the remaining monotonic time into a wall-clock instant by adding it to
            // UtcNow.
            var ms = Volatile.Read(ref _pausedUntil) - Environment.TickCount64;
            return ms <= 0 ? null : DateTime.UtcNow.AddMilliseconds(ms);
        }
    }

    public QuotaUsage Usage() => new(Name, Used, Limit, Window.TotalSeconds, PausedUntilUtc, Count429);

    /// <summary>
    /// Blocks until a dispatch slot is free, then claims it. Deliberately
    /// serialized: the wait itself is the pacing, and letting waiters race
    /// for one freed stamp just burns 429s behind the gate.
    /// </summary>
    public async Task WaitAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            while (true)
            {
                var now = Environment.TickCount64;
                long delayMs;
                lock (_stamps)
                {
                    Trim(now);
                    // The pause is checked before free slots, so a server 429 holds requests even
                    // when the local window has room.
                    var pausedMs = Volatile.Read(ref _pausedUntil) - now;
                    if (pausedMs > 0)
                    {
                        delayMs = pausedMs;
                    }
                    else if (_stamps.Count < Limit)
                    {
                        _stamps.Enqueue(now);
                        return;
                    }
                    else
                    {
                        // Sleeps until the oldest stamp ages out, plus a 5 ms margin. With a 1000
                        // ms window, the oldest stamp at 500 and now at 900, the delay is 605 ms.
                        delayMs = _stamps.Peek() + (long)Window.TotalMilliseconds - now + 5;
                    }
                }
                // Each pass sleeps at least 5 ms and then re-checks. Cancellation throws out of
                // the loop, and finally still releases the gate.
                await Task.Delay(TimeSpan.FromMilliseconds(Math.Max(5, delayMs)), ct).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Server 429: count it and hold the bucket shut for at least
    /// <paramref name="retryAfter"/> (floor 1s).
    /// </summary>
    public void Pause(TimeSpan retryAfter)
    {
        Interlocked.Increment(ref _count429);
        // A Retry-After shorter than one second is raised to 1000 ms; for example, 200 ms becomes
        // a full second.
        var until = Environment.TickCount64 + (long)Math.Max(1000, retryAfter.TotalMilliseconds);
        var cur = Volatile.Read(ref _pausedUntil);
        // Only extends the deadline, so a later, shorter Retry-After never cuts an existing pause
        // short.
        while (until > cur && Interlocked.CompareExchange(ref _pausedUntil, until, cur) != cur) cur = Volatile.Read(ref _pausedUntil);
    }

    private void Trim(long now)
    {
        // Same boundary as LatencyWindow: a stamp exactly Window old no longer counts toward
        // Limit.
        var floor = now - (long)Window.TotalMilliseconds;
        while (_stamps.Count > 0 && _stamps.Peek() <= floor) _stamps.Dequeue();
    }
}
