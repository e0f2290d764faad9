/*
 * Sections of the user interface, one value for each area.
 */
namespace Selvedex.Engine;

/// <summary>The sections of the user interface.</summary>
public enum Section
{
    Positions,
    Market,
    Learning,
    Settings,
    System,
    History,
}
