/*
 * Local stand-in for the Alpaca APIs, used for tests and local runs: the simulated clock and the price path.
 * Every price is a pure function of (seed, symbol, simulated time), so REST bars, streamed quotes, prints and
 * bars, fills and bracket-leg triggers all read the same path. Any symbol is known: one with a slash
 * ("BTC/USD") is crypto, any other a US equity. Its log price is a mean-reverting walk over days (from
 * 2015-01-01) with Brownian bridges filling the minutes of a day and the seconds of a minute, drawn from a
 * seeded hash, plus an optional drift a test sets (percent per simulated minute).
 */
using System.Collections.Concurrent;

namespace Selvedex.Stubs.Alpaca;

/// <summary>One instrument of the path.</summary>
/// <param name="Symbol">As orders and streams spell it (upper case; crypto with a slash).</param>
/// <param name="HalfSpread">Half the quoted spread, as a fraction of the mid.</param>
public sealed record Instrument(string Symbol, bool IsCrypto, double StartPrice, double DailySigma, double HalfSpread)
{
    /// <summary>Positions name crypto without the slash (BTC/USD → BTCUSD); equities are unchanged.</summary>
    public string PositionSymbol => Symbol.Replace("/", "", StringComparison.Ordinal);

    public string AssetClass => IsCrypto ? "crypto" : "us_equity";

    /// <summary>Prices in cents from $1 up, four decimals below.</summary>
    public double Round(double price) => Math.Round(price, price >= 1 ? 2 : 4, MidpointRounding.AwayFromZero);
}

/// <summary>One bar: start time, OHLC, volume, trade count, volume-weighted price.</summary>
public readonly record struct StubBar(DateTime T, double O, double H, double L, double C, double V, int N, double Vw);

public sealed class Market
{
    private static readonly DateTime Epoch = new(2015, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly Dictionary<string, double> KnownPrices = new(StringComparer.OrdinalIgnoreCase)
    {
        ["BTC/USD"] = 60_000, ["ETH/USD"] = 3_000, ["SOL/USD"] = 150, ["LTC/USD"] = 80, ["DOGE/USD"] = 0.15,
        ["SPY"] = 520, ["QQQ"] = 440, ["AAPL"] = 190, ["MSFT"] = 420, ["NVDA"] = 120, ["TSLA"] = 180, ["AMZN"] = 180,
    };

    private readonly ulong _seed;
    private readonly ConcurrentDictionary<string, Path> _paths = new(StringComparer.OrdinalIgnoreCase);

    public Market(ulong seed, SimClock clock)
    {
        _seed = seed;
        Clock = clock;
    }

    public SimClock Clock { get; }

    /// <summary>The instrument of a symbol (any letters; a slash makes it crypto). A position symbol such as BTCUSD finds BTC/USD once that is known.</summary>
    public Instrument Get(string symbol) => PathOf(symbol).Instrument;

    /// <summary>The crypto instrument a slash-less position symbol stands for, when one is already known.</summary>
    public Instrument? FindByPositionSymbol(string symbol)
    {
        var clean = symbol.Trim().Replace("/", "", StringComparison.Ordinal);
        foreach (var p in _paths.Values)
            if (p.Instrument.PositionSymbol.Equals(clean, StringComparison.OrdinalIgnoreCase))
                return p.Instrument;
        return null;
    }

    /// <summary>Mid price at a simulated time.</summary>
    public double Mid(Instrument i, DateTime sim) => PathOf(i.Symbol).Price(sim);

    /// <summary>Bid and ask at a simulated time: the mid ± half the spread, at least one increment apart.</summary>
    public (double Bid, double Ask) Quote(Instrument i, DateTime sim)
    {
        var mid = Mid(i, sim);
        var bid = i.Round(mid * (1 - i.HalfSpread));
        var ask = i.Round(mid * (1 + i.HalfSpread));
        if (ask <= bid)
            ask = bid + (bid >= 1 ? 0.01 : 0.0001);
        return (bid, ask);
    }

    /// <summary>The one-minute bar starting at <paramref name="minute"/>: OHLC from the second points of that minute.</summary>
    public StubBar MinuteBar(Instrument i, DateTime minute) => PathOf(i.Symbol).MinuteBar(minute, fine: true);

    /// <summary>
    /// Closed bars of <paramref name="minutes"/> each, aligned on multiples of the interval, starting at or after
    /// <paramref name="start"/> and ending at or before <paramref name="end"/> (and the current simulated time).
    /// Bars up to an hour fold the one-minute bars above; daily bars fold minute points only.
    /// </summary>
    public List<StubBar> Bars(Instrument i, int minutes, DateTime start, DateTime end)
    {
        var path = PathOf(i.Symbol);
        var iv = TimeSpan.FromMinutes(minutes);
        var now = Clock.Now;
        if (end > now) end = now;
        var first = new DateTime((start.Ticks + iv.Ticks - 1) / iv.Ticks * iv.Ticks, DateTimeKind.Utc);
        if (first < Epoch) first = Epoch;
        var list = new List<StubBar>();
        for (var from = first; from + iv <= end; from += iv)
        {
            StubBar? acc = null;
            for (var m = from; m < from + iv; m = m.AddMinutes(1))
            {
                var b = path.MinuteBar(m, fine: minutes <= 60);
                acc = acc is not { } a ? b : new StubBar(a.T, a.O, Math.Max(a.H, b.H), Math.Min(a.L, b.L), b.C, a.V + b.V, a.N + b.N,
                                                          a.V + b.V > 0 ? (a.Vw * a.V + b.Vw * b.V) / (a.V + b.V) : b.C);
            }
            var bar = acc!.Value;
            list.Add(bar with { Vw = i.Round(bar.Vw), V = i.IsCrypto ? Math.Round(bar.V, 6) : bar.V });
        }
        return list;
    }

    /// <summary>From the current simulated time on, the symbol drifts by this many percent per simulated minute (0 stops it).</summary>
    public void SetDrift(Instrument i, double pctPerMinute) => PathOf(i.Symbol).SetDrift(Clock.Now, pctPerMinute);

    /// <summary>A size for a print at a simulated time (shares, or coins for crypto).</summary>
    public double PrintSize(Instrument i, DateTime sim)
    {
        var u = Unit(Hash(_seed ^ Hash((ulong)sim.Ticks) ^ Hash(i.Symbol)));
        return i.IsCrypto ? Math.Round(0.001 + u * 0.5, 4) : Math.Floor(1 + u * 300);
    }

    private Path PathOf(string symbol)
    {
        var key = symbol.Trim().ToUpperInvariant();
        if (key.Length == 0) throw new ArgumentException("empty symbol");
        return _paths.GetOrAdd(key, s =>
        {
            var crypto = s.Contains('/');
            var start = KnownPrices.TryGetValue(s, out var p) ? p
                      : crypto ? 1 + 199 * Unit(Hash(Hash(s) ^ 0x51))
                      : 20 + 380 * Unit(Hash(Hash(s) ^ 0x37));
            var instrument = new Instrument(s, crypto, start, crypto ? 0.035 : 0.018, crypto ? 0.0004 : 0.0001);
            return new Path(instrument, _seed ^ Hash(s));
        });
    }

    internal static ulong Hash(string text)
    {
        ulong h = 1469598103934665603UL;
        foreach (var ch in text)
            h = (h ^ ch) * 1099511628211UL;
        return Hash(h);
    }

    internal static ulong Hash(ulong z) => SeededWalk.Mix(z);

    internal static double Unit(ulong h) => SeededWalk.Unit(h);

    /// <summary>
    /// The log-price path of one instrument. Daily points follow an AR(1) walk (half-life 60 days) from the epoch;
    /// minutes inside a day and seconds inside a minute are Brownian bridges between the coarser points.
    /// </summary>
    private sealed class Path(Instrument instrument, ulong seed)
    {
        private readonly Lock _gate = new();
        private readonly SeededWalk _walk = new(seed, Math.Pow(0.5, 1 / 60.0), instrument.DailySigma, 0, 0x9E3779B97F4A7C15UL);
        private readonly List<(DateTime From, double PctPerMinute)> _drifts = [];

        public Instrument Instrument { get; } = instrument;

        public double Price(DateTime sim)
        {
            lock (_gate)
                return Instrument.StartPrice * Math.Exp(Log(sim) + Drift(sim));
        }

        public StubBar MinuteBar(DateTime minute, bool fine)
        {
            lock (_gate)
            {
                var start = new DateTime(minute.Ticks / TimeSpan.TicksPerMinute * TimeSpan.TicksPerMinute, DateTimeKind.Utc);
                long m = (long)(start - Epoch).TotalMinutes, day = m / 1440;
                double Px(double log, DateTime t) => Instrument.StartPrice * Math.Exp(log + Drift(t));
                var mins = _walk.Minutes(day);
                int k = (int)(m - day * 1440);
                double open = Px(mins[k], start), close = Px(mins[k + 1], start.AddMinutes(1));
                double high = Math.Max(open, close), low = Math.Min(open, close);
                if (fine)
                {
                    var secs = _walk.Seconds(day, m);
                    for (var s = 1; s < 60; s++)
                    {
                        var p = Px(secs[s], start.AddSeconds(s));
                        high = Math.Max(high, p);
                        low = Math.Min(low, p);
                    }
                }
                // Volume grows with the size of the move; the count follows the volume.
                var u = Unit(Hash(seed ^ 0xB0 ^ (ulong)m));
                var move = Math.Abs(Math.Log(close / open)) / (Instrument.DailySigma / Math.Sqrt(1440));
                var volume = Instrument.IsCrypto ? Math.Round((0.2 + 2 * u) * (1 + move), 6) : Math.Floor((400 + 3600 * u) * (1 + move));
                var trades = Math.Max(1, (int)(Instrument.IsCrypto ? 5 + 40 * u : volume / 100));
                open = Instrument.Round(open);
                close = Instrument.Round(close);
                high = Math.Max(Instrument.Round(high), Math.Max(open, close));
                low = Math.Min(Instrument.Round(low), Math.Min(open, close));
                return new StubBar(start, open, high, low, close, volume, trades, (high + low + close) / 3);
            }
        }

        public void SetDrift(DateTime from, double pctPerMinute)
        {
            lock (_gate)
                _drifts.Add((from, pctPerMinute));
        }

        private double Drift(DateTime sim)
        {
            double log = 0;
            for (var k = 0; k < _drifts.Count && _drifts[k].From < sim; k++)
            {
                var end = k + 1 < _drifts.Count && _drifts[k + 1].From < sim ? _drifts[k + 1].From : sim;
                log += Math.Log(1 + _drifts[k].PctPerMinute / 100) * (end - _drifts[k].From).TotalMinutes;
            }
            return log;
        }

        private double Log(DateTime sim) => _walk.At(sim - Epoch);
    }
}
