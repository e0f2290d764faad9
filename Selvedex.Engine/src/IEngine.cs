/*
 * Defines the contract of a hosted engine. RunAsync runs the cycles until the token is cancelled,
 * and ExecuteAsync handles one command and returns its CommandResult. Snapshot builds a
 * BotSnapshot from state supplied by the caller. The default members return true or null, so an
 * implementation overrides only what it tracks.
 */
using Selvedex.Core.Baskets.Learning;

namespace Selvedex.Engine
{
    /// <summary>
    /// L'engine al servizio: esegue i cicli, accetta <see cref="EngineCommand"/> e restituisce la
    /// <see cref="CommandResult"/>, espone la propria foto.
    /// </summary>
    public interface IEngine : IAsyncDisposable
    {
        /// <summary>True quando il ciclo del motore è partito.</summary>
        bool LoopStarted => true;

        /// <summary>Comando critico in coda a questo motore (non ancora consumato): null se nessuno.</summary>
        string? CriticalCommand => null;

        /// <summary>Vista dell'ultimo sweep di quote; null prima del primo.</summary>
        EngineView? View => null;

        Task RunAsync(CancellationToken ct);
        Task<CommandResult> ExecuteAsync(EngineCommand command, CancellationToken ct);
        /// <summary>
        /// The state, error and start time come from the caller, matching the fields of
        /// EngineStatus, because the engine does not hold them itself.
        /// </summary>
        BotSnapshot Snapshot(BotState state, string? error, DateTime? startedUtc, EventRow[] events);
        /// <summary>Esiti di apprendimento già prodotti; null se non disponibili.</summary>
        LearningLiveReport? Learning => null;
    }
}
