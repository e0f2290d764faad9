/*
 * Two choices for an orphan leg: close it or only report it.
 */
namespace Selvedex.Engine.Baskets;

/// <summary>What to do with an orphan leg.</summary>
public enum OrphanPolicy
{
    /// <summary>Default: orphans are adopted and closed at every reconciliation (also after a bonifica is done).</summary>
    Close,
    /// <summary>Orphans are only reported and wait for the bonifica (<c>--bonifica</c>) until it is done.</summary>
    Report,
}
