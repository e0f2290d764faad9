/*
 * Positional records pair each broker position with its symbol and owner, grouped under one
 * reading.
 */
using Selvedex.Core.Baskets.History;
using Selvedex.Core.Broker;

namespace Selvedex.Engine.Baskets;

public sealed record OpenPositionRow(
    BrokerPosition Position,
    string Symbol,
    PositionOwner Owner);

/// <summary>
/// Record equality compares Rows by reference, so two readings holding equal rows in separate lists
/// are unequal.
/// </summary>
public sealed record OpenPositionsReading(
    DateTime AsOfUtc,
    string Source,
    string? Problem,
    IReadOnlyList<OpenPositionRow> Rows);
