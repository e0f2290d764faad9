/*
 * Log severities from Trace (0) to None (5), stored in a byte.
 */
namespace Selvedex.Engine.Logging;

/// <summary>The severity of a log line.</summary>
public enum LogLevel : byte
{
    Trace,
    Debug,
    Info,
    Warn,
    Error,
    None,
}
