/*
 * Opens an idle basket by sending its entry through the executor under a time-stamped order tag.
 * The slot goes to Entering and is marked busy for the whole attempt. An execution error puts the
 * slot in Error and blocks further entries.
 */
using System.Globalization;
using Selvedex.Core.Baskets;
using Selvedex.Engine.Logging;

namespace Selvedex.Engine.Baskets;

/// <summary>
/// Il motore dei basket.
/// </summary>
public sealed partial class BasketEngine : IEngine, IAsyncDisposable
{
    /// <summary>
    /// Apre un basket libero sulla decisione data. Un errore di esecuzione
    /// porta la seduta in errore e blocca le nuove aperture.
    /// </summary>
    private async Task ExecuteEntryAsync(BasketSlot slot, BasketContext ctx, BasketDecision d, CancellationToken ct)
    {
        // Does nothing while stopping, during a switch block, or when the slot already has a
        // position or isn't idle.
        if (_stopping || _switchBlock != null || slot.Position != null || slot.State != BasketState.Idle)
            return;

        Transition(slot, BasketState.Entering);
        slot.Busy = true;
        try
        {
            try
            {
                // The tag is "B", the UTC time to the second, a dash and the slot name without
                // slashes, so slot "EUR/USD" ends in "-EURUSD".
                string orderTag = string.Create(CultureInfo.InvariantCulture,
                    $"B{DateTime.UtcNow:yyyyMMddHHmmss}-{slot.Name.Replace("/", string.Empty)}");
                EntryOutcome outcome = await _executor.OpenAsync(ctx, d, _decider.Preset, orderTag, ct).ConfigureAwait(false);
                ApplyEntryOutcome(slot, ctx, d, outcome, orderTag);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation isn't caught here and reaches the caller.
                Log.Error($"[{slot.Name}] apertura fallita", ex);
                Transition(slot, BasketState.Error);
                _entriesBlocked = $"errore di esecuzione su {slot.Name}: {ex.Message}";
            }
        }
        finally
        {
            // Busy is cleared on every exit, including errors and cancellation.
            slot.Busy = false;
        }
    }
}
