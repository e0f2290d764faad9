/*
 * Possible results of the autostart check, one value for each case.
 */
namespace Selvedex.Engine.Settings;

/// <summary>The outcome of the autostart check.</summary>
public enum AutostartDecision
{
    Start,
    Disabled,
    ByFlag,
    SyntheticData,
    Suppressed,
}
