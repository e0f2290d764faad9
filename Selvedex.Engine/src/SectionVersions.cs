/*
 * Keeps one 64-bit change counter per section, each starting at 1. All reads and increments are
 * atomic, so no lock is needed.
 */
namespace Selvedex.Engine;

/// <summary>Section change counters. One atomic add publishes the section.</summary>
public sealed class SectionVersions
{
    /// <summary>
    /// Indexed by the Section value cast to int, so every Section value must lie between 0 and 5.
    /// </summary>
    readonly long[] _values = [1, 1, 1, 1, 1, 1];

    /// <summary>Current value, safe for concurrent readers.</summary>
    public long this[Section section] => Interlocked.Read(in _values[(int)section]);

    /// <summary>Increments one section and returns its new value.</summary>
    public long Bump(Section section) => Interlocked.Increment(ref _values[(int)section]);

    /// <summary>Increments every section (full rebuild, kill switch).</summary>
    public void BumpAll()
    {
        foreach (var s in Enum.GetValues<Section>()) Bump(s);
    }
}
