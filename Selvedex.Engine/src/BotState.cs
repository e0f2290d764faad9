/*
 * Bot lifecycle states; chat status shows only Running as active.
 */
namespace Selvedex.Engine;

/// <summary>The lifecycle state of the bot.</summary>
public enum BotState
{
    Stopped,
    Starting,
    Running,
    Stopping,
    Faulted,
}
