/*
 * Estimates how often the trial with the best in-sample Sharpe ratio does no better than the
 * median trial out of sample. Each trial's returns are cut at the shortest series and split into
 * equal time blocks. Every half of the blocks serves once as the in-sample set, with the rest out
 * of sample; when there are too many halves, a seeded random sample is used instead. For each
 * split, Sharpe ratios from Performance.Sharpe pick the winner, and its out-of-sample relative
 * rank becomes a logit. The result is the share of non-positive logits, their mean and the number
 * of splits evaluated.
 */
using Selvedex.Core.Statistics;

namespace Selvedex.Core.Ml;

/// <summary>Outcome of a Probability of Backtest Overfitting analysis (López de Prado's CSCV).</summary>
public readonly record struct PboResult(double Probability, double MeanLogit, int Combinations);

/// <summary>
/// Probability of Backtest Overfitting via Combinatorially Symmetric Cross-Validation (CSCV). The
/// return matrix is chopped into S equal blocks along the time axis; for every way of splitting the
/// blocks into halves we see whether the Sharpe-selected in-sample winner still ranks above the
/// median out-of-sample. PBO is the fraction of combinations where it does not — 0.5 ≈ luck.
/// </summary>
public static class Pbo
{
    /// <summary>Compute PBO over per-trial return series (rows = trials, columns aligned in time).</summary>
    public static PboResult Compute(IReadOnlyList<double[]> returnsByTrial, int blocks = 8, int maxCombinations = 2_000, int seed = 42)
    {
        ArgumentNullException.ThrowIfNull(returnsByTrial);
        var trials = returnsByTrial.Count;
        // Ranking needs at least two trials, so fewer returns NaN with zero combinations instead
        // of throwing.
        if (trials < 2)
        {
            return new PboResult(double.NaN, double.NaN, 0);
        }
        var length = returnsByTrial.Min(r => r.Length); // align on the shortest series
        // The block count must be even so both halves are equal, and each block needs at least
        // four observations.
        if (blocks < 2 || blocks % 2 != 0 || length < blocks * 4)
        {
            return new PboResult(double.NaN, double.NaN, 0);
        }
        var total = Choose(blocks, blocks / 2);
        // With the default 8 blocks there are Choose(8,4) = 70 halves, well under 2,000, so all
        // are enumerated. Sampling starts only when the count exceeds maxCombinations.
        IEnumerable<int[]> combos = total <= maxCombinations ? Combos(blocks, blocks / 2) : SampleCombos(blocks, blocks / 2, maxCombinations, seed);
        var blockIndices = new int[blocks][];
        for (var b = 0; b < blocks; b++)
        {
            // Integer division spreads the remainder. Length 100 over 8 blocks gives bounds 0, 12,
            // 25, 37, 50, 62, 75, 87, 100, so each block holds 12 or 13 points and every index is
            // covered once.
            var lo = b * length / blocks;
            var hi = (b + 1) * length / blocks;
            blockIndices[b] = Enumerable.Range(lo, hi - lo).ToArray();
        }
        var evaluated = 0;
        var losses = 0;
        double logitSum = 0;
        foreach (var combo in combos)
        {
            var inSample = new bool[blocks];
            foreach (var b in combo)
            {
                inSample[b] = true;
            }
            var isSharpe = new double[trials];
            var oosSharpe = new double[trials];
            for (var t = 0; t < trials; t++)
            {
                var insRets = new List<double>();
                var oosRets = new List<double>();
                for (var b = 0; b < blocks; b++)
                {
                    foreach (var i in blockIndices[b])
                    {
                        (inSample[b] ? insRets : oosRets).Add(returnsByTrial[t][i]);
                    }
                }
                isSharpe[t] = Performance.Sharpe(insRets);
                oosSharpe[t] = Performance.Sharpe(oosRets);
            }
            var winner = 0;
            for (var t = 1; t < trials; t++)
            {
                // The strict comparison keeps the lowest index among tied in-sample Sharpe ratios.
                if (isSharpe[t] > isSharpe[winner])
                {
                    winner = t;
                }
            }
            var belowWinner = 0;
            for (var t = 0; t < trials; t++)
            {
                if (oosSharpe[t] < oosSharpe[winner])
                {
                    belowWinner++;
                }
            }
            // Counts the trials with strictly lower out-of-sample Sharpe than the winner; adding
            // 0.5 and dividing by the trial count gives a relative rank. Example: 2 of 4 trials
            // below gives 0.625 and a logit of about 0.51, which is not a loss.
            var lambda = (belowWinner + 0.5) / trials;
            // Clamping keeps the logit finite when the rank reaches 0 or 1.
            lambda = Math.Clamp(lambda, 1e-6, 1 - 1e-6);
            var logit = Math.Log(lambda / (1 - lambda));
            evaluated++;
            logitSum += logit;
            // A logit at or below zero means the winner ranked in the lower half out of sample,
            // which counts as an overfitting loss.
            if (logit <= 0)
            {
                losses++;
            }
        }
        return new PboResult((double)losses / evaluated, logitSum / evaluated, evaluated);
    }

    /// <summary>Binomial coefficient with a floating intermediate (exact for the small inputs used here).</summary>
    public static long Choose(int n, int k)
    {
        if (k < 0 || k > n)
        {
            return 0;
        }
        k = Math.Min(k, n - k);
        double result = 1;
        for (var i = 1; i <= k; i++)
        {
            // Multiplying before dividing keeps each partial result an exact binomial. Choose(8,4)
            // steps through 5, 15, 35 and 70, and the final rounding absorbs floating error.
            result = result * (n - k + i) / i;
        }
        return (long)Math.Round(result);
    }

    private static IEnumerable<int[]> Combos(int n, int k)
    {
        var current = new int[k];
        foreach (var combo in Combos(0, 0))
        {
            yield return combo;
        }

        IEnumerable<int[]> Combos(int start, int depth)
        {
            if (depth == k)
            {
                // The shared current array keeps being overwritten as the recursion continues, so
                // each yielded combination must be a copy.
                yield return (int[])current.Clone();
                yield break;
            }
            // The upper bound leaves room for the positions still to fill. For n=4 and k=2 this
            // yields {0,1}, {0,2}, {0,3}, {1,2}, {1,3}, {2,3} in order.
            for (var i = start; i <= n - (k - depth); i++)
            {
                current[depth] = i;
                foreach (var c in Combos(i + 1, depth + 1))
                {
                    yield return c;
                }
            }
        }
    }

    private static IEnumerable<int[]> SampleCombos(int n, int k, int count, int seed)
    {
        var rng = new Random(seed);
        var seen = new HashSet<string>();
        // Attempts are capped at 20 times count, so fewer than count distinct combinations may be
        // returned. The fixed seed makes the sequence repeatable.
        for (var attempt = 0; attempt < count * 20 && seen.Count < count; attempt++)
        {
            // random draw of k distinct block indices, sorted
            var pick = Enumerable.Range(0, n).OrderBy(_ => rng.Next()).Take(k).Order().ToArray();
            // Sorting before joining gives the same set the same string key, so repeat draws are
            // skipped.
            var key = string.Join(',', pick);
            if (seen.Add(key))
            {
                yield return pick;
            }
        }
    }
}
