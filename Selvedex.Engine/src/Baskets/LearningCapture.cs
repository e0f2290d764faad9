using Selvedex.Core.Baskets.Learning;

namespace Selvedex.Engine.Baskets;

/// <summary>
/// A snapshot of the learner's user-visible state.
///
/// <para>
/// This is plain data with no behaviour and no references into the learner — a point-in-time
/// value like any other value this engine hands across the boundary, so a caller can render it
/// without holding any learner lock.
/// </para>
/// </summary>
public sealed record LearningCapture(
    bool Active,
    string Champion,
    int Version,
    DateTime? LastCycleUtc,
    string LastReport,
    DateTime? LabelsFixedUtc,
    int LabelledRows,
    IReadOnlyList<string> TrackedIds,
    LogisticSummary Logistic,
    MlpSummary Challenger,
    BanditSummary Bandit,
    RollingPerformance Rolling,
    CycleSummary? LastCycle,
    DatasetSummary Dataset,
    IReadOnlyList<string> DatasetWarnings);
