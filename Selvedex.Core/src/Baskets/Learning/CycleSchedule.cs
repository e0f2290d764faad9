namespace Selvedex.Core.Baskets.Learning;

/// <summary>When the basket's periodic learning cycle last ran, and whether it's due now.</summary>
public sealed record CycleSchedule(
    DateTime? LastCycleUtc,
    DateTime? NextDueUtc,
    bool      RunsInBot,
    bool      Due,
    bool      Running,
    DateTime? RunningSinceUtc,
    string?   RunningPhase,
    long?     LastDurationMs,
    string?   LastError,
    string?   LastTrigger);
