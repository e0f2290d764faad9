/*
 * Flattens a basket strategy configuration into an immutable record of the thresholds in force,
 * taking preset-dependent values from the effective preset and the rest straight from the config.
 * A second record holds one scheduled decision for a date: kind, direction, reason codes,
 * explanation, UTC time, cost gate result and sizing result.
 */
using Selvedex.Core.Baskets;

namespace Selvedex.Engine;

/// <summary>
/// Soglie effettive del preset (solo lettura) — rispecchiano i campi matematici
/// di <c>BasketStrategyConfig</c> per attribuire una data decisione. Niente parametri
/// operatore.
/// </summary>
public sealed record ThresholdsView(
    PresetName Preset,
    double ZIn,
    double ZOut,
    double ZStop,
    double RhoMin,
    double RhoShortMin,
    double HalfLifeMin,
    double HalfLifeMax,
    double TpPips,
    int MaxAdds,
    int MaxHoldingBars,
    double CostMultiple,
    double SpreadMedianMultiple,
    double SpreadAnomalyMultiple,
    double MlMinProbability,
    double EquityStopPct,
    double DailyLossPct,
    int MaxBaskets,
    bool LearningEnabled,
    int BlackoutBeforeMin,
    int BlackoutAfterMin,
    int VolAverageDays,
    double VolScaleMin,
    double VolScaleMax)
{
    /// <summary>
    /// Preset name, ZIn, ZStop, TpPips, MaxAdds and MaxBaskets come from the effective preset and
    /// every other field from cfg. EquityStopPct and DailyLossPct are divided by 100, so 5 becomes
    /// 0.05.
    /// </summary>
    public static ThresholdsView From(BasketStrategyConfig cfg)
    {
        ArgumentNullException.ThrowIfNull(cfg);
        // Effective() is read once, so all preset-derived fields come from the same result.
        var p = cfg.Effective();
        return new ThresholdsView(
            p.Name,
            p.ZIn, cfg.ZOut, p.ZStop,
            cfg.RhoMin, cfg.RhoShortMin, cfg.HalfLifeMinBars, cfg.HalfLifeMaxBars,
            p.TpPips, p.MaxAdds, cfg.MaxHoldingBars,
            cfg.CostMultiple, cfg.SpreadMedianMultiple, cfg.SpreadAnomalyMultiple,
            cfg.MlMinProbability, cfg.EquityStopPct / 100d, cfg.DailyLossPct / 100d,
            p.MaxBaskets, cfg.Learning.Enabled,
            cfg.BlackoutBeforeMin, cfg.BlackoutAfterMin, cfg.VolAverageDays,
            cfg.VolScaleMin, cfg.VolScaleMax);
    }
}

/// <summary>Decisione cron strutturata per una data — campi immutabili e tipizzati.</summary>
public sealed record DecisionView(
    DecisionKind Kind,
    bool BuyCross,
    IReadOnlyList<string> ReasonCodes,
    string Motivazione,
    DateTime AtUtc,
    CostGateResult Cost,
    SizingResult Sizing);
