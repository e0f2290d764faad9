using System;
using System.Text.Json.Serialization;

namespace Selvedex.Bot.Engine;

/// <summary>
/// A single NAV (net asset value) datapoint. Timestamps are UTC.
/// </summary>
public sealed record EquityPoint(
    [property: JsonPropertyName("timeUtc")] DateTime TimeUtc,
    [property: JsonPropertyName("equity")]  double Equity);
