/*
 * Holds the result of sizing a two-leg position: units, USD notionals, loss at the stop, leverage
 * and margin, plus the limit that decided the size.
 */
namespace Selvedex.Core.Baskets;

/// <summary>Dimensionamento di una coppia, relativo ai limiti di rischio.</summary>
public sealed record SizingResult(bool Ok, double UnitsA, double UnitsB,
                                  double NotionalUsdA, double NotionalUsdB,
                                  double LossAtStopUsd, double EffectiveLeverage, string Reason)
{
    /// <summary>Vincolo che ha determinato il dimensionamento (per difetto il rischio).</summary>
    public string Bound { get; init; } = "risk";

    public double MarginUsd { get; init; }

    /// <summary>
    /// A failure has zero size and an empty Bound unless a bound is given.
    /// </summary>
    public static SizingResult Fail(string reason, string bound = "") =>
        new(false, 0, 0, 0, 0, 0, 0, reason) { Bound = bound };
}
