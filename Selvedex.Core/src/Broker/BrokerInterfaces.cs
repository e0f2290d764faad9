/*
 * Immutable result records for broker calls, where the order and close outcomes derive Pending
 * from their two flags and carry extra details through init-only properties.
 */
using System;

namespace Selvedex.Core.Broker;

public sealed record OrderOutcome(
    bool Filled,
    bool Rejected,
    long OrderId,
    long PositionId,
    double FillRate,
    double Units,
    DateTime TimeUtc,
    double Fees,
    string Status,
    string Error)
{
    public bool Pending => !Filled && !Rejected;

    public double RequestedUnits { get; init; }
    public int StatusId { get; init; }
    public string Source { get; init; } = string.Empty;

    /// <summary>
    /// Both flags are false, so the result always reports Pending; it has zero position, rate,
    /// units and fees, and is stamped with the current UTC time.
    /// </summary>
    public static OrderOutcome Unknown(long orderId, double requestedUnits, string error) =>
        new(false, false, orderId, 0, 0, 0, DateTime.UtcNow, 0, Status: "Unknown", Error: error)
        { RequestedUnits = requestedUnits };
}

public sealed record CloseOutcome(
    bool Closed,
    bool Rejected,
    long OrderId,
    double CloseRate,
    double Units,
    DateTime TimeUtc,
    double RealizedPnl,
    string Error)
{
    public bool Pending => !Closed && !Rejected;

    public long PositionId { get; init; }
    /// <summary>
    /// Unless initialized, these stay NaN, and every comparison with NaN is false, so test them
    /// with double.IsNaN.
    /// </summary>
    public double Proceeds { get; init; } = double.NaN;
    public double ConversionRate { get; init; } = double.NaN;
}

public sealed record CostEstimate(
    double Markup,
    double MarketSpread,
    double TransactionFee,
    double OvernightPerDay,
    double OverWeekend,
    DateTime TimeUtc);
