/*
 * Where a learning report's data came from: files on disk, the live engine, the engine while it
 * runs, or the turn-based learning cycle.
 */
namespace Selvedex.Core.Baskets.Learning;

/// <summary>Origine dei dati di un report di apprendimento.</summary>
public enum LearningSource
{
    Disk,
    Live,
    Running,
    TurnCycle,
}
