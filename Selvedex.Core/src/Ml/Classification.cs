/*
 * Scores binary classifier outputs against 0/1 labels and returns rank-based AUC, mean log-loss,
 * Brier score, equal-width calibration buckets and a fixed-format summary string. Every metric
 * pairs scores and labels by index, up to the shorter list. It drops entries whose score is NaN or
 * infinite and treats any label other than 1 as negative. The methods share no state and can be
 * called in any order.
 */
using System.Globalization;

namespace Selvedex.Core.Ml;

/// <summary>Classification quality metrics: AUROC, log-loss, Brier, calibration.</summary>
public static class Classification
{
    /// <summary>Area under ROC via the rank (Mann-Whitney U) formulation; NaN when a class is missing.</summary>
    public static double Auc(IReadOnlyList<double> scores, IReadOnlyList<int> labels)
    {
        ArgumentNullException.ThrowIfNull(scores);
        ArgumentNullException.ThrowIfNull(labels);
        var n = Math.Min(scores.Count, labels.Count);
        // Only finite scores are ranked. Sorting indices rather than values keeps each rank tied
        // to its label's position.
        var idx = Enumerable.Range(0, n).Where(i => double.IsFinite(scores[i])).OrderBy(i => scores[i]).ToArray();
        if (idx.Length == 0)
        {
            return double.NaN;
        }
        var ranks = new double[n];
        for (var i = 0; i < idx.Length;)
        {
            var j = i;
            // Extends j over a run of equal scores so the whole run shares one averaged rank; two
            // ties at sorted positions 1 and 2 both get rank 2.5.
            while (j + 1 < idx.Length && scores[idx[j + 1]] == scores[idx[i]])
            {
                j++;
            }
            var avg = (i + j) / 2.0 + 1.0; // ranks are 1-based; ties share the mean rank
            for (var k = i; k <= j; k++)
            {
                ranks[idx[k]] = avg;
            }
            i = j + 1;
        }
        long pos = 0, neg = 0;
        double sum = 0;
        foreach (var i in idx)
        {
            if (labels[i] == 1)
            {
                pos++;
                sum += ranks[i];
            }
            else
            {
                neg++;
            }
        }
        // Subtracting pos(pos+1)/2 turns the positive rank sum into the Mann-Whitney U count of
        // positive-over-negative pairs, with ties counting half. Example: scores 0.2, 0.5, 0.5,
        // 0.9 with labels 0, 1, 0, 1 give ranks 1, 2.5, 2.5, 4. The positive rank sum is 6.5, so U
        // = 6.5 − 3 = 3.5 and AUC = 3.5 / 4 = 0.875.
        return pos == 0 || neg == 0 ? double.NaN : (sum - pos * (pos + 1) / 2.0) / (pos * (double)neg);
    }

    /// <summary>Mean binary log-loss (clipped probabilities); NaN without finite scores.</summary>
    public static double LogLoss(IReadOnlyList<double> scores, IReadOnlyList<int> labels)
    {
        ArgumentNullException.ThrowIfNull(scores);
        ArgumentNullException.ThrowIfNull(labels);
        var n = Math.Min(scores.Count, labels.Count);
        double sum = 0;
        var count = 0;
        for (var i = 0; i < n; i++)
        {
            if (!double.IsFinite(scores[i]))
            {
                continue;
            }
            // Clamping keeps the log finite: a score of 0 on a positive label costs about 13.8
            // instead of infinity.
            var p = Math.Clamp(scores[i], 1e-6, 1 - 1e-6);
            sum -= labels[i] == 1 ? Math.Log(p) : Math.Log(1 - p);
            count++;
        }
        return count <= 0 ? double.NaN : sum / count;
    }

    /// <summary>Mean squared error between probabilities and labels.</summary>
    public static double Brier(IReadOnlyList<double> scores, IReadOnlyList<int> labels)
    {
        ArgumentNullException.ThrowIfNull(scores);
        ArgumentNullException.ThrowIfNull(labels);
        var n = Math.Min(scores.Count, labels.Count);
        double sum = 0;
        var count = 0;
        for (var i = 0; i < n; i++)
        {
            if (!double.IsFinite(scores[i]))
            {
                continue;
            }
            // Scores are not clamped here, so values outside 0..1 add their full squared distance.
            var d = scores[i] - (labels[i] == 1 ? 1 : 0);
            sum += d * d;
            count++;
        }
        return count <= 0 ? double.NaN : sum / count;
    }

    /// <summary>Equal-width calibration bins: predicted mean vs. observed rate per bucket.</summary>
    public static List<CalibrationBin> Calibration(IReadOnlyList<double> scores, IReadOnlyList<int> labels, int bins = 10)
    {
        ArgumentNullException.ThrowIfNull(scores);
        ArgumentNullException.ThrowIfNull(labels);
        var n = Math.Min(scores.Count, labels.Count);
        var counts = new int[bins];
        var sumP = new double[bins];
        var sumY = new double[bins];
        for (var i = 0; i < n; i++)
        {
            if (!double.IsFinite(scores[i]))
            {
                continue;
            }
            // Truncation picks the bucket, so 0.37 × 10 lands in bin 3. A score of exactly 1.0 and
            // any negative score are pulled into the last and first bins.
            var bin = Math.Clamp((int)(scores[i] * bins), 0, bins - 1);
            counts[bin]++;
            sumP[bin] += scores[i];
            sumY[bin] += labels[i] == 1 ? 1 : 0;
        }
        var result = new List<CalibrationBin>(bins);
        for (var b = 0; b < bins; b++)
        {
            // Empty buckets are still listed, with NaN means, so the result always holds one entry
            // per bin in ascending order.
            result.Add(new CalibrationBin((double)b / bins, (double)(b + 1) / bins, counts[b],
                counts[b] > 0 ? sumP[b] / counts[b] : double.NaN,
                counts[b] > 0 ? sumY[b] / counts[b] : double.NaN));
        }
        return result;
    }

    /// <summary>One-line summary for status displays.</summary>
    public static string Describe(double auc, double logLoss, double brier) =>
        $"AUC {auc.ToString("F4", CultureInfo.InvariantCulture)}, logloss {logLoss.ToString("F4", CultureInfo.InvariantCulture)}, Brier {brier.ToString("F4", CultureInfo.InvariantCulture)}";
}
