/*
 * Holds a broker account snapshot that serializes to JSON under the camelCase names in its
 * attributes. It also derives the day's equity change and a comma-separated summary of restriction
 * flags, with the labels in Italian.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Selvedex.Bot.Engine;

/// <summary>
/// Snapshot of the broker account (equity/cash/buying power + day P&amp;L).
/// </summary>
public sealed record AccountRow(
    [property: JsonPropertyName("accountNumber")]          string AccountNumber,
    [property: JsonPropertyName("status")]                 string Status,
    [property: JsonPropertyName("currency")]               string Currency,
    [property: JsonPropertyName("equity")]                 double Equity,
    [property: JsonPropertyName("lastEquity")]             double LastEquity,
    [property: JsonPropertyName("cash")]                   double Cash,
    [property: JsonPropertyName("portfolioValue")]         double PortfolioValue,
    [property: JsonPropertyName("buyingPower")]            double BuyingPower,
    [property: JsonPropertyName("daytradingBuyingPower")]  double DaytradingBuyingPower,
    [property: JsonPropertyName("multiplier")]             double Multiplier,
    [property: JsonPropertyName("daytradeCount")]          int DaytradeCount,
    [property: JsonPropertyName("patternDayTrader")]       bool PatternDayTrader,
    [property: JsonPropertyName("tradingBlocked")]         bool TradingBlocked,
    [property: JsonPropertyName("accountBlocked")]         bool AccountBlocked,
    [property: JsonPropertyName("transfersBlocked")]       bool TransfersBlocked,
    [property: JsonPropertyName("shortingEnabled")]        bool ShortingEnabled,
    [property: JsonPropertyName("updatedUtc")]             DateTime UpdatedUtc)
{
    /// <summary>
    /// Absolute day change in account currency, e.g. Equity 10,500 and LastEquity 10,000 give 500.
    /// </summary>
    public double ChangeToday => Equity - LastEquity;
    /// <summary>
    /// This is a fraction, not a percentage: the same numbers give 500 / 10,000 = 0.05. A zero or
    /// negative LastEquity yields 0 instead of dividing.
    /// </summary>
    public double ChangeTodayPct => LastEquity > 0 ? (Equity - LastEquity) / LastEquity : 0;

    /// <summary>Human-readable account restrictions.</summary>
    public string Restrictions
    {
        get
        {
            List<string> flags = new();
            if (TradingBlocked) flags.Add("trading bloccato");
            if (AccountBlocked) flags.Add("conto bloccato");
            if (TransfersBlocked) flags.Add("trasferimenti bloccati");
            // Added only while equity is under 25,000, so an account marked PDT with 25,000 or
            // more adds no flag.
            if (PatternDayTrader && Equity < 25000) flags.Add("PDT sotto i 25.000");
            // Flags keep the order of the checks above; an empty list returns "nessuna" rather
            // than an empty string.
            return flags.Count == 0 ? "nessuna" : string.Join(", ", flags);
        }
    }
}
