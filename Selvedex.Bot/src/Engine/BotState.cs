namespace Selvedex.Bot.Engine;

/// <summary>Stato del motore di trading.</summary>
public enum BotState
{
    /// <summary>
    /// The zero value, so a default BotState means stopped.
    /// </summary>
    Stopped = 0,
    Starting = 1,
    Running = 2,
    Stopping = 3,
    Faulted = 4,
}
