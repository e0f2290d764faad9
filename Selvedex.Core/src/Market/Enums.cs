namespace Selvedex.Core.Market;

/// <summary>The supported bar interval, in seconds.</summary>
public enum TimeFrame
{
    /// <summary>
    /// Each value is the interval length in seconds, so casting a member to int gives its seconds.
    /// </summary>
    OneMinute = 60,
    FiveMinutes = 300,
    FifteenMinutes = 900,
    OneHour = 3600,
    OneDay = 86400
}

/// <summary>The side of an order or position.</summary>
public enum Side : sbyte
{
    /// <summary>A sell, or a short position.</summary>
    Sell = -1,

    /// <summary>No position at all.</summary>
    None = 0,

    /// <summary>A buy, or a long position.</summary>
    Buy = 1
}

/// <summary>Which kind of market an instrument belongs to.</summary>
public enum AssetClass : byte
{
    /// <summary>A US stock or ETF.</summary>
    UsEquity,

    /// <summary>A token or coin.</summary>
    Crypto
}

/// <summary>How long an order stays working on the exchange.</summary>
public enum TimeInForce : byte
{
    /// <summary>Until filled or the end of the trading day, whichever comes first.</summary>
    Day,
    /// <summary>Until filled or cancelled.</summary>
    GoodTillCanceled,
    /// <summary>Filled immediately, then the remainder is cancelled.</summary>
    ImmediateOrCancel,
    /// <summary>Filled completely or cancelled.</summary>
    FillOrKill,
    /// <summary>Matched at the opening price.</summary>
    Opening,
    /// <summary>Matched at the closing price.</summary>
    Closing
}

/// <summary>How an exchange reacts to an order once it is active.</summary>
public enum OrderType : byte
{
    /// <summary>Fill now, at any price.</summary>
    Market,

    /// <summary>Fill only at this price or better.</summary>
    Limit,

    /// <summary>Arm once price crosses a level, then fill as a market order.</summary>
    Stop,

    /// <summary>Arm once price crosses a level, then rest as a limit order.</summary>
    StopLimit,

    /// <summary>Stop order whose level follows favourable price movement by a fixed distance.</summary>
    TrailingStop
}
