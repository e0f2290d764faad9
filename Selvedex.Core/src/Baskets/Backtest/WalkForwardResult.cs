using System;
using System.Collections.Generic;

namespace Selvedex.Core.Baskets.Backtest;

/// <summary>
/// Risultato complessivo del walk-forward: scelte settimanali dei parametri, rendimenti giornalieri
/// e metriche aggregate (Sharpe annualizzato, max drawdown, PSR).
/// </summary>
public sealed record WalkForwardResult(
    IReadOnlyList<(DateTime WeekStartUtc, string SelectedParamsKey, double InSampleScore, double OosLogReturn)> Choices,
    double[] DailyReturns,
    double SharpeAnnual,
    double MaxDrawdown,
    double Psr);
