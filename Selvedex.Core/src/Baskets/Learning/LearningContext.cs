/*
 * Immutable records carry a model's rolling performance snapshot and per-factor breakdowns, with
 * Empty as a ready default.
 */
using System;
using System.Collections.Generic;

namespace Selvedex.Core.Baskets.Learning;

/// <summary>
/// Record equality compares the lists by reference, not by content.
/// </summary>
public sealed record RollingPerformance(
        int        Count,
        string     PAt,
        double     Auc100,
        double     Auc200,
        double     Auc100Low,
        double     Auc100High,
        double     Brier100,
        double     LogLoss100,
        double     HitRate100,
        double     MeanP100,
        double     LastOutcomes10,
        IReadOnlyList<double>    RecentP,
        IReadOnlyList<int>       RecentLabel,
        IReadOnlyList<AucPoint>  AucHistory,
        IReadOnlyList<Selvedex.Core.Ml.CalibrationBin> Calibration)
{
    /// <summary>
    /// Only value shown for PAt; Empty uses it.
    /// </summary>
    public const string AtEntry = "entry";
    /// <summary>
    /// Scores are NaN rather than zero so that no data reads as unknown, and any threshold
    /// comparison against NaN is false.
    /// </summary>
    public static readonly RollingPerformance Empty = new(
            0, AtEntry, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN,
            double.NaN, double.NaN, double.NaN, double.NaN,
            Array.Empty<double>(), Array.Empty<int>(), Array.Empty<AucPoint>(),
            Array.Empty<Selvedex.Core.Ml.CalibrationBin>());
}

public sealed record FeatureValue(
        int Index, string Name, string Label,
        double Value, double Z, double Contribution);
