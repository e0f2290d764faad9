/*
 * Two record shapes snapshot the learning engine. The full report adds the source, engine state,
 * activation checklist and knowledge snapshot; the live report instead adds a version counter,
 * label timestamp, labelled row count and volatility model name. Required members must be set in
 * the object initializer.
 */

namespace Selvedex.Core.Baskets.Learning;

public sealed record LearningReport
{

    /// <summary>
    /// A const belongs to the type rather than each instance, so every report shares this value.
    /// </summary>
    public const int SchemaVersion = 1;

    public required DateTime GeneratedUtc { get; init; }

    public required LearningSource Source { get; init; }

    public required string EngineState { get; init; }

    public required LearningStatus Status { get; init; }

    /// <summary>
    /// Nullable members left unset stay null.
    /// </summary>
    public DatasetSummary? Dataset { get; init; }

    public required ActivationChecklist Activation { get; init; }

    public required LogisticSummary Logistic { get; init; }

    public MlpSummary? Challenger { get; init; }

    public CycleSummary? LastCycle { get; init; }

    public required RollingPerformance Rolling { get; init; }

    /// <summary>
    /// Defaults to an empty array, so it is null only if an initializer assigns null.
    /// </summary>
    public IReadOnlyList<BasketLearningRow> Baskets { get; init; } = Array.Empty<BasketLearningRow>();

    public required BanditSummary Bandit { get; init; }

    public VolatilityContextSummary? Volatility { get; init; }

    public required KnowledgeSnapshot Knowledge { get; init; }

    public required CycleSchedule Schedule { get; init; }

    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
    
}

public sealed record LearningLiveReport
{

    /// <summary>
    /// Not required, so an unset version stays 0.
    /// </summary>
    public long Version { get; init; }

    public required DateTime BuiltUtc { get; init; }

    public required LearningStatus Status { get; init; }

    public DatasetSummary? Dataset { get; init; }

    public required LogisticSummary Logistic { get; init; }

    public MlpSummary? Challenger { get; init; }

    public CycleSummary? LastCycle { get; init; }

    public required RollingPerformance Rolling { get; init; }

    public IReadOnlyList<BasketLearningRow> Baskets { get; init; } = Array.Empty<BasketLearningRow>();

    public required BanditSummary Bandit { get; init; }

    public VolatilityContextSummary? Volatility { get; init; }

    public required CycleSchedule Schedule { get; init; }

    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    public DateTime? LabelsFixedUtc { get; init; }

    public int LabelledRows { get; init; }

    /// <summary>
    /// This name holds unless the initializer sets another.
    /// </summary>
    public string VolModel { get; init; } = "EWMA";
}
