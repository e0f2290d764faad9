/*
 * When a changed setting applies: immediately, at engine level, or after restart.
 */
namespace Selvedex.Engine.Settings;

/// <summary>When a changed setting takes effect.</summary>
public enum SettingScope
{
    Immediate,
    Engine,
    Restart,
}
