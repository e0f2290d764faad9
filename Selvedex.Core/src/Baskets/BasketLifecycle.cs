/*
 * Decides which state changes a basket may make. CanTransition matches the (from, to) pair against
 * the listed edges and otherwise allows only staying in the same state, so an unlisted pair such
 * as Idle to Open is rejected. IsPending groups the two pending states.
 */
namespace Selvedex.Core.Baskets;

/// <summary>
/// Grafo di stato di un basket: le transizioni legali.
/// </summary>
public static class BasketLifecycle
{
    /// <summary>Le transizioni legali. Restare nello stesso stato è sempre ammesso.</summary>
    public static bool CanTransition(BasketState from, BasketState to) => (from, to) switch
    {
        (BasketState.Idle, BasketState.Entering) => true,
        (BasketState.Entering, BasketState.Idle or BasketState.Open or BasketState.Error or BasketState.PendingA or BasketState.PendingB) => true,
        (BasketState.PendingA, BasketState.Idle or BasketState.Entering or BasketState.Error) => true,
        (BasketState.PendingB, BasketState.Idle or BasketState.Open or BasketState.Error) => true,
        (BasketState.Open, BasketState.Adding or BasketState.Exiting) => true,
        (BasketState.Adding, BasketState.Open or BasketState.Error) => true,
        (BasketState.Exiting, BasketState.Closed or BasketState.Error) => true,
        (BasketState.Closed, BasketState.Idle) => true,
        (BasketState.Error, BasketState.Idle or BasketState.Exiting) => true,
        _ => from == to,
    };

    /// <summary>
    /// Extension method, so callers can write state.IsPending(); only PendingA and PendingB count.
    /// </summary>
    public static bool IsPending(this BasketState state) => state is BasketState.PendingA or BasketState.PendingB;
}
