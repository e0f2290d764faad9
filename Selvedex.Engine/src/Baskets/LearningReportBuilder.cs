/*
 * Builds the published learning report from the live loop part, choosing between the live dataset
 * and the disk-labelled dataset and merging their warnings. It also stamps every knowledge
 * proposal with whether it rests on suspect labels. Activation is computed from whichever dataset
 * was chosen. All other sections are copied unchanged from the live part.
 */
using Selvedex.Core.Baskets.Learning;

namespace Selvedex.Engine.Baskets;

/// <summary>
/// Ensambla el <see cref="LearningReport"/> publicado por el motor.
/// </summary>
public static class LearningReportBuilder
{
    /// <summary>
    /// Compone el informe de aprendizaje a partir de la parte en vivo, el conocimiento y el dataset de disco.
    /// </summary>
    /// <param name="part">La parte del informe producida por el bucle.</param>
    /// <param name="source">El origen del informe.</param>
    /// <param name="engineState">El estado del motor.</param>
    /// <param name="knowledge">El almacén de conocimiento activo.</param>
    /// <param name="diskDataset">El resultado del etiquetado periódico si existe.</param>
    /// <param name="diskDatasetWarnings">Las advertencias del dataset de disco.</param>
    /// <param name="nowUtc">La instancia UTC actual.</param>
    /// <returns>El informe completo, con la activación calculada.</returns>
    public static LearningReport Build(
        LearningLiveReport part,
        LearningSource source,
        string engineState,
        KnowledgeSnapshot knowledge,
        DatasetSummary diskDataset,
        IReadOnlyList<string> diskDatasetWarnings,
        DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(part);
        ArgumentNullException.ThrowIfNull(knowledge);
        ArgumentNullException.ThrowIfNull(diskDatasetWarnings);
        // Si el etiquetado de disco es igual o más reciente, sustituye al dataset en vivo.
        bool fresherDisk = diskDataset is not null
                           && (part.Dataset is null || diskDataset.ComputedUtc >= part.Dataset.ComputedUtc);
        // Ties go to disk: live and disk both computed at 10:00 selects disk. With no disk dataset
        // the live one is kept, and it may itself be null.
        DatasetSummary? dataset = fresherDisk ? diskDataset : part.Dataset;
        // Live warnings come first and keep their order and any duplicates.
        List<string> warnings = [.. part.Warnings];
        if (fresherDisk)
        {
            // The filter is evaluated lazily against the growing list, so repeats inside the disk
            // list are also dropped. Disk warnings are only merged when the disk dataset was
            // chosen.
            foreach (string warning in diskDatasetWarnings.Where(warning => !warnings.Contains(warning)))
            {
                warnings.Add(warning);
            }
        }
        // With no recorded label repair but corrected rows in the chosen dataset, every proposal
        // is flagged. Otherwise a proposal is flagged only if it has a creation time strictly
        // earlier than the repair: with the repair at 12:00, 11:59 is flagged, 12:00 is not, and
        // one without Utc is not.
        bool unfixedLegacy = part.LabelsFixedUtc is null && dataset is not null && dataset.CorrectedRows > 0;
        // Every proposal's flag is recomputed, so an earlier true value is cleared when the rule
        // no longer holds.
        KnowledgeSnapshot stamped = knowledge with
        {
            Proposals = [.. knowledge.Proposals.Select(pr => pr with
            {
                BasedOnSuspectData =
                    unfixedLegacy ||
                    (part.LabelsFixedUtc is { } fixedUtc && pr.Utc is { } createdUtc && createdUtc < fixedUtc),
            })],
        };
        // Turn-cycle reports take the loop's build time; other sources are stamped with the
        // supplied current time.
        return new LearningReport
        {
            GeneratedUtc = source == LearningSource.TurnCycle ? part.BuiltUtc : nowUtc,
            Source = source,
            EngineState = engineState,
            Status = part.Status,
            Dataset = dataset,
            Activation = ActivationRules.Build(part.LastCycle, dataset, part.Status.Enabled, part.Status.ActiveFlag, part.Rolling, knowledge.Forward),
            Logistic = part.Logistic,
            Challenger = part.Challenger,
            LastCycle = part.LastCycle,
            Rolling = part.Rolling,
            Baskets = part.Baskets,
            Bandit = part.Bandit,
            Volatility = part.Volatility,
            Knowledge = stamped,
            Schedule = part.Schedule,
            Warnings = warnings,
        };
    }
}
