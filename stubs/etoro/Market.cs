/*
 * Local stand-in for the eToro Public API, used for tests and local runs: the instrument catalogue,
 * the simulated clock and the price path. Every price is a pure function of (seed, symbol, simulated
 * time), so rates, candles, fills and stop checks all read the same path. Each currency has a log
 * value built from latent factors (a dollar factor, a European and a commodity bloc, one factor of
 * its own); a factor is a mean-reverting walk over days (from 2000-01-01) with Brownian bridges
 * filling minutes and seconds between the daily points, drawn from a seeded hash. A pair is the
 * ratio of its two currencies plus an optional drift set by a test (pips per simulated minute).
 */
namespace Selvedex.Stubs.Etoro;

public sealed record StubInstrument(long Id, string Symbol, double Pip, int Digits, double SpreadPips)
{
    public string Base => Symbol[..3];
    public string Quote => Symbol[3..];
    public string DisplayName => $"{Base}/{Quote}";
    public double Spread => SpreadPips * Pip;
}

public sealed class Market
{
    // Ids are fixed by the order of this table.
    private static readonly (string Symbol, double SpreadPips)[] Table =
    [
        ("EURUSD", 1.0), ("USDCHF", 1.5), ("AUDUSD", 1.0), ("USDCAD", 1.5), ("NZDUSD", 2.0), ("EURNZD", 4.0), ("EURAUD", 2.5),
        ("AUDCAD", 2.5), ("GBPUSD", 1.5), ("USDJPY", 1.0), ("EURCHF", 2.0), ("EURCAD", 2.5), ("EURGBP", 1.5), ("EURJPY", 2.0),
        ("GBPJPY", 3.0), ("AUDNZD", 3.0), ("GBPCHF", 3.0), ("AUDJPY", 2.5), ("NZDCAD", 3.0), ("CADCHF", 3.0), ("GBPAUD", 3.0),
        ("GBPCAD", 3.0), ("CHFJPY", 3.0), ("CADJPY", 3.0), ("NZDJPY", 3.0), ("AUDCHF", 3.0), ("NZDCHF", 3.0), ("GBPNZD", 4.0),
    ];

    /// <summary>Value in USD of one unit of each currency when all factors are zero.</summary>
    private static readonly Dictionary<string, double> Reference = new()
    {
        ["USD"] = 1, ["EUR"] = 1.08, ["GBP"] = 1.27, ["AUD"] = 0.66, ["NZD"] = 0.60,
        ["CAD"] = 1 / 1.36, ["CHF"] = 1 / 0.88, ["JPY"] = 1 / 150.0,
    };

    // Factors: 0 dollar, 1 European bloc, 2 commodity bloc, 3.. one per non-USD currency. Daily sigma in log units.
    private static readonly double[] DailySigma = [0.0049, 0.0019, 0.0045, 0.0015, 0.0020, 0.0015, 0.0023, 0.0015, 0.0030, 0.0015];
    private static readonly Dictionary<string, (int Factor, double Weight)[]> Loadings = new()
    {
        ["USD"] = [(0, 1)],
        ["EUR"] = [(1, 1), (3, 1)],
        ["GBP"] = [(1, 0.6), (4, 1)],
        ["CHF"] = [(1, 1), (5, 1)],
        ["JPY"] = [(6, 1)],
        ["AUD"] = [(2, 1), (7, 1)],
        ["NZD"] = [(2, 1), (8, 1)],
        ["CAD"] = [(2, 0.4), (9, 1)],
    };

    private static readonly DateTime Epoch = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private readonly Lock _gate = new();
    private readonly SeededWalk[] _factors;
    private readonly Dictionary<string, List<(DateTime From, double PipsPerMinute)>> _drifts = new(StringComparer.OrdinalIgnoreCase);

    public Market(ulong seed, SimClock clock)
    {
        Clock = clock;
        // One factor: half-life 90 days.
        _factors = DailySigma.Select((s, i) => new SeededWalk(seed, Math.Pow(0.5, 1 / 90.0), s, (ulong)i * 0x9E3779B97F4A7C15UL)).ToArray();
        Instruments = Table.Select((t, i) => new StubInstrument(i + 1, t.Symbol, t.Symbol.EndsWith("JPY") ? 0.01 : 0.0001,
                                                                 t.Symbol.EndsWith("JPY") ? 3 : 5, t.SpreadPips)).ToArray();
        BySymbol = Instruments.ToDictionary(i => i.Symbol, StringComparer.OrdinalIgnoreCase);
        ById = Instruments.ToDictionary(i => i.Id);
    }

    public SimClock Clock { get; }
    public IReadOnlyList<StubInstrument> Instruments { get; }
    public IReadOnlyDictionary<string, StubInstrument> BySymbol { get; }
    public IReadOnlyDictionary<long, StubInstrument> ById { get; }

    /// <summary>Mid price of an instrument at a simulated time, drift included.</summary>
    public double Mid(StubInstrument i, DateTime sim)
    {
        lock (_gate)
            return Reference[i.Base] / Reference[i.Quote] * Math.Exp(LogValue(i.Base, sim) - LogValue(i.Quote, sim)) + DriftOffset(i, sim);
    }

    public (double Bid, double Ask) Quote(StubInstrument i, DateTime sim)
    {
        var mid = Mid(i, sim);
        return (Math.Round(mid - i.Spread / 2, i.Digits), Math.Round(mid + i.Spread / 2, i.Digits));
    }

    /// <summary>USD value of one unit of a currency at a simulated time, from the mid of its USD pair.</summary>
    public double ToUsd(string currency, DateTime sim) =>
        currency == "USD" ? 1
        : BySymbol.TryGetValue(currency + "USD", out var direct) ? Mid(direct, sim)
        : 1 / Mid(BySymbol["USD" + currency], sim);

    /// <summary>
    /// The last <paramref name="count"/> closed candles (mid prices) of <paramref name="minutes"/> each, ascending,
    /// aligned on multiples of the interval; high and low come from the path sampled every max(1, minutes/60) minutes.
    /// </summary>
    public List<(DateTime From, double Open, double High, double Low, double Close)> Candles(StubInstrument i, int minutes, int count, DateTime simNow)
    {
        var iv = TimeSpan.FromMinutes(minutes);
        var step = TimeSpan.FromMinutes(Math.Max(1, minutes / 60));
        var lastEnd = new DateTime(simNow.Ticks / iv.Ticks * iv.Ticks, DateTimeKind.Utc);
        var list = new List<(DateTime, double, double, double, double)>(count);
        for (var from = lastEnd - count * iv; from < lastEnd; from += iv)
        {
            double open = Mid(i, from), close = Mid(i, from + iv), high = Math.Max(open, close), low = Math.Min(open, close);
            for (var t = from + step; t < from + iv; t += step)
            {
                var m = Mid(i, t);
                high = Math.Max(high, m);
                low = Math.Min(low, m);
            }
            list.Add((from, Math.Round(open, i.Digits), Math.Round(high, i.Digits), Math.Round(low, i.Digits), Math.Round(close, i.Digits)));
        }
        return list;
    }

    /// <summary>From the current simulated time on, the instrument drifts by this many pips per simulated minute (0 stops it).</summary>
    public void SetDrift(StubInstrument i, double pipsPerMinute)
    {
        lock (_gate)
        {
            if (!_drifts.TryGetValue(i.Symbol, out var list))
                _drifts[i.Symbol] = list = [];
            list.Add((Clock.Now, pipsPerMinute));
        }
    }

    public IReadOnlyList<object> Drifts()
    {
        lock (_gate)
            return _drifts.Select(d => (object)new
            {
                symbol = d.Key,
                pipsPerMinute = d.Value[^1].PipsPerMinute,
                since = d.Value[^1].From,
                offsetPips = DriftOffset(BySymbol[d.Key], Clock.Now) / BySymbol[d.Key].Pip,
            }).ToList();
    }

    private double DriftOffset(StubInstrument i, DateTime sim)
    {
        if (!_drifts.TryGetValue(i.Symbol, out var list)) return 0;
        double pips = 0;
        for (var k = 0; k < list.Count && list[k].From < sim; k++)
        {
            var end = k + 1 < list.Count && list[k + 1].From < sim ? list[k + 1].From : sim;
            pips += list[k].PipsPerMinute * (end - list[k].From).TotalMinutes;
        }
        return pips * i.Pip;
    }

    private double LogValue(string currency, DateTime sim)
    {
        double x = 0;
        foreach (var (f, w) in Loadings[currency])
            x += w * _factors[f].At(sim - Epoch);
        return x;
    }
}
