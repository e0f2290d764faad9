/*
 * Immutable records hold dashboard snapshots of positions, legs, pending orders and quotes. Only QuoteView
 * computes anything: it derives mid price and spread ratio from its stored fields, and returns NaN
 * whenever an input is missing.
 */
namespace Selvedex.Engine;

/// <summary>One leg of a basket joined with its open position (display-oriented).</summary>
public sealed record LegVenueView(
	double UnrealizedPnl,
	double Fees,
	double CurrentRate,
	double Margin,
	int Leverage);

/// <summary>Open basket position for the dashboard: entry figures, limits and both legs.</summary>
public sealed record PositionView(
	string BasketId,
	bool BuyCross,
	DateTime OpenedUtc,
	int BarsHeld,
	int Adds,
	double EntryZ,
	double LastAddZ,
	double EntryCostPips,
	double TpPips,
	double ZStop,
	int MaxAdds,
	double MaxLossUsd,
	double AccruedFeesUsd,
	double EquityAtEntry,
	string EntryMotivazione,
	int BarsWithBrokenCorrelation,
	int BarsWithSpreadAnomaly,
	LegView A,
	LegView B);

/// <summary>One leg of an open basket marked at its closing price; <see cref="Venue"/> is null
/// when the broker reports none of its positions.</summary>
public sealed record LegView(
	string Leg,
	string Symbol,
	long InstrumentId,
	bool IsBuy,
	double Units,
	double TotalUnits,
	double EntryPrice,
	double EntryFeesUsd,
	double StopLossRate,
	long[] PositionIds,
	double Bid,
	double Ask,
	double Pips,
	double PnlUsd,
	LegVenueView? Venue);

/// <summary>One not-yet-filled order.</summary>
public sealed record PendingView(
	string Leg,
	string BasketId,
	bool BuyCross,
	DateTime DecidedUtc,
	double UnitsA,
	double UnitsB,
	double EntryZ,
	bool HasLegA);

/// <summary>Live quote snapshot (principal leg: quote rate + realtime + spread delta).</summary>
public sealed record QuoteView(
	string Symbol,
	long InstrumentId,
	double Bid,
	double Ask,
	DateTime QuoteUtc,          // venue tick time (UTC)
	DateTime SeenUtc,           // engine clock (UTC)
	bool Realtime,              // requestType RealtimeRate vs CandlesOnly
	double SpreadPips,          // newest spread delta
	double SpreadMedian24hPips, // median over prior 24 h, excluding latest sample
	double AtrPips,             // M1 ATR (session engine), pips
	DateTime LastBarUtc,        // newest closed bar that drove the update
	string QualityIssue,        // non-empty when the pair is excluded from timing/trade
	IReadOnlyList<string> UsedBy, // enabled engines using this symbol
	bool ConversionOnly,        // USD principal: conversion rate only, not traded
	double Pip)
{
	/// <summary>
	/// A quote counts as present only when both sides are positive, so a zero (default) bid or ask
	/// makes Mid and SpreadRatio NaN. SpreadRatio also needs a finite, positive median: 1.5 pips
	/// against a 1.0 median gives 1.5, while a zero median gives NaN rather than dividing.
	/// </summary>
	public bool HasQuote => Bid > 0 && Ask > 0;
	/// <summary>
	/// Arithmetic midpoint, e.g. bid 1.1000 and ask 1.1002 give 1.1001.
	/// </summary>
	public double Mid => HasQuote ? (Bid + Ask) / 2.0 : double.NaN;
	/// <summary>Current spread as a multiple of its 24 h median (NaN until both known).</summary>
	public double SpreadRatio => HasQuote && double.IsFinite(SpreadMedian24hPips) && SpreadMedian24hPips > 0
		? SpreadPips / SpreadMedian24hPips
		: double.NaN;
}
