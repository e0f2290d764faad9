/*
 * Launches the learning cycle that runs while the engine is off. It is called with the life-cycle
 * semaphore held and no engine alive: it takes the data folder's instance lock (so no engine can
 * start on the same folder while the cycle writes weights and ledger), freezes the inputs, starts
 * the background runner and sets the maintenance flag. FinishOfflineCycleAsync then waits for the
 * result, applies it and releases lock and flag.
 */
namespace Selvedex.Engine;

using Selvedex.Core.Baskets;
using Selvedex.Engine.Baskets;
using Selvedex.Engine.Logging;

public sealed partial class BotSupervisor
{
    /// <summary>
    /// Avvia il ciclo di apprendimento a motore fermo:
    /// lucchetto della cartella dati, ingressi congelati, passata in background. Da chiamare
    /// dentro il lifecycle, a motore staccato.
    /// </summary>
    CommandResult StartOfflineCycle()
    {
        // The strategy is the effective one the engine would load, frozen for this pass.
        BasketStrategyConfig strategy;
        try { strategy = StrategyProvider?.Invoke() ?? BasketStrategyConfig.Load(_config.Run.StrategyPath, out _); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            return new CommandResult(false, "strategia non leggibile: " + ex.Message);
        }

        var now = DateTime.UtcNow;
        InstanceLock held;
        try
        {
            // The same lock file the engine takes at start: an engine in another process on this
            // data folder refuses the cycle, and a start here waits for the flag below anyway.
            held = InstanceLock.Acquire(InstanceLockPath, FormattableString.Invariant($"apprendimento-{now:yyyyMMddHHmmss}"));
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            return Refused(ex.Message);
        }

        var inputs = new CycleInputs(_config.Run.DataPath, _config.Run.KnowledgePath, strategy.MlMinProbability,
            strategy.Learning.Enabled && strategy.Learning.Challenger, "offline", now);
        if (!_offline.TryStart(inputs, _disposing.Token, out var refusal))
        {
            held.Dispose();
            return Refused(refusal);
        }

        // The flag goes up before the finishing task exists, so its finally block (which lowers
        // it) always runs after this assignment.
        using (_gate.EnterScope()) _maintenanceActive = true;
        var finishing = FinishOfflineCycleAsync(held, strategy);
        using (_gate.EnterScope())
        {
            if (_maintenanceActive) _maintenance = finishing;
        }
        Log.Info("ciclo di apprendimento a motore fermo avviato: AVVIA resta bloccato finché non finisce");
        return new CommandResult(true, "ciclo di apprendimento avviato a motore fermo: l'avanzamento è nella pagina Apprendimento");
    }
}
