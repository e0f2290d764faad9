/*
 * Two choices for an orphan leg: close it or only report it.
 */
namespace Selvedex.Engine.Baskets;

/// <summary>What to do with an orphan leg.</summary>
public enum OrphanPolicy
{
    Close,
    Report,
}
