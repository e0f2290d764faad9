namespace Selvedex.Bot.Engine;

using System.Collections.Generic;

/// <summary>Lifecycle state of the engine.</summary>
public enum BotState
{
    /// <summary>Configuration not validated yet.</summary>
    NotConfigured,
    /// <summary>Configuration validated; ready to start.</summary>
    Ready,
    /// <summary>Connecting and seeding historical bars.</summary>
    Starting,
    /// <summary>Online and evaluating entry/exit signals. Order routing follows the account's Trading status.</summary>
    Running,
    /// <summary>Shutdown in progress.</summary>
    Stopping,
    /// <summary>Stopped cleanly (or after a fatal startup failure).</summary>
    Stopped,
}

/// <summary>One open position row for the dashboard grid.</summary>
public sealed record PositionRow(string Symbol, string Symbol2, int Quantity, string Side, double AvgPrice,
    double Market, double UnrealizedPnl, double Allocation, string Status, string Strategy, DateTime Created);

/// <summary>Per-symbol strategy state for the Strategy tab.</summary>
public sealed record SymbolRow(string Symbol, string Symbol2, string AssetClass, string Session, string Strategy,
    string Indicators, string Gate, string Signal, double Target, double Stop);

/// <summary>One point on the account equity curve.</summary>
public sealed record EquityPoint(DateTime Time, double Value);
/// <summary>Current account snapshot for the dashboard account block (refreshed on demand).</summary>
/// <param name="Status">Alpaca account status (ACTIVE, etc.).</param>
/// <param name="AccountNumber">Legacy account number (e.g. sandbox PA###).</param>
/// <param name="Currency">Reporting currency (USD).</param>
/// <param name="Equity">Total account equity.</param>
/// <param name="Cash">Free cash.</param>
/// <param name="LongMarketValue">Long position market value.</param>
/// <param name="ShortMarketValue">Short position market value (negative for shorts).</param>
/// <param name="BuyingPower">Buying power available.</param>
/// <param name="PatternDayTrader">Whether account is PDT.</param>
public sealed record AccountRow(string Status, string AccountNumber, string Currency, double Equity, double Cash, double LongMarketValue, double ShortMarketValue, double BuyingPower, bool PatternDayTrader);
/// <summary>One account order in the curated dashboard history (most recent first after sort).</summary>
/// <param name="Id">Broker order id.</param>
/// <param name="SubmittedAt">Broker submit timestamp (UTC).</param>
/// <param name="Symbol">Traded symbol.</param>
/// <param name="Class">Asset class (us_equity, crypto, …).</param>
/// <param name="Side">Buy or Sell.</param>
/// <param name="OrderType">Market, Limit, etc.</param>
/// <param name="Quantity">Ordered quantity (fractional for crypto).</param>
/// <param name="FilledQuantity">Filled quantity so far.</param>
/// <param name="LimitPrice">Limit price (0 if none).</param>
/// <param name="Status">open, filled, cancelled, rejected, …</param>
public sealed record OrderRow(
    string Id,
    DateTime SubmittedAt,
    string Symbol,
    string Class,
    string Side,
    string OrderType,
    double Quantity,
    double FilledQuantity,
    double LimitPrice,
    string Status);

/// <summary>One direct broker position record (Market value + Unrealized P/L), sourced from the Alpaca positions endpoint.</summary>
public sealed record PriceSeriesRow(string Symbol, string Class, double MarketValue, double UnrealizedPnl);

/// <summary>One engine event log line.</summary>
public sealed record EventRow(DateTime Time, string Level, string Message);
