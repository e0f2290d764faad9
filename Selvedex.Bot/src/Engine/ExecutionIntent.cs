using Selvedex.Core.Strategies;

namespace Selvedex.Bot.Engine;

/// <summary>
/// One decision crossing the strategy → execution-router boundary.
/// </summary>
public readonly record struct ExecutionIntent(
    int SymbolId,
    string Symbol,
    Signal Signal,
    double ReferencePrice,
    long EnqueuedTimestamp,
    long DecisionId);
