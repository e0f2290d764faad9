/*
 * Resolves the learning folders: models and ledger are fixed subfolders of DataDir, and From
 * copies the run's data, knowledge and strategy paths out of a loaded configuration.
 */
using Selvedex.Engine.Configuration;

namespace Selvedex.Engine.Baskets;

/// <summary>
/// Path set for the learning commands. StrategyFile is optional.
/// </summary>
public sealed record LearningPaths(
    string DataDir,
    string KnowledgeDir,
    string StrategyFile = "")
{
    /// <summary>
    /// With DataDir "data", this gives "data/models" on Unix.
    /// </summary>
    public string ModelsDir => Path.Combine(DataDir, "models");

    public string LedgerDir => Path.Combine(DataDir, "ledger");

    /// <summary>
    /// The data/knowledge/strategy paths of a loaded bot configuration.
    /// </summary>
    public static LearningPaths From(BotConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        return new LearningPaths(config.Run.DataPath, config.Run.KnowledgePath, config.Run.StrategyPath);
    }
}
