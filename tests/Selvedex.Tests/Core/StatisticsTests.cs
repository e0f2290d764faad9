/*
 * Checks statistics helpers against known or hand-computed values: the half-life of a
 * mean-reverting series, Sharpe with its probabilistic and deflated forms, drawdown and moments,
 * least-squares fits, a beta quantile and the probability of backtest overfitting on synthetic
 * trials. Random inputs use fixed seeds, so each run sees the same numbers.
 */
using Selvedex.Core.Baskets;
using Selvedex.Core.Ml;
using Selvedex.Core.Statistics;

namespace Selvedex.Tests.Core;

public class StatisticsTests
{
    [Fact]
    public void HalfLifeOfAnAutoregressiveSeriesFollowsItsSlope()
    {
        // s_t = 0.9 s_{t-1} + noise: the fitted slope is near -0.1, so the half life is near ln2 / 0.1.
        var rng = new Random(7);
        var s = new double[2000];
        // Noise is uniform on [-0.5, 0.5), and s[0] stays 0.
        for (int t = 1; t < s.Length; t++) s[t] = 0.9 * s[t - 1] + (rng.NextDouble() - 0.5);
        double hl = BasketMath.HalfLife(s);
        Assert.InRange(hl, 5.5, 8.5);
        // A ramp 0..49 has constant differences, a zero slope against the level, and the half-life
        // comes back NaN.
        Assert.True(double.IsNaN(BasketMath.HalfLife(Enumerable.Range(0, 50).Select(i => (double)i).ToArray())));
    }

    [Fact]
    public void PerformanceFiguresMatchHandComputedValues()
    {
        double[] r = [0.01, -0.02, 0.03, 0.00];
        // mean 0.005, sample std sqrt(0.0013/3)
        Assert.Equal(0.005 / Math.Sqrt(0.0013 / 3), Performance.Sharpe(r), 9);
        Assert.Equal(Performance.Sharpe(r) * Math.Sqrt(252), Performance.Annualise(Performance.Sharpe(r), 252), 9);
        // The peak of 120 falling to 60 is a 50 % drop; the later high of 130 does not undo it.
        Assert.Equal(0.5, Performance.MaxDrawdown([100, 120, 60, 90, 130]), 9);
        Assert.Equal(0, Performance.Skewness([1, 2, 3, 4, 5]), 9);
        // Deviations -2..2 give a fourth moment of 34 / 5 = 6.8 and a population variance of 2, so
        // 6.8 / 2² = 1.7, the non-excess form.
        Assert.Equal(1.7, Performance.Kurtosis([1, 2, 3, 4, 5]), 9);
        // Above its benchmark a Sharpe ratio is more likely than not to be real, below it less.
        Assert.True(Performance.ProbabilisticSharpe(0.2, 0, 250, 0, 3) > 0.99);
        Assert.True(Performance.ProbabilisticSharpe(0.0, 0.1, 250, 0, 3) < 0.5);
        // Many trials deflate the same Sharpe ratio.
        Assert.True(Performance.DeflatedSharpe(0.1, 250, 0, 3, trials: 100, trialVariance: 0.01)
                    < Performance.DeflatedSharpe(0.1, 250, 0, 3, trials: 2, trialVariance: 0.01));
    }

    [Fact]
    public void OlsAndBetaQuantileSolveKnownCases()
    {
        // Points on y = 1 + 2x give intercept a = 1 and slope b = 2.
        Assert.True(Ols.FitLine([0, 1, 2, 3], [1, 3, 5, 7], out double a, out double b));
        Assert.Equal(1, a, 9);
        Assert.Equal(2, b, 9);
        // All x are equal, so no slope exists and FitLine returns false.
        Assert.False(Ols.FitLine([2, 2, 2], [1, 2, 3], out _, out _));
        // Each row is an intercept column then two regressors; y = 1 + 2·x1 + 2·x2 fits all four
        // rows exactly.
        var fit = Ols.Fit([[1, 0, 1], [1, 1, 0], [1, 2, 1], [1, 3, 5]], [3, 3, 7, 17]);
        Assert.NotNull(fit);
        Assert.Equal([1, 2, 2], fit!.Coefficients.Select(c => Math.Round(c, 9)));
        // Beta(1,1) is uniform, so its quantile equals p; Beta(4,4) is symmetric with median 0.5;
        // Beta(2,1) has CDF x², so the 0.25 quantile is 0.5.
        Assert.Equal(0.3, BetaDistribution.Quantile(0.3, 1, 1), 6);
        Assert.Equal(0.5, BetaDistribution.Quantile(0.5, 4, 4), 6);
        Assert.Equal(Math.Sqrt(0.25), BetaDistribution.Quantile(0.25, 2, 1), 6);
    }

    [Fact]
    public void PboIsLowWhenOneTrialDominatesEveryBlock()
    {
        var rng = new Random(3);
        // Trial 0 adds a 0.01 drift to every return over noise of width 0.01, so it ranks first in
        // every block.
        var trials = Enumerable.Range(0, 6).Select(k =>
            Enumerable.Range(0, 400).Select(_ => (k == 0 ? 0.01 : 0) + (rng.NextDouble() - 0.5) * 0.01).ToArray()).ToList();
        var result = Pbo.Compute(trials);
        Assert.True(result.Combinations > 0);
        Assert.True(result.Probability < 0.2);
    }
}
