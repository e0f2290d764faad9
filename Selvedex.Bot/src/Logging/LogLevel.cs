namespace Selvedex.Bot.Logging;

/// <summary>Livello di dettaglio dei log.</summary>
public enum LogLevel : byte
{
    /// <summary>
    /// Ordered by increasing severity; None is the highest and so filters out everything.
    /// </summary>
    Trace = 0,
    Debug = 1,
    Info = 2,
    Warn = 3,
    Error = 4,
    None = 5,
}
