/*
 * Turns each closed bar's log-return into a squared return and keeps those in a bounded history.
 * Two volatility forecasts are built from that history: an exponentially smoothed variance updated
 * on every bar, and a four-term linear regression on the latest squared return and its 16- and
 * 96-bar means, refitted at most once a day. Each Forecast call queues at most one prediction per
 * bar. Observe later compares that prediction with the root mean square return of the following
 * horizon bars. Those scored triples decide which model Forecast and Stats report, and VolStats
 * carries the snapshot, including the forecast-to-average ratio.
 */
using System.Globalization;

namespace Selvedex.Core.Baskets.Learning;

using Selvedex.Core.Statistics;

/// <summary>
/// Previsione della volatilità futura (in scala di rendimento per barra) usata dalle SOGLIE LEARNING per
/// scegliere la distanza dalla media degli spread alla quale aprire.
///
/// ENGLISH: forecast of the realised volatility over the next <c>horizonBars</c> bars, fed by the per-bar
/// log-returns. Two candidates are maintained: an EWMA of r² updated on every bar, and a HAR-RV regression,
/// σ² = β₀ + β₁·r²_last + β₂·mean(r², 16 bars) + β₃·mean(r², 96 bars), fitted by OLS on the last ~60 days
/// and refitted daily. Every forecast is later scored against the realised σ of its window, and the model
/// with the smaller squared error over the recent scored window is the one in use. The ratio
/// σ̂_forecast / σ̂_average30d is exposed through <see cref="VolStats.Ratio"/>.
/// </summary>
public sealed class VolForecaster
{
    /// <summary>
    /// Modello attualmente in uso ("HAR" o "EWMA"), aggiornato ad ogni chiamata di <see cref="Forecast"/>.
    /// Il setter resta privato — la decisione di modello è responsabilità dello stesso forecaster.
    /// </summary>
    public string ActiveModel { get; private set; } = "EWMA";

    /// <summary>
    /// Position i holds the bar with absolute number _bars - Count + i, so evicting from the front
    /// keeps that mapping valid while _bars keeps counting.
    /// </summary>
    readonly List<double> _rv = [];        // squared log-returns (or anything whose mean is a variance)
    /// <summary>
    /// At is the value of _bars when the forecast was queued; its window is the bars numbered At to
    /// At + horizon - 1.
    /// </summary>
    readonly Queue<(long At, double EwmaSigma, double HarSigma)> _pending = new(); // forecasts awaiting their window
    /// <summary>
    /// Trimmed to the latest 500 in Observe; ChooseModel and SquaredErrors read the whole list.
    /// </summary>
    readonly List<(double Ewma, double Har, double Realized)> _scores = [];
    readonly int _horizonBars;
    double[]? _beta = null;                // HAR coefficients, null until fitted
    /// <summary>
    /// Advanced on every fit attempt, successful or not, so a failed fit is retried only a day
    /// later.
    /// </summary>
    DateTime _lastFitUtc = DateTime.MinValue;
    /// <summary>Moment in which the HAR coefficients were last successfully fitted (null if they never were).</summary>
    DateTime? _harFittedUtc;
    double _ewmaVar;
    bool _ewmaSeeded;
    long _bars;
    /// <summary>
    /// Starting at -1, which never equals _bars, makes the first Forecast always queue.
    /// </summary>
    long _queuedAt = -1;                   // _bars at the last enqueue (one enqueue per bar is enough: queued = Forecast() calls per bar)

    /// <summary>Smoothing weight of the EWMA, 2/(span+1).</summary>
    public double EwmaAlpha { get; }

    /// <summary>Number of squared returns currently held.</summary>
    public int Count => _rv.Count;

    /// <summary>Forecasts not yet scored (their window has not closed).</summary>
    public int PendingCount => _pending.Count;

    public VolForecaster(int horizonBars = 8, double ewmaSpan = 100)
    {
        _horizonBars = horizonBars;
        // With the default span of 100 the weight is 2/101, about 0.0198, so each new squared
        // return closes about 2 percent of the gap to the current variance.
        EwmaAlpha = 2d / (ewmaSpan + 1d);
    }

    /// <summary>
    /// Feeds one closed bar's log-return: updates the EWMA, scores the oldest pending forecast once its
    /// window has closed, and refits the HAR coefficients at most once a day.
    /// </summary>
    public void Observe(double logReturn, DateTime nowUtc)
    {
        double rv = logReturn * logReturn;
        _rv.Add(rv);
        _bars++;
        // Past 20,000 entries the oldest is dropped, while _bars keeps counting, so absolute bar
        // numbers stay valid for scoring.
        if (_rv.Count > 20_000) _rv.RemoveAt(0);

        // The first squared return seeds the variance directly instead of being blended with zero.
        if (!_ewmaSeeded) { _ewmaVar = rv; _ewmaSeeded = true; }
        else _ewmaVar = (1 - EwmaAlpha) * _ewmaVar + EwmaAlpha * rv;

        // Score the oldest pending forecast once its window has fully closed.
        if (_pending.Count > 0 && _bars - _pending.Peek().At >= _horizonBars)
        {
            // Only one pending forecast is scored per call, and Forecast queues at most one per
            // bar, so the queue drains as fast as it fills. With horizon 8, a forecast queued at
            // _bars = 100 is scored when _bars reaches 108, over bars 100 to 107.
            var (at, ewma, har) = _pending.Dequeue();
            long firstBar = _bars - _rv.Count;
            double sum = 0;
            // Bars already evicted from _rv are skipped, while the sum is still divided by the
            // full _horizonBars.
            for (long b = Math.Max(at, firstBar); b < Math.Min(_bars, at + _horizonBars); b++) sum += _rv[(int)(b - firstBar)];
            double real = Math.Sqrt(sum / _horizonBars);
            _scores.Add((ewma, har, real));
            if (_scores.Count > 500) _scores.RemoveAt(0);
        }

        // Requiring 480 squared returns means Fit always gets at least 480 - 97 = 383 rows, above
        // its 200-row minimum.
        if (nowUtc - _lastFitUtc >= TimeSpan.FromDays(1) && _rv.Count >= 480)
        {
            if (Fit()) _harFittedUtc = nowUtc;
            _lastFitUtc = nowUtc;
        }
    }

    /// <summary>
    /// Forecast of σ over the next <see cref="_horizonBars"/> bars, in step units. NaN before the EWMA is
    /// seeded; thereafter the value of whichever model currently measures smaller squared error over the
    /// recent window, falling back to the EWMA while the comparison has too few scored forecasts or the HAR
    /// forecast is not finite.
    /// </summary>
    public double Forecast()
    {
        // Before the first Observe nothing is queued and NaN is returned.
        if (!_ewmaSeeded) return double.NaN;
        double e = Math.Sqrt(_ewmaVar);
        double h = HarForecast();
        // One pending entry per bar: a bar on which this is called twice must not queue a second,
        // perfectly correlated copy.
        if (_queuedAt != _bars)
        {
            _queuedAt = _bars;
            // A non-finite HAR value is stored as the EWMA value. Both models then get the same
            // error for that entry, so it does not tip the choice.
            _pending.Enqueue((_bars, e, double.IsFinite(h) ? h : e));
            // Bound the queue so it cannot grow without limit.
            while (_pending.Count > 4 * _horizonBars + 4) _pending.Dequeue();
        }

        ActiveModel = ChooseModel();                                 // quale usiamo ora, lo ri­espone ai chiamanti
        // HAR is returned only when chosen and finite; otherwise the EWMA σ is returned.
        return ActiveModel == "HAR" && double.IsFinite(h) ? h : e;
    }

    /// <summary>Who measured best over the recent scored window.</summary>
    string ChooseModel()
    {
        // Below 50 scored forecasts, or before any successful fit, EWMA is kept without comparing.
        if (_scores.Count < 50 || _beta is null) return "EWMA";
        var (e, h) = SquaredErrors();
        // A tie keeps EWMA, since HAR must show strictly smaller error.
        return h < e ? "HAR" : "EWMA";
    }

    /// <summary>Squared error of each model over the recent scored window — the evidence for which one to use.</summary>
    (double Ewma, double Har) SquaredErrors()
    {
        // These are sums, not means; both share one count, so comparing them gives the same
        // answer, and Stats divides by the count for RMSE.
        double se = 0, sh = 0;
        foreach (var (ewma, har, real) in _scores)
        {
            se += (ewma - real) * (ewma - real);
            sh += (har - real) * (har - real);
        }
        return (se, sh);
    }

    double HarForecast()
    {
        // Fewer than 96 returns would leave the 96-bar mean short of its full window.
        if (_beta is null || _rv.Count < 96) return double.NaN;
        var (r, m1, m24) = Components(_rv.Count - 1);
        double v = _beta[0] + _beta[1] * r + _beta[2] * m1 + _beta[3] * m24;
        // The linear combination can come out zero or negative. That yields NaN rather than a σ,
        // and callers then fall back to EWMA.
        return v > 0 ? Math.Sqrt(v) : double.NaN;
    }

    /// <summary>The three regressors of the model, indexed so that they use nothing after <c>at</c>: the return at <c>at</c>, the mean of the last 16 returns up to it, the mean of the last 96.</summary>
    (double Last, double Mean16, double Mean96) Components(int at)
    {
        double last = _rv[at];
        double mean16 = Mean(at - 15, at);
        double mean96 = Mean(at - 95, at);
        return (last, mean16, mean96);
    }

    double Mean(int from, int to)
    {
        // Clamping at 0 lets early indices average fewer than 16 or 96 entries; an empty range
        // yields 0.
        from = Math.Max(0, from);
        double s = 0; int n = 0;
        for (int b = from; b <= to; b++) { s += _rv[b]; n++; }
        return n > 0 ? s / n : 0;
    }

    /// <summary>
    /// OLS of the next bar's r² on the three components, over the holding window. Returns false when there
    /// is not enough data or the fit fails.
    ///
    /// PLAIN ENGLISH: regress the next squared return on the last return, the last 16 and the last 96.
    /// The window is not expanding: it covers at most the recent ~60 days.
    /// </summary>
    bool Fit()
    {
        // 5760 rows is 60 days at 96 bars a day. Subtracting 97 leaves the 96-bar history for the
        // first row and the target after the last row.
        int n = Math.Min(_rv.Count - 97, 5760);   // ≈60 days of 96 bars
        if (n < 200) return false;
        var X = new List<double[]>(n);
        var y = new List<double>(n);
        int first = _rv.Count - 1 - n;
        // With 480 returns, n = 383 and first = 96, so rows run from at = 96 to 478, each
        // predicting the squared return at at + 1. With 20,000 returns, rows run from 14,239 to
        // 19,998.
        for (int at = Math.Max(96, first); at < _rv.Count - 1; at++)
        {
            var (last, m16, m96) = Components(at);
            // HarForecast reads _beta in this column order: intercept, last, 16-bar mean, 96-bar
            // mean.
            X.Add([1, last, m16, m96]);
            y.Add(_rv[at + 1]);
        }

        OlsFit? fit = Ols.Fit(X, y);
        // A failed fit leaves any earlier coefficients in place.
        if (fit is null) return false;
        _beta = fit.Coefficients;
        return true;
    }

    /// <summary>Average σ of the last <paramref name="days"/> days, in step units. NaN until at least one day has been observed.</summary>
    public double AverageVolatility(int days)
    {
        // Takes 96 bars as one day, so 30 days means the last 2,880 squared returns, or all held
        // if fewer.
        int n = Math.Min(_rv.Count, days * 96);
        if (n < 96) return double.NaN;
        double s = 0;
        for (int b = _rv.Count - n; b < _rv.Count; b++) s += _rv[b];
        // This is the root mean square of the log-returns, not a deviation around their mean.
        return Math.Sqrt(s / n);
    }

    /// <summary>Snapshot for the tuner.</summary>
    public VolStats Stats(int averageDays = 30)
    {
        double e = _ewmaSeeded ? Math.Sqrt(_ewmaVar) : double.NaN;
        double h = HarForecast();
        // Repeats Forecast's choice without queuing a prediction or changing ActiveModel, so a
        // snapshot can be taken at any time.
        string model = ChooseModel();
        double used = !_ewmaSeeded ? double.NaN : (model == "HAR" && double.IsFinite(h) ? h : e);
        double eRmse = double.NaN, hRmse = double.NaN;
        if (_scores.Count > 0)
        {
            var (se, sh) = SquaredErrors();
            // Dividing each sum by the number of scores gives RMS errors comparable with the σ
            // values.
            eRmse = Math.Sqrt(se / _scores.Count);
            hRmse = Math.Sqrt(sh / _scores.Count);
        }

        return new(_rv.Count, model, e, h, used, AverageVolatility(averageDays), eRmse, hRmse, _scores.Count, _pending.Count, _harFittedUtc);
    }

    public string Describe() => Stats().Describe();
}

/// <summary>
/// One reading of the forecaster. Plain record, equality included. Use <see cref="VolStats.Empty"/> for the
/// "no information" case.
/// </summary>
/// <param name="Bars">Number of squared returns currently held.</param>
/// <param name="ActiveModel">"HAR" or "EWMA" — the model whose error over the recent scored window is smaller.</param>
/// <param name="EwmaSigma">EWMA σ estimate, in step units. NaN before the first observation.</param>
/// <param name="HarSigma">HAR-RV σ estimate, in step units. NaN until a fit has been done and at least 96 bars are held.</param>
/// <param name="ForecastSigma">σ of the model in use, in step units. NaN before the first observation.</param>
/// <param name="Average30dSigma">Average σ of the last 30 days, in step units.</param>
/// <param name="RmseEwma">RMS error of the EWMA model over the last scored forecasts. NaN before the first score.</param>
/// <param name="RmseHar">RMS error of the HAR-RV model over the last scored forecasts. NaN before the first score.</param>
/// <param name="Scored">Window of scored σ-predictions currently carried by the forecaster (the model-comparison sample).</param>
/// <param name="Pending">Forecasts not yet scored (their window has not closed).</param>
/// <param name="LastHarFitUtc">Moment of the last successful HAR fit, or null if there has been none.</param>
public sealed record VolStats(
    int Bars,
    string ActiveModel,
    double EwmaSigma,
    double HarSigma,
    double ForecastSigma,
    double Average30dSigma,
    double RmseEwma,
    double RmseHar,
    int Scored,
    int Pending,
    DateTime? LastHarFitUtc)
{
    /// <summary>The "no readings yet" value: zero bars, model EWMA, all sigmas NaN, no fit.</summary>
    public static readonly VolStats Empty = new(0, "EWMA", double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, 0, 0, null);

    public double Ratio
    {
        get
        {
            // The negated comparison also rejects a NaN average. For example, a forecast of 0.003
            // over an average of 0.002 gives 1.5.
            if (!double.IsFinite(ForecastSigma) || !double.IsFinite(Average30dSigma) || !(Average30dSigma > 0)) return double.NaN;
            return ForecastSigma / Average30dSigma;
        }
    }

    public string Describe()
    {
        if (Scored == 0)
        {
            // Before any score, a NaN EWMA σ is printed as 0.
            double sigma = double.IsFinite(EwmaSigma) ? EwmaSigma : 0d;
            // Invariant culture keeps a decimal point whatever the machine's locale.
            return string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"EWMA σ {sigma:0.0000} per barra, HAR non ancora confrontabile ({Bars} barre)");
        }

        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{ActiveModel} in uso; errore quadratico medio su {Scored} previsioni: EWMA {RmseEwma:0.00000}, HAR {RmseHar:0.00000}; σ prevista {ForecastSigma:0.0000} per barra");
    }
}
