using System.Collections.Concurrent;

namespace Selvedex.Core.Portfolio;

/// <summary>
/// Live portfolio state keyed by symbol. Fills, protection levels, reconciliation and counter resets
/// are applied under <see cref="_writeLock"/>, while <see cref="View"/> hands out immutable snapshots.
/// </summary>
public sealed class PortfolioBook
{
    /// <summary>
    /// Case-insensitive keys make "aapl" and "AAPL" share one position.
    /// </summary>
    private readonly ConcurrentDictionary<string, Position> _positions =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly Lock _writeLock = new();

    /// <summary>Number of symbols with a non-zero position.</summary>
    public int OpenPositionCount
    {
        get
        {
            var count = 0;
            // These aggregates read without the write lock, so a total can mix positions from
            // before and after a concurrent fill.
            foreach (var position in _positions.Values)
            {
                if (position.IsOpen)
                {
                    count++;
                }
            }

            return count;
        }
    }

    /// <summary>Sum of gross exposure across all positions.</summary>
    public double GrossExposure
    {
        get
        {
            var total = 0.0;
            foreach (var position in _positions.Values)
            {
                total += position.GrossExposure;
            }

            return total;
        }
    }

    /// <summary>Net unrealized P&amp;L across all positions, in account currency.</summary>
    public double TotalUnrealizedPnl
    {
        get
        {
            var total = 0.0;
            foreach (var position in _positions.Values)
            {
                total += position.UnrealizedPnl;
            }

            return total;
        }
    }

    /// <summary>Session-to-date realized P&amp;L across all positions.</summary>
    public double TotalRealizedPnl
    {
        get
        {
            var total = 0.0;
            foreach (var position in _positions.Values)
            {
                total += position.RealizedPnl;
            }

            return total;
        }
    }

    /// <summary>Enumerates every tracked position, including flat ones.</summary>
    public IEnumerable<Position> Positions => _positions.Values;

    /// <summary>Returns the position for <paramref name="symbol"/>, creating an empty one if needed.</summary>
    public Position GetOrCreate(string symbol) => _positions.GetOrAdd(symbol, static s => new Position(s));

    /// <summary>Attempts to retrieve an existing position without allocating.</summary>
    public bool TryGet(string symbol, out Position position) => _positions.TryGetValue(symbol, out position!);

    /// <summary>Immutable point-in-time view of a symbol's position; flat view when unknown.</summary>
    public PositionView View(string symbol) =>
        _positions.TryGetValue(symbol, out var position) ? position.ToView() : PositionView.Flat(symbol);

    /// <summary>Marks a symbol to market with a fresh quote.</summary>
    public void Mark(string symbol, double price)
    {
        // Non-positive quotes are dropped so a bad tick cannot zero exposure or skew unrealized
        // P&L. Marking does not take the write lock.
        if (price > 0 && _positions.TryGetValue(symbol, out var position))
        {
            position.LastPrice = price;
        }
    }

    /// <summary>Advances the bar counter for an open position; called on every closed bar.</summary>
    public void OnBarClosed(string symbol)
    {
        // BarsHeld is incremented under the write lock, so a bar close racing a fill neither loses
        // the increment nor survives a reset.
        if (_positions.TryGetValue(symbol, out var position))
        {
            lock (_writeLock)
            {
                if (position.IsOpen)
                {
                    position.BarsHeld++;
                }
            }
        }
    }

    /// <summary>Records the protective price levels attached to a symbol's exposure.</summary>
    public void SetProtection(string symbol, double stopPrice, double targetPrice)
    {
        // Created outside the lock; GetOrAdd is thread-safe on its own and the lock only guards
        // the field writes.
        var position = GetOrCreate(symbol);
        lock (_writeLock)
        {
            position.StopPrice = stopPrice;
            position.TargetPrice = targetPrice;
        }
    }

    /// <summary>
    /// Applies an execution: averages into the position, realizes P&amp;L on reducing portions and flips the
    /// position when a fill crosses zero. Duplicate fill reports are not detected here.
    /// </summary>
    public FillResult ApplyFill(string symbol, Market.Side side, double quantity, double price, DateTime timeUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(symbol);
        // Non-positive sizes or prices and Side.None are ignored and report an all-zero result
        // instead of throwing; only a blank symbol throws.
        if (quantity <= 0 || price <= 0 || side == Market.Side.None)
        {
            return new FillResult(symbol, 0, 0, 0, false, false, false);
        }

        var position = GetOrCreate(symbol);
        lock (_writeLock)
        {
            var before = position.Quantity;
            var signedFill = side == Market.Side.Buy ? quantity : -quantity;
            var after = before + signedFill;

            double realized = 0;
            // A zero before counts as opening even though Math.Sign(0) differs from the fill's
            // sign, so the first fill never takes the realize branch.
            if (before == 0 || Math.Sign(before) == Math.Sign(signedFill))
            {
                // Opening or adding: volume-weighted average entry.
                var beforeAbs = Math.Abs(before);
                var fillAbs = Math.Abs(signedFill);
                // Example: long 10 at 50 plus buy 30 at 54 gives (500 + 1620) / 40 = 53. The
                // fallback to the price only applies when both sizes are zero, which the quantity
                // guard already rules out.
                position.AverageEntryPrice = beforeAbs + fillAbs > 0
                    ? (position.AverageEntryPrice * beforeAbs + price * fillAbs) / (beforeAbs + fillAbs)
                    : price;

                if (before == 0)
                {
                    position.OpenedAtUtc = timeUtc;
                    position.BarsHeld = 0;
                }
            }
            else
            {
                // Reducing or flipping: realize P&L on the closed portion at the fill price.
                var closedQty = Math.Min(Math.Abs(before), Math.Abs(signedFill));
                // Positive for a long closed above entry or a short closed below it. Example: long
                // 10 at 50, sell 4 at 55, realized is 4 * 5 * 1 = 20.
                realized = closedQty * (price - position.AverageEntryPrice) * Math.Sign(before);
                position.RealizedPnl += realized;

                // Uses the same tolerance as the snap below, so a residue left by float error
                // still runs this cleanup when the position ends flat.
                if (Math.Abs(after) < 1e-9)
                {
                    position.AverageEntryPrice = 0;
                    position.StopPrice = double.NaN;
                    position.TargetPrice = double.NaN;
                    position.BarsHeld = 0;
                    position.EntryOrderId = null;
                }
                else if (Math.Sign(after) != Math.Sign(before))
                {
                    // Flip: the remainder starts a fresh position at the fill price.
                    position.AverageEntryPrice = price;
                    position.OpenedAtUtc = timeUtc;
                    position.BarsHeld = 0;
                    position.StopPrice = double.NaN;
                    position.TargetPrice = double.NaN;
                }
            }

            // Snaps float residue to exactly zero, so IsOpen, Closed and the flat checks elsewhere
            // see a flat position. Example: 0.3 - 0.1 - 0.2 leaves about 5.5e-17 without this.
            position.Quantity = Math.Abs(after) < 1e-9 ? 0 : after;
            position.LastPrice = price;
            position.LastFillUtc = timeUtc;

            return new FillResult(
                symbol,
                before,
                position.Quantity,
                realized,
                Opened: before == 0 && position.Quantity != 0,
                Closed: before != 0 && position.Quantity == 0,
                Flipped: before != 0 && position.Quantity != 0 && Math.Sign(before) != Math.Sign(position.Quantity));
        }
    }

    /// <summary>
    /// Overwrites a position from a broker reconciliation report so the local book matches what the
    /// venue reports.
    /// </summary>
    public void Reconcile(string symbol, double quantity, double averageEntryPrice, double lastPrice)
    {
        var position = GetOrCreate(symbol);
        lock (_writeLock)
        {
            // The open time is only reset on a move from flat to open; a resize or side change
            // keeps the earlier OpenedAtUtc.
            if (position.Quantity == 0 && quantity != 0)
            {
                position.OpenedAtUtc = DateTime.UtcNow;
                position.BarsHeld = 0;
            }

            // Quantity is taken as given with no near-zero snapping, unlike ApplyFill.
            position.Quantity = quantity;
            position.AverageEntryPrice = averageEntryPrice;
            if (lastPrice > 0)
            {
                position.LastPrice = lastPrice;
            }

            // Clears entry, protection and order id like a flat fill, but BarsHeld and RealizedPnl
            // are kept.
            if (quantity == 0)
            {
                position.AverageEntryPrice = 0;
                position.StopPrice = double.NaN;
                position.TargetPrice = double.NaN;
                position.EntryOrderId = null;
            }
        }
    }

    /// <summary>
    /// Marks every tracked symbol absent from <paramref name="brokerSymbols"/> as flat. Call after a
    /// positions snapshot so exposure closed out of band is cleared.
    /// </summary>
    public void ReconcileMissing(IReadOnlySet<string> brokerSymbols)
    {
        // ConcurrentDictionary enumeration tolerates the concurrent GetOrAdd inside Reconcile.
        // Each position takes the lock separately, so the sweep is not atomic as a whole.
        foreach (var position in _positions.Values)
        {
            if (position.IsOpen && !brokerSymbols.Contains(position.Symbol))
            {
                // The last price is passed through so the flat position keeps its mark.
                Reconcile(position.Symbol, 0, 0, position.LastPrice);
            }
        }
    }

    /// <summary>Clears the session-to-date realized P&amp;L counter; called at the start of each session.</summary>
    public void ResetDailyCounters()
    {
        lock (_writeLock)
        {
            foreach (var position in _positions.Values)
            {
                position.RealizedPnl = 0;
            }
        }
    }
}
