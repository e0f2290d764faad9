using Selvedex.Core.Market;

namespace Selvedex.Core.Indicators;

/// <summary>
/// Cumulative volume delta over a rolling horizon, normalised against its own recent
/// distribution. Positive drift means net buyer aggression is accumulating; negative
/// drift means net sellers are. The delta comes from the bar's signed volume (see
/// <see cref="Bar.Delta"/>). Feeds without flow data report <c>HasFlowData</c> false and
/// a zero value rather than fabricating a conviction reading.
/// </summary>
public sealed class CumulativeVolumeDelta : IIndicator
{
    private readonly RollingWindow<double> _deltas;
    private readonly RollingStdDev _cvdDistribution;
    private double _sum;

    public CumulativeVolumeDelta(int period, int normalisationPeriod)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(period, 2);
        ArgumentOutOfRangeException.ThrowIfLessThan(normalisationPeriod, 2);

        Period = period;
        _deltas = new(period);
        _cvdDistribution = new(normalisationPeriod);
    }

    public int Period { get; }
    public bool IsReady => _deltas.IsFull && _cvdDistribution.IsReady;

    /// <summary>The z-score of the rolling CVD against its recent distribution.</summary>
    public double Value { get; private set; }

    public double Cumulative => _sum;
    public bool HasFlowData { get; private set; }

    public double Update(in Bar bar)
    {
        // The flag latches. Once any bar has carried order flow it stays true until Reset.
        if (bar.HasOrderFlow)
        {
            HasFlowData = true;
        }

        double delta = bar.Delta;
        if (_deltas.TryAdd(delta, out double evicted))
        {
            _sum -= evicted;
        }

        _sum += delta;
        // The distribution is built from the rolling sum, not from single deltas, so the z-score
        // compares today's CVD with its own recent values.
        _cvdDistribution.Update(_sum);

        double sd = _cvdDistribution.Value;
        // The z-score is 0 until both windows are full and while the CVD has had no spread. For
        // example, CVD 300 with mean 100 and σ 50 gives 4.
        Value = IsReady && sd > 0
            ? (_sum - _cvdDistribution.Mean) / sd
            : 0.0;
        return Value;
    }

    public void Reset()
    {
        _deltas.Clear();
        _cvdDistribution.Reset();
        _sum = 0;
        Value = 0;
        HasFlowData = false;
    }
}
