/*
 * The broker contract that the basket executor, the flatten procedure, the order tracker and the
 * engine talk to, with the records it trades in: a position as the venue reports it, an order
 * request, a bid/ask quote and the account totals. A stop-loss or take-profit rate of 0 means none.
 */
using Selvedex.Core.Baskets.Data;

namespace Selvedex.Core.Broker;

/// <summary>
/// Defines the broker surface in three groups. The first is reference and market data: instruments
/// are looked up from symbols, and quotes and bid/ask candles are asked for by instrument id. The
/// second is account and position reads. The third is the order lifecycle: open, lookup, cancel,
/// close, stop updates, cost estimate and closed-trade history. An order is found again either by
/// the caller's client reference or by the venue's order id, and a position is closed by its
/// position id together with its instrument id.
/// </summary>
public enum BrokerEnvironment { Demo, Real, Paper, Backtest }

public interface IBroker
{
    BrokerEnvironment Environment { get; }
    string Name { get; }
    bool SupportsTrading { get; }
    TimeSpan ClockSkew { get; }

    Task<IReadOnlyList<Instrument>> GetInstrumentsAsync(IReadOnlyList<string> symbols, CancellationToken ct);
    Task<IReadOnlyList<QuoteSnapshot>> GetQuotesAsync(IReadOnlyList<long> instrumentIds, CancellationToken ct);
    Task<IReadOnlyList<BidAskBar>> GetCandlesAsync(long instrumentId, TimeSpan interval, int count, CancellationToken ct);
    Task<AccountSnapshot> GetAccountAsync(CancellationToken ct);
    Task<IReadOnlyList<BrokerPosition>> GetPositionsAsync(CancellationToken ct);
    Task<OrderOutcome> OpenAsync(OrderRequest request, CancellationToken ct);
    Task<OrderOutcome?> LookupOrderAsync(string clientRef, CancellationToken ct);
    Task<OrderOutcome?> LookupOrderByIdAsync(long orderId, CancellationToken ct);
    Task<bool> CancelOrderAsync(long orderId, CancellationToken ct);
    Task<CloseOutcome> CloseAsync(long positionId, long instrumentId, CancellationToken ct);
    /// <summary>
    /// Stops are nullable here, unlike the double fields of BrokerPosition, where 0 stands for
    /// none.
    /// </summary>
    Task<bool> UpdateStopsAsync(long positionId, double? stopLoss, double? takeProfit, CancellationToken ct);
    Task<CostEstimate?> GetCostAsync(OrderRequest request, CancellationToken ct);
    Task<IReadOnlyList<ClosedTrade>> GetClosedTradesAsync(DateTime fromUtc, CancellationToken ct);
}

public sealed record BrokerPosition(
    long PositionId,
    long InstrumentId,
    bool IsBuy,
    double Units,
    double OpenRate,
    DateTime OpenedUtc,
    double StopLoss,
    double TakeProfit,
    int Leverage,
    double Margin,
    double UnrealizedPnl,
    double Fees,
    double CurrentRate);

public sealed record OrderRequest(
    string ClientRef,
    long InstrumentId,
    string Symbol,
    bool IsBuy,
    double Units,
    int Leverage,
    double? StopLossRate,
    double? TakeProfitRate,
    string Reason);

public readonly record struct QuoteSnapshot(long InstrumentId, DateTime TimeUtc, double Bid, double Ask, bool Realtime)
{
    /// <summary>
    /// A locked quote, with ask equal to bid, still passes and has a zero spread; Mid and Spread do
    /// not check validity.
    /// </summary>
    public bool IsValid => Bid > 0 && Ask >= Bid;
    /// <summary>
    /// Example: bid 1.0998 and ask 1.1002 give a mid of 1.1000 and a spread of 0.0004.
    /// </summary>
    public double Mid => (Bid + Ask) / 2;
    public double Spread => Ask - Bid;
}

public sealed record AccountSnapshot(
    DateTime TimeUtc,
    string Currency,
    double Balance,
    double Equity,
    double Available,
    double UsedMargin,
    double UnrealizedPnl);
