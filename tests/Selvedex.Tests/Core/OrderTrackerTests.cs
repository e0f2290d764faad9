/*
 * Checks how the order tracker settles the orders it sent. When the broker knows nothing of an
 * order, it is settled by matching a broker position; when a lookup answers, it is settled by that
 * outcome; a young order is left pending. A minimal broker serves fixed positions and one fixed
 * lookup answer, and every other method throws, so any other broker call fails the test. The last
 * test checks the day's realised total built from closed deals.
 */
using Selvedex.Core.Baskets;
using Selvedex.Core.Baskets.Data;
using Selvedex.Core.Baskets.History;
using Selvedex.Core.Broker;

namespace Selvedex.Tests.Core;

public class OrderTrackerTests
{
    /// <summary>A broker that knows no order and holds the given positions.</summary>
    private sealed class PositionsOnlyBroker(params BrokerPosition[] positions) : IBroker
    {
        /// <summary>
        /// Returned by both lookup methods, by client reference or by id; null unless set, meaning
        /// the broker has no record.
        /// </summary>
        public OrderOutcome? Lookup { get; init; }
        public BrokerEnvironment Environment => BrokerEnvironment.Demo;
        public string Name => "test";
        public bool SupportsTrading => true;
        public TimeSpan ClockSkew => TimeSpan.Zero;
        public Task<IReadOnlyList<BrokerPosition>> GetPositionsAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<BrokerPosition>>(positions);
        public Task<OrderOutcome?> LookupOrderAsync(string clientRef, CancellationToken ct) => Task.FromResult(Lookup);
        public Task<OrderOutcome?> LookupOrderByIdAsync(long orderId, CancellationToken ct) => Task.FromResult(Lookup);
        public Task<IReadOnlyList<Instrument>> GetInstrumentsAsync(IReadOnlyList<string> symbols, CancellationToken ct) => throw new NotSupportedException();
        public Task<IReadOnlyList<QuoteSnapshot>> GetQuotesAsync(IReadOnlyList<long> instrumentIds, CancellationToken ct) => throw new NotSupportedException();
        public Task<IReadOnlyList<BidAskBar>> GetCandlesAsync(long instrumentId, TimeSpan interval, int count, CancellationToken ct) => throw new NotSupportedException();
        public Task<AccountSnapshot> GetAccountAsync(CancellationToken ct) => throw new NotSupportedException();
        public Task<OrderOutcome> OpenAsync(OrderRequest request, CancellationToken ct) => throw new NotSupportedException();
        public Task<bool> CancelOrderAsync(long orderId, CancellationToken ct) => throw new NotSupportedException();
        public Task<CloseOutcome> CloseAsync(long positionId, long instrumentId, CancellationToken ct) => throw new NotSupportedException();
        public Task<bool> UpdateStopsAsync(long positionId, double? stopLoss, double? takeProfit, CancellationToken ct) => throw new NotSupportedException();
        public Task<CostEstimate?> GetCostAsync(OrderRequest request, CancellationToken ct) => throw new NotSupportedException();
        public Task<IReadOnlyList<ClosedTrade>> GetClosedTradesAsync(DateTime fromUtc, CancellationToken ct) => throw new NotSupportedException();
    }

    /// <summary>
    /// A fixed send time; position openings and resolve clocks in the tests are offsets from it.
    /// </summary>
    private static readonly DateTime Sent = new(2026, 3, 2, 10, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Every tracked order is a 1000-unit EURUSD buy on instrument 1, leg A of basket b1, sent at
    /// Sent in demo mode; only the client reference varies.
    /// </summary>
    private static TrackedOrder Order(string clientRef) => new()
    {
        ClientRef = clientRef, Symbol = "EURUSD", InstrumentId = 1, IsBuy = true, RequestedUnits = 1000,
        Basket = "EURUSD/GBPUSD", BasketId = "b1", Leg = OrderLeg.A, SentUtc = Sent, Mode = "Demo",
    };

    /// <summary>
    /// A position with the given id, side and open time on instrument 1 for 1000 units; the other
    /// arguments are fixed.
    /// </summary>
    private static BrokerPosition Position(long id, bool isBuy, DateTime opened) =>
        new(id, 1, isBuy, 1000, 1.1, opened, 0, 0, 1, 1100, 0, 0.2, 1.1);

    [Fact]
    public async Task AnUnknownOrderIsRebuiltFromTheNearestPositionAndSurvivesReload()
    {
        // A random file name in the temp folder lets a second tracker reload what the first one
        // saved.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        var tracker = new OrderTracker(path, ExecutionMode.Demo);
        tracker.Register(Order("r1"));
        // Position 7 is a sell opened 1 s after sending, 8 a buy after 40 s, 9 a buy after 3 s;
        // the order is a buy, so 7 is out by side and 9 is nearer in time than 8.
        var broker = new PositionsOnlyBroker(Position(7, false, Sent.AddSeconds(1)), Position(8, true, Sent.AddSeconds(40)),
                                             Position(9, true, Sent.AddSeconds(3)));
        // Resolved 10 s after sending, with a null lookup answer and a predicate that is false for
        // every input.
        var settled = await tracker.ResolveAsync(broker, Sent.AddSeconds(10), _ => false, CancellationToken.None);
        var (order, outcome) = Assert.Single(settled);
        Assert.True(outcome.Filled);
        // Position 9 wins: it is on the order's side and was opened closest to the send time.
        Assert.Equal(9, order.PositionId);
        Assert.Equal("positions", order.Source);

        // A new tracker over the same file must read back the settled order: nothing pending and
        // position 9 mapped to its basket.
        var reloaded = new OrderTracker(path, ExecutionMode.Demo);
        Assert.Empty(reloaded.Pending);
        Assert.Equal("EURUSD/GBPUSD", reloaded.OpenedPositions()[9]);
        // Opening the same file in live mode shows no orders, so the saved orders are kept apart
        // by execution mode.
        Assert.Empty(new OrderTracker(path, ExecutionMode.Live).All);
    }

    [Fact]
    public async Task LookupOutcomesSettleOrLeaveTheOrderPending()
    {
        var tracker = new OrderTracker(string.Empty);
        var canceled = tracker.Register(Order("r2"));
        // The lookup answer carries StatusId 7 and the text Canceled; the tracker must mark the
        // order Canceled from it.
        var rejected = new OrderOutcome(false, true, 5, 0, 0, 0, Sent, 0, "Canceled", "") { StatusId = 7 };
        await tracker.ResolveAsync(new PositionsOnlyBroker { Lookup = rejected }, Sent.AddSeconds(10), _ => false, CancellationToken.None);
        Assert.Equal(OrderResolution.Canceled, canceled.Resolution);

        var young = tracker.Register(Order("r3"));
        // Younger than two seconds, with no lookup answer: neither matched nor marked unknown.
        await tracker.ResolveAsync(new PositionsOnlyBroker(Position(9, true, Sent)), Sent.AddSeconds(1), _ => false, CancellationToken.None);
        Assert.True(young.IsPending);
        // PositionId staying 0 confirms the tracker did not link position 9.
        Assert.Equal(0, young.PositionId);
    }

    [Fact]
    public void TodaysSettledTotalCountsAPositionByItsLastDeal()
    {
        // The opening deal (net 0) is listed before the closing one (net 25); both carry the position id.
        ClosedTrade Deal(double profit) => new(7, 1, true, 1000, 1.1, 1.125, Sent, Sent.AddHours(1), profit, 0);
        var today = new RealizedToday();
        today.Roll(Sent);
        // The owner callback returns the same owner for every deal, so only the deals' profits and
        // shared position id matter.
        today.Apply([Deal(0), Deal(25)], _ => new PositionOwner("orfana-bot", "", "", ""));
        // Both deals belong to position 7, and the day's total for it is the closing deal's 25.
        Assert.Equal(25, today.Settled);
    }
}
