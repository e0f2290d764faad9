/*
 * Turns equity and a risk percentage into unit counts for the two legs of a pair basket, or into a
 * failed SizingResult carrying a reason. Inputs are validated first. A USD budget net of costs is
 * then split so that both legs carry equal ATR risk in USD. Both legs are shrunk by one common
 * factor for leverage, total margin and per-leg unit caps, in that order. A leg that is still
 * under the broker minimum rejects the basket.
 */
using System.Globalization;

namespace Selvedex.Core.Baskets;

/// <summary>
/// Dimensionamento delle due gambe di un basket sull'equity corrente.
/// </summary>
/// <remarks>
/// Il budget di rischio in USD è <c>equity × rischio% / 100 × scala</c>, con la
/// scala limitata a <c>[0, 1]</c>, al netto dei costi stimati. Le unità vengono poi
/// ridotte, nell'ordine, dai vincoli di leva effettiva, margine complessivo e
/// tetto di unità per gamba. Se una gamba resta sotto l'esposizione minima del
/// broker il basket non apre.
/// </remarks>
public static class VolParitySizing
{
    /// <summary>
    /// Dimensiona le due gambe di un basket.
    /// </summary>
    /// <param name="equity">Patrimonio netto corrente.</param>
    /// <param name="riskPerBasketPct">Budget di rischio per basket, in percentuale (es. 0.25).</param>
    /// <param name="entryZ">Z-score di ingresso (segno incluso).</param>
    /// <param name="zStop">Soglia assoluta dello stop in unità di z.</param>
    /// <param name="sigmaX">Deviazione standard del valore stazionario del cross (lo spread in log), come frazione, non in percentuale.</param>
    /// <param name="atrPipsA">ATR di A in pip.</param>
    /// <param name="atrPipsB">ATR di B in pip.</param>
    /// <param name="pipValueUsdPerUnitA">Valore in USD di un pip per unità di A.</param>
    /// <param name="pipValueUsdPerUnitB">Valore in USD di un pip per unità di B.</param>
    /// <param name="priceA">Prezzo della gamba A nella valuta di cotazione.</param>
    /// <param name="priceB">Prezzo della gamba B nella valuta di cotazione.</param>
    /// <param name="usdPerQuoteA">Quota USD di una unità della valuta di cotazione di A.</param>
    /// <param name="usdPerQuoteB">Quota USD di una unità della valuta di cotazione di B.</param>
    /// <param name="costUsd">Costi attesi del basket in USD, sottratti dal budget di rischio.</param>
    /// <param name="minExposureUsd">Esposizione minima in USD per gamba imposta dal broker.</param>
    /// <param name="maxUnitsA">Tetto di unità della gamba A (0 = nessuno).</param>
    /// <param name="maxUnitsB">Tetto di unità della gamba B (0 = nessuno).</param>
    /// <param name="maxEffectiveLeverage">Leva effettiva ammessa sull'equity.</param>
    /// <param name="scale">
    /// Fattore moltiplicativo del budget di rischio, limitato a <c>[0, 1]</c>.
    /// </param>
    /// <param name="maxMarginUsd">
    /// Margine complessivo massimo ammissibile per il basket, in USD: la somma dei
    /// margini delle due gambe. Infinito (default) disattiva il vincolo. Se la
    /// soglia lascia una gamba sotto l'esposizione minima del broker, il basket non
    /// apre.
    /// </param>
    /// <param name="leverageA">Leva della gamba A (valori sotto 1 valgono 1).</param>
    /// <param name="leverageB">Leva della gamba B (valori sotto 1 valgono 1).</param>
    public static SizingResult Compute(
        double equity,
        double riskPerBasketPct,
        double entryZ,
        double zStop,
        double sigmaX,
        double atrPipsA,
        double atrPipsB,
        double pipValueUsdPerUnitA,
        double pipValueUsdPerUnitB,
        double priceA,
        double priceB,
        double usdPerQuoteA,
        double usdPerQuoteB,
        double costUsd,
        double minExposureUsd,
        double maxUnitsA,
        double maxUnitsB,
        double maxEffectiveLeverage,
        double scale = 1.0,
        double maxMarginUsd = double.PositiveInfinity,
        int leverageA = 1,
        int leverageB = 1)
    {
        if (equity <= 0)
        {
            return SizingResult.Fail("equity non positiva");
        }

        // The negated test also rejects NaN, because NaN > 0 is false. sigmaX later divides the
        // budget, so zero must not get through.
        if (!(sigmaX > 0) || !double.IsFinite(sigmaX))
        {
            return SizingResult.Fail("deviazione standard del cross non disponibile");
        }

        // NaN, zero, negative or infinite ATRs fail here; perBUsd later becomes a divisor in the
        // leg ratio.
        if (!(atrPipsA > 0) || !(atrPipsB > 0) || !double.IsFinite(atrPipsA) || !double.IsFinite(atrPipsB))
        {
            return SizingResult.Fail("ATR non disponibile su una gamba");
        }

        if (pipValueUsdPerUnitA <= 0 || pipValueUsdPerUnitB <= 0 || priceA <= 0 || priceB <= 0)
        {
            return SizingResult.Fail("valore del pip o prezzo non disponibile");
        }

        // Taking the absolute entry makes long and short entries symmetric. Example: entry -2.5
        // against stop 3.0 leaves 0.5, while entry +3.2 gives -0.2 and fails, as does an entry
        // exactly on the stop.
        double deltaZ = zStop - Math.Abs(entryZ);
        if (deltaZ <= 0)
        {
            return SizingResult.Fail(string.Create(CultureInfo.InvariantCulture,
                $"z di entrata {entryZ:+0.00;-0.00} già oltre lo stop {zStop:0.00}"));
        }

        // Budget di rischio in USD, al netto dei costi stimati.
        double riskBudget = equity * riskPerBasketPct / 100.0 * Math.Clamp(scale, 0.0, 1.0);
        // Negative costs are floored at zero, so they never enlarge the budget, and a clamped
        // scale of 0 leaves nothing and fails here. Example: 10000 equity at 0.25 % gives 25 USD,
        // and 5 USD of costs leave 20.
        double effectiveRisk = riskBudget - Math.Max(0.0, costUsd);
        if (effectiveRisk <= 0)
        {
            return SizingResult.Fail(string.Create(CultureInfo.InvariantCulture,
                $"il rischio consentito ({riskBudget:F2} USD) non copre i costi stimati ({costUsd:F2} USD)"));
        }

        // Soglia di margine prima di qualunque allocazione.
        if (double.IsFinite(maxMarginUsd) && maxMarginUsd <= 0)
        {
            // Only a finite cap of zero or less rejects here. The infinite default, and NaN, fail
            // IsFinite, so they also skip the later margin shrink.
            return SizingResult.Fail("nessun margine disponibile per un nuovo basket",
                bound: "margin");
        }

        // Rischio svolto per coppia di unità: deltaZ * sigmaX (frazione), ogni
        // unità di A vale atrPipsA * pipValueUsdPerUnitA USD di movimento avverso.
        double deviationUsd = deltaZ * sigmaX;
        // Example: Δz 1.0 and σ 0.5 give a deviation of 0.5, so 20 / 0.5 = 40.
        double riskPerPairUsd = effectiveRisk / deviationUsd;

        // USD move of one unit over one ATR, per leg; these set only the B/A proportion, not the
        // size. ATRs of 10 and 20 pips at equal pip value give ratioB 0.5.
        double perAUsd = atrPipsA * pipValueUsdPerUnitA;
        double perBUsd = atrPipsB * pipValueUsdPerUnitB;

        // Rapporto rischio-neutrale b = (unità di B) / (unità di A).
        double ratioB = perAUsd / perBUsd;

        // Esposizione nozionale per unità di A (nella valuta di cotazione) e
        // conversione in USD.
        double notionalPerA = priceA * usdPerQuoteA + priceB * usdPerQuoteB * ratioB;

        // The factor 2 makes gross notional twice riskPerPairUsd, so the mean leg notional times
        // the deviation equals effectiveRisk. Example: notionalPerA 1.1 + 0.8 × 0.5 = 1.5 gives 80
        // / 1.5 ≈ 53.33 units of A and 26.67 of B.
        double unitsA = 2.0 * riskPerPairUsd / notionalPerA;
        double unitsB = unitsA * ratioB;

        double notionalA = unitsA * (priceA * usdPerQuoteA);
        double notionalB = unitsB * (priceB * usdPerQuoteB);

        // Every constraint scales units and notionals together, which keeps the B/A ratio. Each
        // branch calls this only when its limit is exceeded, so the factors are below 1.
        void ShrinkBy(double factor)
        {
            unitsA *= factor;
            unitsB *= factor;
            notionalA *= factor;
            notionalB *= factor;
        }

        // A leverage below 1, including 0 or a negative value, counts as 1.
        double Margin(double nA, double nB) =>
            nA / Math.Max(1, leverageA) + nB / Math.Max(1, leverageB);

        double grossNotional = notionalA + notionalB;
        double effectiveLeverage = grossNotional / equity;
        // Each shrink overwrites this, so it names the last constraint applied, or risk if none
        // was.
        string bound = "risk";

        // Example: 80 USD gross on 10000 equity is leverage 0.008. Above the limit, the factor
        // brings leverage exactly onto it.
        if (effectiveLeverage > maxEffectiveLeverage)
        {
            ShrinkBy(maxEffectiveLeverage / effectiveLeverage);
            bound = "leverage";
        }

        // Soglia sul margine complessivo. Nozionale e margine si riducono insieme
        // perché il margine è nozionale diviso per leva.
        double marginUsd = Margin(notionalA, notionalB);
        // Margin is linear in notional, so after this shrink it equals the cap exactly. It is
        // measured after the leverage shrink, so the two reductions compound.
        if (double.IsFinite(maxMarginUsd) && marginUsd > maxMarginUsd)
        {
            ShrinkBy(maxMarginUsd / marginUsd);
            bound = "margin";
        }

        // A cap of 0 or below means no cap. A is checked before B, and a later B shrink only
        // lowers A further, so A stays within its cap.
        if (maxUnitsA > 0 && unitsA > maxUnitsA)
        {
            ShrinkBy(maxUnitsA / unitsA);
            bound = "units";
        }

        if (maxUnitsB > 0 && unitsB > maxUnitsB)
        {
            ShrinkBy(maxUnitsB / unitsB);
            bound = "units";
        }

        // Checked on unrounded notionals. The margin wording is used only when margin was the last
        // constraint; a unit cap applied after it switches to the generic message.
        if (notionalA < minExposureUsd || notionalB < minExposureUsd)
        {
            // Mai sotto la soglia: né riportare a zero né forzare verso l'alto,
            // perché in entrambi i casi si sforerebbe una soglia imposta.
            return bound == "margin"
                ? SizingResult.Fail(string.Create(CultureInfo.InvariantCulture,
                    $"il margine consentito ({maxMarginUsd:F0} USD) non copre l'esposizione minima del broker ({minExposureUsd:F0} USD) su entrambe le gambe: A {notionalA:F0}, B {notionalB:F0}"),
                    bound: "min_exposure")
                : SizingResult.Fail(string.Create(CultureInfo.InvariantCulture,
                    $"una gamba scende sotto l'esposizione minima del broker ({minExposureUsd:F0} USD): A {notionalA:F0}, B {notionalB:F0}; il rischio per basket è troppo piccolo per questo conto"),
                    bound: "min_exposure");
        }

        // Arrotondamento delle unità a 2 decimali; i nozionali restano quelli calcolati.
        unitsA = Math.Round(unitsA, 2);
        unitsB = Math.Round(unitsB, 2);

        // With no shrink this equals riskBudget: half the gross notional times the deviation is
        // effectiveRisk, plus the floored cost (20 + 5 = 25 in the example). Shrinks reduce only
        // the risk part.
        double grossPairPnlAtStop = ((notionalA + notionalB) / 2.0) * deviationUsd + Math.Max(0.0, costUsd);
        // Recomputed because the values taken before the shrinks are stale.
        grossNotional = notionalA + notionalB;
        effectiveLeverage = grossNotional / equity;
        marginUsd = Margin(notionalA, notionalB);

        return new SizingResult(
            Ok: true,
            UnitsA: unitsA,
            UnitsB: unitsB,
            NotionalUsdA: notionalA,
            NotionalUsdB: notionalB,
            LossAtStopUsd: grossPairPnlAtStop,
            EffectiveLeverage: effectiveLeverage,
            Reason: string.Create(CultureInfo.InvariantCulture,
                $"rischio {riskBudget:F2} USD ({riskPerBasketPct:0.##} % × scala {scale:0.00}), Δz {deltaZ:0.00} × σ_X {sigmaX:0.0000} = {deviationUsd:0.0000}; A {unitsA:0.##} unità ({notionalA:F0} USD), B {unitsB:0.##} unità ({notionalB:F0} USD), leva effettiva {effectiveLeverage:0.0}, margine {marginUsd:F0} USD, vincolo {bound}"))
        { Bound = bound, MarginUsd = marginUsd };
    }
}
