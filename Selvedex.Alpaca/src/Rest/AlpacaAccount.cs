/*
 * Builds an account snapshot from a JSON object by reading each snake_case property through
 * JsonRead helpers. It also derives a single trading-eligibility flag from the status and the
 * block flags. Monetary fields are read as decimal rather than double.
 */
using System;
using System.Text.Json;
using Selvedex.Alpaca.Internal;

namespace Selvedex.Alpaca.Rest;

/// <summary>
/// Alpaca account snapshot returned by GET /v2/account.
/// </summary>
public sealed record AlpacaAccount(
    string Id,
    string AccountNumber,
    string Status,
    string Currency,
    decimal Cash,
    decimal Equity,
    decimal LastEquity,
    decimal BuyingPower,
    decimal DaytradingBuyingPower,
    decimal PortfolioValue,
    decimal Multiplier,
    int DaytradeCount,
    bool PatternDayTrader,
    bool TradingBlocked,
    bool AccountBlocked,
    bool TransfersBlocked,
    bool TradeSuspendedByUser,
    bool ShortingEnabled)
{
    /// <summary>
    /// True only when all three of TradingBlocked, AccountBlocked and TradeSuspendedByUser are
    /// false and Status equals "ACTIVE" ignoring case. For example, status "active" with none of
    /// those flags set gives true. TransfersBlocked, PatternDayTrader and ShortingEnabled do not
    /// affect the result.
    /// </summary>
    public bool CanTrade =>
        !TradingBlocked && !AccountBlocked && !TradeSuspendedByUser &&
        string.Equals(Status, "ACTIVE", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Each record parameter comes from the JSON property of the matching snake_case name.
    /// Multiplier alone passes an extra argument, 1m, to JsonRead.Decimal.
    /// </summary>
    public static AlpacaAccount FromJson(JsonElement e) => new(
        Id: JsonRead.StringOrEmpty(e, "id"),
        AccountNumber: JsonRead.StringOrEmpty(e, "account_number"),
        Status: JsonRead.StringOrEmpty(e, "status"),
        Currency: JsonRead.StringOrEmpty(e, "currency"),
        Cash: JsonRead.Decimal(e, "cash"),
        Equity: JsonRead.Decimal(e, "equity"),
        LastEquity: JsonRead.Decimal(e, "last_equity"),
        BuyingPower: JsonRead.Decimal(e, "buying_power"),
        DaytradingBuyingPower: JsonRead.Decimal(e, "daytrading_buying_power"),
        PortfolioValue: JsonRead.Decimal(e, "portfolio_value"),
        Multiplier: JsonRead.Decimal(e, "multiplier", 1m),
        DaytradeCount: JsonRead.Int32(e, "daytrade_count"),
        PatternDayTrader: JsonRead.Bool(e, "pattern_day_trader"),
        TradingBlocked: JsonRead.Bool(e, "trading_blocked"),
        AccountBlocked: JsonRead.Bool(e, "account_blocked"),
        TransfersBlocked: JsonRead.Bool(e, "transfers_blocked"),
        TradeSuspendedByUser: JsonRead.Bool(e, "trade_suspended_by_user"),
        ShortingEnabled: JsonRead.Bool(e, "shorting_enabled"));
}
