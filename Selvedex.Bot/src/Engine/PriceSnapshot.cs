using System;
using System.Collections.Generic;
using Selvedex.Core.Market;

namespace Selvedex.Bot.Engine;

/// <summary>
/// A copy of the feed at one instant, handed to the chart so the history lock
/// is not held while the chart reads it.
/// </summary>
public sealed record PriceSnapshot(
    IReadOnlyList<Bar> Bars,
    IReadOnlyList<PricePoint> Ticks,
    double SessionOpen,
    double SessionHigh,
    double SessionLow)
{
    /// <summary>
    /// Shared placeholder for before any feed has arrived; every field reads as zero or empty.
    /// </summary>
    public static readonly PriceSnapshot Empty = new(
        Array.Empty<Bar>(),
        Array.Empty<PricePoint>(),
        0, 0, 0);

    /// <summary>
    /// At least two points are needed to draw a line between them.
    /// </summary>
    public bool HasBars => Bars.Count > 1;

    /// <summary>
    /// The short scale, sparse ticks rather than the thousands a liquid
    /// symbol prints a second. One per second is already finer than the
    /// eye can use, and a deque that size is trivial to keep.
    /// </summary>
    public bool HasTicks => Ticks.Count > 1;

    /// <summary>
    /// Where the session is now, relative to where it opened. This is what
    /// living-candle colours by on moves longer than a complete bar.
    /// </summary>
    public double SessionChangePct =>
        SessionOpen <= 0 || Ticks.Count == 0
            ? 0
            : (Ticks[^1].Price - SessionOpen) / SessionOpen;
}
