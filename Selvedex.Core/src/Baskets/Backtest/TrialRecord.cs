/*
 * Turns one grid-search trial's parameters and its BacktestResult into one semicolon-separated row
 * whose columns follow Header. ToCsv adds the caller's DSR and reason text, and N formats every
 * double.
 */
using System;
using System.Globalization;

namespace Selvedex.Core.Baskets.Backtest;

/// <summary>
/// Singolo trial del grid search: assegna i parametri operativi e misura le metriche true net.
/// </summary>
public sealed record TrialRecord(
    string TrialId,
    PresetName Preset,
    SignalMode SignalMode,
    ExitMode ExitMode,
    AveragingMode Averaging,
    double LotMultiplier,
    double ZIn,
    double ZOut,
    double ZStop,
    double TpPips,
    int Window,
    double RhoMin,
    double CostMultiple,
    bool BasketStop,
    BacktestResult Result)
{
    /// <summary>
    /// Column order must match the argument order in ToCsv; moving a field in only one place shifts
    /// every later column.
    /// </summary>
    public const string Header = "trial_id;preset;signalMode;exitMode;averaging;lot_multiplier;z_in;z_out;z_stop;TP;W;rho_min;cost_multiple;basket_stop;n_baskets;win_rate;pnl_net;sharpe;maxdd;break_even_cost;avg_cost_pips;p1_pnl;p5_pnl;psr;dsr;motivazione";

    public string ToCsv(double dsr, string motivazione)
    {
        BacktestResult result = Result;
        // Semicolons in the reason become commas and newlines become spaces, so the text cannot
        // add columns or rows.
        return string.Join(';',
            TrialId,
            Preset.ToString(),
            SignalMode.ToString(),
            ExitMode.ToString(),
            Averaging.ToString(),
            N(LotMultiplier),
            N(ZIn),
            N(ZOut),
            N(ZStop),
            N(TpPips),
            Window.ToString(CultureInfo.InvariantCulture),
            N(RhoMin),
            N(CostMultiple),
            BasketStop ? "1" : "0",
            result.Count.ToString(CultureInfo.InvariantCulture),
            N(result.WinRate),
            N(result.PnlNet),
            N(result.SharpeAnnual),
            N(result.MaxDrawdown),
            N(result.BreakEvenCostPips),
            N(result.AverageCostPips),
            N(result.PnlPercentile(0.01)),
            N(result.PnlPercentile(0.05)),
            N(result.Psr),
            N(dsr),
            motivazione.Replace(';', ',').Replace('\n', ' ').Replace('\r', ' '));
    }

    /// <summary>
    /// NaN and infinities become an empty cell; finite values use invariant culture with at most
    /// four decimals, so 1.23456 gives "1.2346" and 2.0 gives "2".
    /// </summary>
    private static string N(double v) =>
        !double.IsFinite(v) ? string.Empty : v.ToString("0.####", CultureInfo.InvariantCulture);
}
