/*
 * Evaluates trade-filter models on closed baskets sorted by opening time and turns their
 * out-of-sample probabilities into a report with an activation verdict. The logistic path scores
 * each basket before learning from it, and uses a basket's label only once that basket has closed.
 * The MLP path averages a seed ensemble over contiguous time folds, and removes training rows near
 * each test window using a 24-hour embargo. Train serves both the fold models and the final model.
 * Report, BootstrapAuc and the calibration helpers compute the scores and readable notes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Selvedex.Core.Ml;
using Selvedex.Core.Statistics;

namespace Selvedex.Core.Baskets.Learning;

// Valutazione onesta di un modello candidato.
//
// Si misura il modello con la procedura purged walk-forward CON embargo cui poi
// verrà sottoposto: se il numero con cui si giudica un modello viene gonfiato rispetto
// alla realtà della sua applicazione, ogni criterio di attivazione smette di valere.
//
// Il modello logistico online vede le basket nell'ordine di apertura: le previsioni
// alla riga i dipendono solo da basket chiuse prima dell'apertura di i, e il modello viene
// aggiornato solo dopo, così non c'è mai leakage. Le due famiglie MLP sono invece valutate con un
// purged k-fold: su foglia OOS i un modello addestrato solo sul resto, con le righe di
// finestra sovrapposta allontanate dal treno.
//
// La baseline è il P&L senza filtro; il filtro si attiva con probabilità ≥ pMin, e pnl_challenger è il
// pnl_net delle righe ammesse e zero delle altre, così i P&L sono confrontabili.
public static class ModelEvaluator
{
    /// <summary>
    /// This count includes burn-in rows, so a report can pass every other test and still be
    /// refused.
    /// </summary>
    public const int MinRowsForActivation = 300;
    public const double MinAuc = 0.55;
    public const double MinDsr = 0.95;
    public const double DeactivationAuc = 0.52;
    /// <summary>
    /// The logistic walk-forward drops these leading rows as warm-up; the MLP path passes zero
    /// because every row it covers is already out of fold.
    /// </summary>
    public const int BurnIn = 30;
    public static (ModelReport Report, OnlineLogistic Model) EvaluateLogistic(IReadOnlyList<LabelledBasket> rows, double pMin, int seed = 42)
    {
        LogisticWalkForward result = EvaluateLogisticWalkForward(rows, pMin, CancellationToken.None, seed);
        return (result.Report, result.Model);
    }
    public static LogisticWalkForward EvaluateLogisticWalkForward(IReadOnlyList<LabelledBasket> rows, double pMin, CancellationToken ct, int seed = 42)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // OrderBy is stable, so baskets with equal opening times keep their input order, and that
        // order decides which one is scored first.
        var ordered = rows.OrderBy(r => r.OpenedUtc).ToList();
        var model = new OnlineLogistic(LearningFeatures.Count);
        var preds = new double[ordered.Count];
        var pending = new List<(DateTime ClosedUtc, int Index)>();
        for (int i = 0; i < ordered.Count; i++)
        {
            // Cancellation is checked only at i = 0, 64, 128 and so on.
            if ((i & 63) == 0) ct.ThrowIfCancellationRequested();
            var open = ordered[i].OpenedUtc;
            // Every basket closed at or before this opening is learned first, in closing order,
            // and a close exactly at the open counts as known. The ToList snapshot lets pending
            // change inside the loop.
            foreach (var p in pending.Where(x => x.ClosedUtc <= open).OrderBy(x => x.ClosedUtc).ToList())
            {
                model.Update(ordered[p.Index].Features, ordered[p.Index].Label);
                pending.RemoveAll(x => x.Index == p.Index);
            }
            // No open basket, including this one, has contributed its label to this prediction.
            preds[i] = model.Predict(ordered[i].Features);
            pending.Add((ordered[i].ClosedUtc, i));
        }
        // The returned model learns the remaining baskets as well, but the report scores are
        // already fixed.
        foreach (var p in pending.OrderBy(x => x.ClosedUtc))
            model.Update(ordered[p.Index].Features, ordered[p.Index].Label);
        ct.ThrowIfCancellationRequested();
        var report = Report("logistica", ordered, preds, pMin, seed);
        return new LogisticWalkForward(report, model, ordered, preds);
    }

    public static (ModelReport Report, SmallMlp? Model) EvaluateMlp(
        IReadOnlyList<LabelledBasket> rows, double pMin,
        int folds = 5, int[]? seeds = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var ordered = rows.OrderBy(r => r.OpenedUtc).ToList();
        int n = ordered.Count;
        // Below 60 baskets no fold runs, every metric is NaN, the verdict is false and no model is
        // returned.
        if (n < 60)
            return (new ModelReport("mlp16", n, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
                Array.Empty<CalibrationBin>(), 0, 0, 0, 0, 0, 0, false,
                "meno di 60 basket: il challenger non è valutabile"), null);
        seeds ??= [42, 43, 44, 45, 46];
        var oof = new double[n];
        var covered = new bool[n];
        var embargo = TimeSpan.FromHours(24);
        for (int k = 0; k < folds; k++)
        {
            ct.ThrowIfCancellationRequested();
            // With n = 100 and 5 folds, fold 1 tests indices 20 to 39.
            int lo = k * n / folds, hi = (k + 1) * n / folds;
            DateTime testStart = ordered[lo].OpenedUtc, testEnd = ordered[hi - 1].ClosedUtc;
            var train = new List<int>();
            for (int i = 0; i < n; i++)
            {
                if (i >= lo && i < hi) continue;
                // A candidate is dropped when its own open-to-close span touches the test window
                // widened by 24 hours on each side.
                if (ordered[i].ClosedUtc >= testStart - embargo && ordered[i].OpenedUtc <= testEnd + embargo) continue;
                train.Add(i);
            }
            // A fold left with fewer than 40 training rows is skipped, and its rows are missing
            // from the report.
            if (train.Count < 40) continue;
            var ensemble = new double[seeds.Length][];
            for (int s = 0; s < seeds.Length; s++)
            {
                ct.ThrowIfCancellationRequested();
                var net = Train(ordered, train, seeds[s], ct: ct);
                ensemble[s] = new double[hi - lo];
                for (int i = lo; i < hi; i++) ensemble[s][i - lo] = net.Predict(ordered[i].Features);
            }
            for (int i = lo; i < hi; i++)
            {
                double sum = 0;
                for (int s = 0; s < seeds.Length; s++) sum += ensemble[s][i - lo];
                oof[i] = sum / seeds.Length;
                covered[i] = true;
            }
        }
        var sc = new List<LabelledBasket>(); var scores = new List<double>();
        // Counts and P&L totals therefore refer to the covered rows only, which may be fewer than
        // n.
        for (int i = 0; i < n; i++) if (covered[i]) { sc.Add(ordered[i]); scores.Add(oof[i]); }
        ct.ThrowIfCancellationRequested();
        // This final model uses only the first seed, so it is not the ensemble whose scores were
        // reported.
        var final = Train(ordered, Enumerable.Range(0, n).ToList(), seeds[0], ct: ct);
        return (Report("mlp16", sc, scores.ToArray(), pMin, seeds[0], burnIn: 0), final);
    }

    /// <summary>
    /// The train indices must be in time order, because the last fifth serves as the early-stopping
    /// holdout.
    /// </summary>
    public static SmallMlp Train(IReadOnlyList<LabelledBasket> ordered, IReadOnlyList<int> train,
        int seed, int maxEpochs = 300, int patience = 20, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(ordered);
        ArgumentNullException.ThrowIfNull(train);
        // With 100 training rows, watch = 80: the first 80 are candidates for fitting, and the
        // holdout starts at the opening of train[80].
        int watch = (int)(train.Count * 0.8);
        var watchStart = ordered[train[Math.Min(watch, train.Count - 1)]].OpenedUtc;
        // Fitting rows must have closed more than 24 hours before the holdout starts.
        var lo = train.Take(watch).Where(i => ordered[i].ClosedUtc < watchStart - TimeSpan.FromHours(24)).ToList();
        var hi = train.Skip(watch).ToList();
        // If fewer than 20 rows survive, all rows are fitted with no holdout, early stopping is
        // off and every epoch runs.
        if (lo.Count < 20) { lo = train.ToList(); hi = new List<int>(); }
        var net = new SmallMlp(LearningFeatures.Count, hidden: 16, seed: seed);
        // The standardizer is fitted on fitting rows only, so holdout rows never set it.
        net.FitStandardizer(lo.Select(i => ordered[i].Features).ToList());
        var xLo = new double[lo.Count][]; var yLo = new int[lo.Count];
        for (int i = 0; i < lo.Count; i++) { xLo[i] = net.Standardize(ordered[lo[i]].Features, false); yLo[i] = ordered[lo[i]].Label; }
        double[][] xHi = hi.Select(i => net.Standardize(ordered[i].Features, false)).ToArray();
        int[] yHi = hi.Select(i => ordered[i].Label).ToArray();
        var rng = new Random(seed);
        var best = net.Clone();
        double bestLoss = double.PositiveInfinity;
        // 40 fitting rows give a batch of 8 (5 clamped up), 200 give 25, and 1000 give 64.
        int wait = 0, batch = Math.Clamp(lo.Count / 8, 8, 64);
        var idx = Enumerable.Range(0, lo.Count).ToArray();
        for (int epoch = 0; epoch < maxEpochs; epoch++)
        {
            ct.ThrowIfCancellationRequested();
            rng.Shuffle(idx);
            for (int from = 0; from < idx.Length; from += batch)
            {
                int size = Math.Min(batch, idx.Length - from);
                var xb = new double[size][]; var yb = new int[size];
                for (int i = 0; i < size; i++) { xb[i] = xLo[idx[from + i]]; yb[i] = yLo[idx[from + i]]; }
                net.TrainBatchRaw(xb, yb, learningRate: 1e-3);
            }
            // Without a holdout the last epoch's weights are kept.
            if (xHi.Length == 0) continue;
            double loss = 0;
            for (int i = 0; i < xHi.Length; i++)
            {
                // The clamp to [1e-7, 1 - 1e-7] keeps the log-loss finite for confidently wrong
                // predictions.
                double p = Math.Clamp(net.ForwardRaw(xHi[i]), 1e-7, 1 - 1e-7);
                loss -= yHi[i] * Math.Log(p) + (1 - yHi[i]) * Math.Log(1 - p);
            }
            loss /= xHi.Length;
            // A new best needs a drop larger than 1e-6. The first epoch always sets one, and 20
            // epochs without a new best stop training.
            if (loss < bestLoss - 1e-6) { bestLoss = loss; best.CopyWeightsFrom(net); wait = 0; }
            else if (++wait >= patience) break;
        }
        if (xHi.Length > 0) net.CopyWeightsFrom(best);
        net.MarkSeen(lo.Count);
        return net;
    }

    // Il report di validazione di un modello, con il verdetto di attivazione.
    private static ModelReport Report(string name, IReadOnlyList<LabelledBasket> rows, double[] p, double pMin, int seed, int burnIn = BurnIn)
    {
        // I burnIn basket iniziali non portano un OOS purgato; li si esclude da
        // AUC e DSR come un warm-up. Il P&L conta solo le righe dell'intervallo OOS,
        // così challenger e champion si confrontano sulla stessa cardinalità di righe.
        int total = rows.Count;
        var y = new List<int>(); var pred = new List<double>();
        var pnl = new List<double>(); var gated = new List<double>();
        for (int i = burnIn; i < total; i++)
        {
            y.Add(rows[i].Label); pred.Add(p[i]); pnl.Add(rows[i].PnlNetUsd);
            // A probability exactly equal to pMin is admitted.
            gated.Add(p[i] >= pMin ? rows[i].PnlNetUsd : 0);
        }
        // With fewer than 10 rows after burn-in, only the two P&L totals are filled.
        if (y.Count < 10)
            return new ModelReport(name, total, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
                Array.Empty<CalibrationBin>(), pnl.Sum(), gated.Sum(), 0, 0, 0, 0, false,
                $"solo {total} basket: servono almeno {MinRowsForActivation} per valutare l'attivazione");
        double auc = Classification.Auc(pred, y);
        // The resamples use the report seed, so the same input always gives the same interval.
        var (lo, hi) = BootstrapAuc(pred, y, 1_000, seed);
        double brier = Classification.Brier(pred, y);
        double ll = Classification.LogLoss(pred, y);
        var cal = Classification.Calibration(pred, y, 10);
        double sharpeAll = Performance.Sharpe(pnl);
        double sharpeFiltered = Performance.Sharpe(gated);
        // An admitted row with a P&L of exactly zero is not counted as a trade.
        int trades = gated.Count(v => v != 0);
        // DSR del P&L filtrato, con 3 prove e varianza fra le prove 0,05.
        double trialVariance = 0.05;
        // With 3 rows or fewer the DSR is NaN, which fails the dsr >= MinDsr test.
        double dsr = gated.Count > 3
            ? Performance.DeflatedSharpe(sharpeFiltered, gated.Count, Performance.Skewness(gated), Performance.Kurtosis(gated), trials: 3, trialVariance: trialVariance)
            : double.NaN;
        // AUC OOS ≥ 0,55 con intervallo che esclude 0,50, P&L battuto, DSR ≥ 0,95.
        bool passesActivation = total >= MinRowsForActivation && double.IsFinite(auc) && auc >= MinAuc && lo > 0.5
            && gated.Sum() > pnl.Sum() && dsr >= MinDsr;
        // Any NaN metric fails its comparison, so the negated tests below list it as a failure,
        // joined by semicolons. F prints numbers with a dot as the decimal separator.
        string note = passesActivation ? $"tutte le condizioni di §8.3 soddisfatte su {total} basket"
            : string.Join("; ", new[] { total < MinRowsForActivation ? $"{total} basket su {MinRowsForActivation} richiesti" : null,
                !(auc >= MinAuc) ? F($"AUC {auc:F3} sotto {MinAuc:F2}") : null,
                !(lo > 0.5) ? F($"intervallo bootstrap dell'AUC [{lo:F3}; {hi:F3}] include 0,50") : null,
                !(gated.Sum() > pnl.Sum()) ? F($"il filtro non migliora il P&L ({gated.Sum():F0} contro {pnl.Sum():F0} USD)") : null,
                !(dsr >= MinDsr) ? F($"DSR {dsr:F2} sotto {MinDsr:F2}") : null }.Where(s => s != null)!);
        return new ModelReport(name, total, auc, lo, hi, brier, ll, cal, pnl.Sum(), gated.Sum(), trades,
            sharpeAll, sharpeFiltered, dsr, passesActivation, note);
    }
    public static (double Lo, double Hi) BootstrapAuc(IReadOnlyList<double> scores, IReadOnlyList<int> labels, int resamples, int seed)
    {
        ArgumentNullException.ThrowIfNull(scores);
        ArgumentNullException.ThrowIfNull(labels);
        int n = scores.Count;
        // A NaN interval fails Report's lo > 0.5 test.
        if (n < 10) return (double.NaN, double.NaN);
        var rng = new Random(seed);
        var aucs = new List<double>(resamples);
        var s = new double[n]; var y = new int[n];
        for (int r = 0; r < resamples; r++)
        {
            for (int i = 0; i < n; i++) { int j = rng.Next(n); s[i] = scores[j]; y[i] = labels[j]; }
            double a = Classification.Auc(s, y);
            // Draws whose AUC is not finite are dropped rather than counted.
            if (double.IsFinite(a)) aucs.Add(a);
        }
        if (aucs.Count < 10) return (double.NaN, double.NaN);
        aucs.Sort();
        // With 1000 finite draws, the bounds are the sorted values at indices 24 and 974.
        return (aucs[(int)(0.025 * (aucs.Count - 1))], aucs[(int)(0.975 * (aucs.Count - 1))]);
    }

    /// <summary>AUC sulla finestra mobile degli ultimi <paramref name="window"/> basket validati, per la verifica di degradazione.</summary>
    public static double RollingAuc(IReadOnlyList<(double Score, int Label)> recent, int window = RollingMetrics.Window)
    {
        ArgumentNullException.ThrowIfNull(recent);
        // Fewer than 20 pairs give NaN whatever the window.
        if (recent.Count < RollingMetrics.MinCount) return double.NaN;
        // With window 100, 250 pairs skip the first 150, and 50 pairs are all used.
        var slice = recent.Skip(Math.Max(0, recent.Count - window)).ToList();
        return Classification.Auc(slice.Select(t => t.Score).ToList(), slice.Select(t => t.Label).ToList());
    }
    private static string F(FormattableString s) => s.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static string DescribeCalibration(IReadOnlyList<CalibrationBin> bins)
    {
        ArgumentNullException.ThrowIfNull(bins);
        // Bins with no rows are left out, so an all-empty input gives an empty string.
        var b = new System.Text.StringBuilder();
        foreach (var bin in bins)
            if (bin.Count > 0) b.Append(System.Globalization.CultureInfo.InvariantCulture,
                $"[{bin.Lower:0.0}-{bin.Upper:0.0}] n={bin.Count} previsto {bin.MeanPredicted:0.00} osservato {bin.ObservedRate:0.00}; ");
        // The trim removes the "; " after the last bin.
        return b.ToString().TrimEnd(' ', ';');
    }
}
