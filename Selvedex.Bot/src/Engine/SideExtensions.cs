using Selvedex.Core.Market;

namespace Selvedex.Bot.Engine;

/// <summary>Small helpers on <see cref="Side"/>.</summary>
internal static class SideExtensions
{
    /// <summary>The side that closes a position of this side: Buy ↔ Sell; None stays None.</summary>
    public static Side Opposite(this Side side) => side switch
    {
        Side.Buy => Side.Sell,
        Side.Sell => Side.Buy,
        _ => Side.None,
    };
}
