/*
 * Decides whether a two-leg basket trade's take-profit covers its costs. Evaluate expresses leg B
 * costs in leg A pips and sums spreads, markups, commission and overnight carry. It then derives
 * the break-even win rate. It rejects a missing spread, a leg spread too wide against its 24 h
 * median, or a TP below the required cost multiple, checked in that order.
 */
namespace Selvedex.Core.Baskets;

internal static class PresetExtensions
{
    /// <summary>
    /// Clamps a negative zOut to 0; the preset argument is not read.
    /// </summary>
    public static double ZOutOrZero(this BasketPreset preset, double zOut) => Math.Max(0, zOut);
}

/// <summary>Esito del cancello di costo.</summary>
public sealed record CostGateResult(
    bool Passed,
    double CostPips,
    double SpreadPipsA,
    double SpreadPipsB,
    double MarkupPipsA,
    double MarkupPipsB,
    double OvernightPips,
    double BreakEvenWinRate,
    string Reason);

/// <summary>
/// Cancello di costo: lo spread di ciascuna gamba va confrontato con la sua mediana delle 24 h, e il costo
/// complessivo del basket (spread e markup delle due gambe, commissione, overnight) va confrontato con il TP.
/// Il markup si aggiunge SOPRA lo spread.
/// </summary>
public static class CostGate
{
    public static CostGateResult Evaluate(
        double spreadPipsA, double spreadPipsB,
        double pipValueA, double pipValueB,
        double markupPipsA, double markupPipsB,
        double commissionPipsA,
        double overnightPipsPerDayPerLeg, double maxHoldingDays,
        double tpPips, double stopDistancePips,
        double costMultiple,
        double medianSpreadPipsA, double medianSpreadPipsB, double medianMultiple)
    {
        if (!double.IsFinite(spreadPipsA) || !double.IsFinite(spreadPipsB)
            || spreadPipsA < 0 || spreadPipsB < 0)
            return new CostGateResult(false, double.NaN, spreadPipsA, spreadPipsB, markupPipsA, markupPipsB, 0,
                double.NaN, "spread non disponibile");

        // Scales leg B pips into leg A pips, so pip values 10 and 8 give a ratio of 0.8. The ratio
        // is 1.0 when either pip value is not positive.
        double ratio = pipValueA > 0 && pipValueB > 0 ? pipValueB / pipValueA : 1.0;
        // Carry counts both legs, with B scaled: 0.5 pips a day over 2 days with ratio 0.8 gives
        // 0.5×2×1.8 = 1.8.
        double overnight = overnightPipsPerDayPerLeg * maxHoldingDays * (1 + ratio);
        double cost = spreadPipsA + spreadPipsB * ratio
                    + markupPipsA + markupPipsB * ratio
                    + commissionPipsA + overnight;

        double profitAfter = tpPips - cost;
        double lossAfter = stopDistancePips + cost;
        // The win rate needed to break even: TP 20, stop 30 and cost 5 give 35/(15+35) = 0.70. It
        // is 1.0 when the cost eats the whole TP.
        double bep = profitAfter > 0 ? lossAfter / (profitAfter + lossAfter) : 1.0;

        // Cost and break-even are computed before this check, so rejections still report them. A
        // NaN or non-positive median skips the check.
        if (double.IsFinite(medianSpreadPipsA) && medianSpreadPipsA > 0
            && spreadPipsA > medianMultiple * medianSpreadPipsA)
            return new CostGateResult(false, cost, spreadPipsA, spreadPipsB, markupPipsA, markupPipsB, overnight, bep,
                F($"spread di A {spreadPipsA:F1} pip oltre {medianMultiple:F1}× la mediana 24 h ({medianSpreadPipsA:F1})"));
        if (double.IsFinite(medianSpreadPipsB) && medianSpreadPipsB > 0
            && spreadPipsB > medianMultiple * medianSpreadPipsB)
            return new CostGateResult(false, cost, spreadPipsA, spreadPipsB, markupPipsA, markupPipsB, overnight, bep,
                F($"spread di B {spreadPipsB:F1} pip oltre {medianMultiple:F1}× la mediana 24 h ({medianSpreadPipsB:F1})"));

        if (tpPips < costMultiple * cost)
            return new CostGateResult(false, cost, spreadPipsA, spreadPipsB, markupPipsA, markupPipsB, overnight, bep,
                F($"TP {tpPips:F1} pip sotto {costMultiple:F1}× il costo {cost:F1} pip (break-even {bep:P0})"));

        return new CostGateResult(true, cost, spreadPipsA, spreadPipsB, markupPipsA, markupPipsB, overnight, bep,
            F($"costo {cost:F1} pip, TP {tpPips:F1} = {tpPips / Math.Max(1e-9, cost):F1}× il costo, break-even {bep:P0}"));
    }

    /// <summary>
    /// Invariant culture keeps the decimal point fixed whatever the machine locale.
    /// </summary>
    private static string F(FormattableString s) => s.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
