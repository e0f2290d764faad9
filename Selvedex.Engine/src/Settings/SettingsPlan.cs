/*
 * Holds the outcome of one round of edits, with no file access. It records the accepted fields,
 * the JSON values and deletions each file would receive (keyed by path inside that file), and the
 * reason for each rejection.
 */
using System.Text.Json.Nodes;

namespace Selvedex.Engine.Settings;

/// <summary>
/// The result of applying edits onto a copy of the groups: which fields changed, which relative
/// paths the two files get, and — crucially — why anything was NOT accepted. Pure value, no file I/O.
/// </summary>
public sealed class SettingsPlan
{
    public Dictionary<string, SettingField> Changed { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, JsonNode> ConfigChanges { get; } = new(StringComparer.Ordinal);
    public List<string> ConfigDeletions { get; } = new();
    public Dictionary<string, JsonNode> StrategyChanges { get; } = new(StringComparer.Ordinal);
    public List<string> StrategyDeletions { get; } = new();
    public Dictionary<string, string> Errors { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Either flag being true is what makes Validate check a temporary copy instead of the live
    /// file.
    /// </summary>
    public bool TouchesConfig => ConfigChanges.Count > 0 || ConfigDeletions.Count > 0;
    public bool TouchesStrategy => StrategyChanges.Count > 0 || StrategyDeletions.Count > 0;
}
