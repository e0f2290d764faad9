/*
 * Keeps a fast and a slow exponential average of bar closes and signals when their relative spread
 * changes sign. OnBar updates both averages, counts the bar, then compares the new spread with the
 * one saved from the bar before. Signals wait until the bar count reaches the slow period and a
 * previous spread exists. Diagnostics and Explain only read this state, Reset clears it for a new
 * series, and quotes never produce a signal.
 */
using System.Globalization;
using Selvedex.Core.Market;
using Selvedex.Core.Portfolio;

namespace Selvedex.Core.Strategies;

/// <summary>
/// 'ema-cross', the default a symbol gets: long when the fast exponential average crosses above
/// the slow one, out when it crosses back below. Parameters <c>fast</c> (12) and <c>slow</c> (26)
/// are bar counts; <c>stopPct</c> (0 = the risk engine's default stop) places the entry stop.
/// </summary>
public sealed class EmaCrossStrategy : IStrategy
{
    public const string StrategyName = "ema-cross";

    private readonly int _fastPeriod;
    private readonly int _slowPeriod;
    private readonly double _stopPct;
    /// <summary>
    /// NaN marks an average not yet seeded; Step replaces it with the first close.
    /// </summary>
    private double _fast = double.NaN;
    private double _slow = double.NaN;
    /// <summary>
    /// NaN until one bar has been processed, so a crossing needs two computed spreads.
    /// </summary>
    private double _previousSpread = double.NaN;
    private int _bars;

    public EmaCrossStrategy(StrategyParameters parameters)
    {
        _fastPeriod = (int)Math.Round(parameters.Get("fast", 12));
        _slowPeriod = (int)Math.Round(parameters.Get("slow", 26));
        _stopPct = parameters.Get("stopPct", 0);
        ArgumentOutOfRangeException.ThrowIfLessThan(_fastPeriod, 1, "fast");
        // Slow must be strictly greater than fast: fast 12 with slow 12 throws.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(_slowPeriod, _fastPeriod, "slow");
    }

    public string Name => StrategyName;

    public int WarmupBars => _slowPeriod;

    public bool IsReady => _bars >= _slowPeriod;

    /// <summary>
    /// Fast 101 and slow 100 give 0.01. A slow average that is not positive gives NaN, and every
    /// comparison with NaN is false, so no signal fires.
    /// </summary>
    private double Spread => _slow > 0 ? _fast / _slow - 1 : double.NaN;

    public IReadOnlyList<StrategyMetric> Diagnostics =>
    [
        new StrategyMetric("emaFast", _fast, "F2"),
        new StrategyMetric("emaSlow", _slow, "F2"),
        new StrategyMetric("spread", Spread, "P1"),
    ];

    public Signal OnBar(in Bar bar, in PositionView position)
    {
        _fast = Step(_fast, bar.Close, _fastPeriod);
        _slow = Step(_slow, bar.Close, _slowPeriod);
        _bars++;

        var spread = Spread;
        var previous = _previousSpread;
        // Saved before the readiness check, so the first ready bar already has a spread from the
        // bar before to compare with.
        _previousSpread = spread;
        if (!IsReady || double.IsNaN(previous))
        {
            return Signal.Flat;
        }

        // A spread of exactly 0 counts as the upper side, so touching equality and then dipping
        // below still exits.
        if (position.IsLong && previous >= 0 && spread < 0)
        {
            return Signal.Exit(Text($"EMA {_fastPeriod} {_fast:F2} incrocia sotto EMA {_slowPeriod} {_slow:F2}"));
        }

        if (position.IsFlat && previous <= 0 && spread > 0)
        {
            // A stopPct outside (0, 1) leaves NaN, which lets the risk engine use its default
            // stop; close 200 with stopPct 0.05 gives a stop at 190.
            var stop = _stopPct is > 0 and < 1 ? bar.Close * (1 - _stopPct) : double.NaN;
            return new Signal(SignalKind.EnterLong, stop, double.NaN, 1.0,
                              Text($"EMA {_fastPeriod} {_fast:F2} incrocia sopra EMA {_slowPeriod} {_slow:F2}"));
        }

        return Signal.Flat;
    }

    /// <summary>Decides on closed bars only.</summary>
    public Signal OnQuote(in Quote quote, in PositionView position) => Signal.Flat;

    public string Explain(double price, in PositionView position)
    {
        if (!IsReady)
        {
            return Text($"warm-up: {_bars}/{_slowPeriod} barre");
        }

        // A position that is neither long nor flat gets an empty line.
        return position.IsLong
            ? Text($"in posizione; esco quando EMA {_fastPeriod} ({_fast:F2}) scende sotto EMA {_slowPeriod} ({_slow:F2})")
            : position.IsFlat
                ? Text($"fuori; compro quando EMA {_fastPeriod} ({_fast:F2}) sale sopra EMA {_slowPeriod} ({_slow:F2})")
                : string.Empty;
    }

    public void Reset()
    {
        _fast = double.NaN;
        _slow = double.NaN;
        _previousSpread = double.NaN;
        _bars = 0;
    }

    /// <summary>One EMA step, α = 2 / (n + 1); the first sample seeds the average.</summary>
    private static double Step(double ema, double sample, int period) =>
        double.IsNaN(ema) ? sample : ema + 2.0 / (period + 1) * (sample - ema);

    /// <summary>
    /// With the invariant culture, the reason text keeps decimal points whatever the machine's
    /// locale.
    /// </summary>
    private static string Text(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
