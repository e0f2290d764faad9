/*
 * One equal-width calibration bucket: its score range, how many scores fell in it, their mean and
 * the observed share of positive labels. Empty buckets carry NaN means.
 */
namespace Selvedex.Core.Ml;

/// <summary>Calibration bucket: predicted mean vs. observed rate over [Lower, Upper).</summary>
public sealed record CalibrationBin(double Lower, double Upper, int Count, double MeanPredicted, double ObservedRate);
