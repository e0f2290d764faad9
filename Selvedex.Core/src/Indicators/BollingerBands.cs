namespace Selvedex.Core.Indicators;

/// <summary>
/// Bollinger Bands over a price sample: SMA centre band with ±k·σ envelopes.
/// The envelopes are what make a strategy *adaptive* — in a quiet market they
/// compress until the next range expansion arrives already priced in. σ is the
/// sample variant (n−1).
/// </summary>
public sealed class BollingerBands : IIndicator
{
    private readonly Sma _sma;
    private readonly RollingStdDev _sd;
    private readonly double _k;

    public double Upper { get; private set; } = double.NaN;
    public double Lower { get; private set; } = double.NaN;

    /// <summary>
    /// Both inner indicators get the same period, so the bands are ready on the same bar as the
    /// centre line.
    /// </summary>
    public BollingerBands(int period = 20, double stdDevMultiplier = 2.0)
    {
        _sma = new Sma(period);
        _sd  = new RollingStdDev(period);
        _k   = stdDevMultiplier;
    }

    public bool   IsReady => _sma.IsReady && _sd.IsReady;

    /// <summary>The central moving average.</summary>
    public double Value => _sma.Value;
    public double StandardDeviation => _sd.Value;

    /// <summary>Band width as a fraction of the centre — the squeeze/expansion metric.</summary>
    public double Width => IsReady && _sma.Value > 0 ? (Upper - Lower) / _sma.Value : double.NaN;

    /// <summary>%B: where the price sits inside the bands. &lt;0 below the lower band, &gt;1 beyond the upper.</summary>
    public double PercentB(double price)
    {
        double span = Upper - Lower;
        // A span of zero (a flat window) or NaN (before readiness) gives the neutral 0.5 rather
        // than a division by zero.
        return span > 0 ? (price - Lower) / span : 0.5;
    }

    public double Update(double sample)
    {
        double middle = _sma.Update(sample);
        double sd = _sd.Update(sample);
        // Before readiness the bands keep their last values, NaN after construction or Reset. For
        // example, middle 100, σ 2 and k 2 give 104 and 96.
        if (IsReady)
        {
            Upper = middle + (_k * sd);
            Lower = middle - (_k * sd);
        }
        return middle;
    }

    public void Reset()
    {
        _sma.Reset();
        _sd.Reset();
        Upper = Lower = double.NaN;
    }
}
