/*
 * Result of a supervisor command: a success flag plus a message for display.
 */
namespace Selvedex.Bot.Engine;

public sealed record CommandResult(bool Ok, string Message);
