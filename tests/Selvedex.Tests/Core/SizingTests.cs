/*
 * Checks volatility-parity basket sizing against a fixed account, cost gate pass and fail cases,
 * and the risk engine's intraday drawdown halt. A helper fixes every sizing input but four, so
 * each test varies one limit and reads which bound decided the size.
 */
using Selvedex.Core.Baskets;
using Selvedex.Core.Risk;

namespace Selvedex.Tests.Core;

public class SizingTests
{
    /// <summary>
    /// Baseline: 10,000 equity at 0.25 % risk is a 25 USD budget, and leg B's ATR is twice leg A's.
    /// </summary>
    private static SizingResult Size(double entryZ = 2.0, double maxLeverage = 30, double maxUnitsA = 0, double minExposure = 0) =>
        VolParitySizing.Compute(equity: 10_000, riskPerBasketPct: 0.25, entryZ: entryZ, zStop: 3.0, sigmaX: 0.5,
            atrPipsA: 10, atrPipsB: 20, pipValueUsdPerUnitA: 1, pipValueUsdPerUnitB: 1, priceA: 1.1, priceB: 0.8,
            usdPerQuoteA: 1, usdPerQuoteB: 1, costUsd: 5, minExposureUsd: minExposure, maxUnitsA: maxUnitsA, maxUnitsB: 0,
            maxEffectiveLeverage: maxLeverage);

    [Fact]
    public void RiskBudgetSizesTheLegsInAtrProportion()
    {
        // 25 USD of risk less 5 of costs, over Δz 1 × σ 0.5: 53.33 units of A and half as many of B.
        var r = Size();
        Assert.True(r.Ok);
        Assert.Equal("risk", r.Bound);
        Assert.Equal(53.33, r.UnitsA);
        Assert.Equal(26.67, r.UnitsB);
        // The loss at the stop includes the 5 USD of costs, landing on the full 25 USD budget.
        Assert.Equal(25, r.LossAtStopUsd, 6);
    }

    [Fact]
    public void LimitsShrinkOrRefuseTheBasket()
    {
        // With an entry z of -3.2, already beyond the 3.0 stop in size, the basket is refused.
        Assert.False(Size(entryZ: -3.2).Ok);
        var capped = Size(maxUnitsA: 10);
        Assert.Equal("units", capped.Bound);
        // A units cap of 10 on A; B keeps the ATR ratio at half, 5.
        Assert.Equal(10, capped.UnitsA);
        Assert.Equal(5, capped.UnitsB);
        Assert.Equal("leverage", Size(maxLeverage: 0.001).Bound);
        // 53.33 units at 1.1 plus 26.67 at 0.8 make about 80 USD of notional, far below the 1000
        // USD minimum.
        var tooSmall = Size(minExposure: 1000);
        Assert.False(tooSmall.Ok);
        Assert.Equal("min_exposure", tooSmall.Bound);
    }

    [Fact]
    public void CostGateRejectsWideSpreadsAndThinTargets()
    {
        CostGateResult Gate(double spreadA, double tp) => CostGate.Evaluate(spreadA, 1, 10, 8, 0, 0, 0, 0.5, 2, tp, 30, 2, 1, 1, 3);
        var ok = Gate(1, 20);
        Assert.True(ok.Passed);
        // spreads 1 + 0.8, carry 0.5 × 2 × 1.8
        Assert.Equal(3.6, ok.CostPips, 9);
        Assert.False(Gate(4, 20).Passed);
        Assert.False(Gate(1, 5).Passed);
    }

    [Fact]
    public void ADrawdownFromTheDaysPeakHaltsTrading()
    {
        // Up 5 %, then 3.3 % down from that peak while still 1.5 % up on the day: the default 3 % floor.
        var risk = new RiskEngine(new RiskLimits());
        risk.StartSession(100_000, new DateOnly(2026, 3, 2));
        // The rise to 105,000 sets the day's peak without halting.
        Assert.False(risk.UpdateEquity(105_000));
        // True from UpdateEquity signals the halt, which IsHalted then confirms.
        Assert.True(risk.UpdateEquity(101_500));
        Assert.True(risk.IsHalted);
    }
}
