/*
 * Tracks failed authentication attempts per client in a bounded, lock-guarded table and decides
 * whether each new attempt may be judged. Check is the single entry point: it refuses while a wait
 * is running, otherwise runs the proof, then either clears the client or records the failure and
 * extends the wait. Wait gives the doubling delay, ClientKey turns an address into the table key,
 * and MakeRoom keeps the table at MaxClients before a new entry goes in. Callers should key with
 * ClientKey so one IPv6 host cannot spread itself over many entries.
 */
using System.Net;
using System.Net.Sockets;

namespace Selvedex.Server.Web;

/// <summary>The per-client backoff trail a failed login or take-control attempt leaves.</summary>
/// <remarks>
/// The wait doubles per consecutive failure from <see cref="WebHost.FailedLoginDelay"/>
/// to <see cref="Longest"/>. While a client is inside its wait, its attempts are
/// refused without the proof being consulted.
/// </remarks>
internal sealed class AuthBackoff
{
    /// <summary>
    /// Enough entries for any real LAN and not a number to reach by accident. When full,
    /// idle entries are evicted first; if none is idle, the one whose last failure is
    /// the oldest makes room.
    /// </summary>
    private const int MaxClients = 4096;

    /// <summary>The longest single wait, so a client cannot be locked out for good.</summary>
    public static readonly TimeSpan Longest = TimeSpan.FromSeconds(30);

    /// <summary>How long a silent client is remembered before a retry starts over from the base delay.</summary>
    public static readonly TimeSpan Forget = TimeSpan.FromMinutes(10);

    private readonly TimeProvider _time;
    /// <summary>
    /// Guards _clients and every Entry field; entries are read and changed only inside this lock.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly Dictionary<string, Entry> _clients = new(StringComparer.Ordinal);

    /// <summary>A backoff counting time off <paramref name="time"/>; tests pass a fake.</summary>
    public AuthBackoff(TimeProvider? time = null) => _time = time ?? TimeProvider.System;

    /// <summary>The wait owed for the <paramref name="failures"/>-th consecutive failure.</summary>
    public static TimeSpan Wait(int failures) =>
        TimeSpan.FromSeconds(Math.Min(Longest.TotalSeconds,
            WebHost.FailedLoginDelay.TotalSeconds * Math.Pow(2, Math.Clamp(failures, 1, 16) - 1)));

    /// <summary>
    /// Judges one attempt: <paramref name="proof"/> decides whether it is right.
    /// </summary>
    /// <returns>
    /// <see cref="AuthVerdict.Ok"/> when the proof held - the trail is cleared,
    /// <see cref="AuthVerdict.Blocked"/> when the client is still inside its wait (the
    /// supplied proof is not consulted at all), otherwise <see cref="AuthVerdict.Wrong"/>
    /// with the extended wait in <paramref name="retryAfter"/>.
    /// </returns>
    public AuthVerdict Check(string client, Func<bool> proof, out TimeSpan retryAfter)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(proof);
        // Read once, so every comparison and timestamp in this call uses the same instant.
        DateTime now = _time.GetUtcNow().UtcDateTime;
        using (_gate.EnterScope())
        {
            _clients.TryGetValue(client, out Entry? entry);
            // A blocked attempt changes nothing, so retrying during the wait neither lengthens it
            // nor counts as a failure.
            if (entry is not null && now < entry.WaitUntilUtc)
            {
                retryAfter = entry.WaitUntilUtc - now;
                return AuthVerdict.Blocked;
            }
            // The proof runs inside the lock and only after the wait check, so it runs at most
            // once per call and never for a blocked client.
            if (proof())
            {
                // Success drops the entry, so a later failure starts again at the base delay.
                _clients.Remove(client);
                retryAfter = TimeSpan.Zero;
                return AuthVerdict.Ok;
            }
            // A client unseen for Forget since its last failure gets a fresh entry, which resets
            // Failures to zero.
            if (entry is null || now - entry.LastFailureUtc >= Forget)
            {
                MakeRoom(now);
                entry = new Entry();
                _clients[client] = entry;
            }
            // Wait doubles the base delay per failure, with the exponent clamped to 1..16 and the
            // result capped at Longest. If the base were 1 s, failures 1, 2, 3 would wait 1, 2, 4
            // s, and the sixth (32 s) would be cut to 30 s.
            entry.Failures++;
            entry.LastFailureUtc = now;
            retryAfter = Wait(entry.Failures);
            entry.WaitUntilUtc = now + retryAfter;
            return AuthVerdict.Wrong;
        }
    }

    /// <summary>The key a client is judged by - the whole address for IPv4, a /64 for IPv6.</summary>
    /// <remarks>
    /// An IPv6 host owns 2^64 of them, so the full address would key the table by someone
    /// else's choice.
    /// </remarks>
    public static string ClientKey(IPAddress? address)
    {
        // Every attempt without an address shares this one key.
        if (address is null)
            return "?";
        // An IPv4-mapped address (::ffff:a.b.c.d) from a dual-stack socket gets the same key as
        // the plain IPv4 address.
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        // For IPv6 the first 8 bytes are written as lowercase hex, so 2001:db8:1:2::5 becomes
        // "20010db800010002::/64".
        return address.AddressFamily != AddressFamily.InterNetworkV6
            ? address.ToString()
            : Convert.ToHexString(address.GetAddressBytes(), 0, 8).ToLowerInvariant() + "::/64";
    }

    /// <summary>Evicts so one more client fits.</summary>
    private void MakeRoom(DateTime now)
    {
        // Below the cap nothing is evicted.
        if (_clients.Count < MaxClients)
            return;
        // Idle ones first (no failure for a whole Forget, nothing still being waited
        // out); only then the one whose last failure is the oldest.
        foreach (string key in _clients.Where(c => now - c.Value.LastFailureUtc >= Forget && now >= c.Value.WaitUntilUtc).Select(c => c.Key).ToList())
            _clients.Remove(key);
        // If no entry was idle, the single entry with the oldest last failure is removed, even
        // while its wait runs; that client starts fresh next time.
        if (_clients.Count >= MaxClients)
            _clients.Remove(_clients.MinBy(c => c.Value.LastFailureUtc).Key);
    }

    /// <summary>
    /// A mutable class held by reference, so the updates in Check change the stored entry in place.
    /// </summary>
    private sealed class Entry
    {
        public int Failures { get; set; }

        public DateTime LastFailureUtc { get; set; }

        public DateTime WaitUntilUtc { get; set; }
    }
}
