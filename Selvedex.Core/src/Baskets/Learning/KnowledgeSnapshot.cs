namespace Selvedex.Core.Baskets.Learning;

/// <summary>Everything the card reads, and all of it optional.</summary>
/// <remarks>
/// A fresh install — no cycle has run, nothing is on disk — yields <see cref="Empty"/> with every
/// field at zero/empty/null.
/// </remarks>
public sealed record KnowledgeSnapshot(
    IReadOnlyList<CalibrationTableRow> Calibration,
    IReadOnlyList<ProposalRow>         Proposals,
    IReadOnlyList<RegistryRow>         Registry,
    InsightsDoc?                       Insights,
    IReadOnlyList<ModelFileRow>        ModelFiles,
    IReadOnlyList<FileRow>             Files)
{
    /// <summary>How followed decisions did; <c>null</c> when not known.</summary>
    public ForwardSummary? Forward { get; init; }

    /// <summary>The all-empty snapshot — a fresh install's answer.</summary>
    public static readonly KnowledgeSnapshot Empty = new(
        Calibration: [],
        Proposals:   [],
        Registry:    [],
        Insights:    null,
        ModelFiles:  [],
        Files:       []);
}
