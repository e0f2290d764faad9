using System.Globalization;
using Selvedex.Core.Indicators;
using Selvedex.Core.Market;
using Selvedex.Core.Portfolio;

namespace Selvedex.Core.Strategies;

/// <summary>
/// 'trend-filter': long only, in when the close is above its moving average by more than a band,
/// out when it falls below the average by the same band.
/// <para>
/// Parameters: <c>period</c> (bars of the average, 100), <c>band</c> (hysteresis as a fraction,
/// 0.02), <c>stopPct</c> (emergency stop below the entry, 0.35) and <c>cvdThreshold</c> (minimum
/// order-flow z-score to buy, 0 = off). The band is the only exit rule; the stop is a safety net
/// for a crash between bars. The CVD is always computed and reported; when the filter is on it
/// only applies on feeds that carry a buy/sell split.
/// </para>
/// </summary>
public sealed class TrendFilterStrategy : IStrategy
{
    public const string StrategyName = "trend-filter";

    private const int CvdPeriod = 20;
    private const int CvdNormalisation = 100;

    private readonly int _period;
    private readonly double _band;
    private readonly double _stopPct;
    private readonly double _cvdThreshold;
    private readonly Sma _sma;
    private readonly CumulativeVolumeDelta _cvd = new(CvdPeriod, CvdNormalisation);
    private double _lastClose = double.NaN;

    public TrendFilterStrategy(StrategyParameters parameters)
    {
        _period = (int)Math.Round(parameters.Get("period", 100));
        _band = Math.Max(0, parameters.Get("band", 0.02));
        _stopPct = parameters.Get("stopPct", 0.35);
        _cvdThreshold = parameters.Get("cvdThreshold", 0);
        _sma = new Sma(_period);
    }

    public string Name => StrategyName;

    public int WarmupBars => _period;

    public bool IsReady => _sma.IsReady;

    public IReadOnlyList<StrategyMetric> Diagnostics
    {
        get
        {
            var sma = _sma.Value;
            var distance = sma > 0 ? _lastClose / sma - 1 : double.NaN;
            // -1 at the sell line, +1 at the buy line; with no band any distance is a full reading.
            var score = double.IsNaN(distance) ? double.NaN
                      : _band > 0 ? Math.Clamp(distance / _band, -1, 1)
                      : Math.Sign(distance);
            return
            [
                new StrategyMetric("sma", sma, "F2"),
                new StrategyMetric("distance", distance, "P1"),
                new StrategyMetric("score", score, "F2"),
                new StrategyMetric("cvd", _cvd.Value, "F2"),
            ];
        }
    }

    public Signal OnBar(in Bar bar, in PositionView position)
    {
        _sma.Update(bar.Close);
        _cvd.Update(in bar);
        _lastClose = bar.Close;

        if (!_sma.IsReady)
        {
            return Signal.Flat;
        }

        var sma = _sma.Value;
        if (position.IsLong)
        {
            if (StopHit(bar.Close, in position, out var stopReason))
            {
                return Signal.Exit(stopReason);
            }

            var exitLine = sma * (1 - _band);
            return bar.Close < exitLine
                ? Signal.Exit(Text($"chiusura {bar.Close:F2} sotto la banda {exitLine:F2} (media {sma:F2})"))
                : Signal.Flat;
        }

        if (!position.IsFlat)
        {
            // A short opened elsewhere is not this strategy's to manage.
            return Signal.Flat;
        }

        var entryLine = sma * (1 + _band);
        if (bar.Close <= entryLine || !FlowAgrees())
        {
            return Signal.Flat;
        }

        var stop = _stopPct is > 0 and < 1 ? bar.Close * (1 - _stopPct) : double.NaN;
        return new Signal(SignalKind.EnterLong, stop, double.NaN, 1.0,
                          Text($"chiusura {bar.Close:F2} sopra la banda {entryLine:F2} (media {sma:F2})"));
    }

    /// <summary>Between bars only the emergency stop is watched.</summary>
    public Signal OnQuote(in Quote quote, in PositionView position) =>
        position.IsLong && StopHit(quote.Mid, in position, out var reason) ? Signal.Exit(reason) : Signal.Flat;

    public string Explain(double price, in PositionView position)
    {
        if (!_sma.IsReady)
        {
            return Text($"warm-up: media a {_period} barre non ancora pronta");
        }

        var sma = _sma.Value;
        if (position.IsLong)
        {
            return Text($"in posizione; esco sotto {sma * (1 - _band):F2} (prezzo {price:F2}, media {sma:F2})");
        }

        if (!position.IsFlat)
        {
            return string.Empty;
        }

        var line = Text($"fuori; compro sopra {sma * (1 + _band):F2} (prezzo {price:F2}, media {sma:F2})");
        return _cvdThreshold > 0 && _cvd.HasFlowData
            ? line + Text($", con CVD ≥ {_cvdThreshold:F2} (ora {_cvd.Value:F2})")
            : line;
    }

    public void Reset()
    {
        _sma.Reset();
        _cvd.Reset();
        _lastClose = double.NaN;
    }

    /// <summary>The CVD filter passes when it is off, or when the feed has no flow to judge by.</summary>
    private bool FlowAgrees() =>
        _cvdThreshold <= 0 || !_cvd.HasFlowData || (_cvd.IsReady && _cvd.Value >= _cvdThreshold);

    private bool StopHit(double price, in PositionView position, out string reason)
    {
        reason = string.Empty;
        if (_stopPct is <= 0 or >= 1 || position.AverageEntryPrice <= 0 || price <= 0)
        {
            return false;
        }

        var stop = position.AverageEntryPrice * (1 - _stopPct);
        if (price > stop)
        {
            return false;
        }

        reason = Text($"stop di emergenza {stop:F2} toccato a {price:F2}");
        return true;
    }

    private static string Text(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
}
