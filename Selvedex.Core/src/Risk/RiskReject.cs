/*
 * Enumerates entry refusal codes stored in one byte, numbered in declaration order from zero.
 */
namespace Selvedex.Core.Risk;

/// <summary>Why the risk engine refused an entry.</summary>
public enum RiskReject : byte
{
    /// <summary>
    /// Zero value, so a default-initialised RiskReject reads as None.
    /// </summary>
    None,
    TradingHalted,
    DailyLossLimit,
    DailyProfitTarget,
    MaxOpenPositions,
    MaxDailyTrades,
    MaxSymbolTrades,
    Cooldown,
    ShortingDisabled,
    AlreadyInPosition,
    PriceOutOfBand,
    SpreadTooWide,
    InvalidStop,
    SizeTooSmall,
    InsufficientBuyingPower,
    ExposureLimit,
    InvalidRequest,
    StopTooWide,
    BelowMinNotional
}
