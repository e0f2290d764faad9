/*
 * The file a setting is written to: config or strategy.
 */
namespace Selvedex.Engine.Settings;

/// <summary>The file a setting is written to.</summary>
public enum SettingTarget
{
    Config,
    Strategy,
}
