using System.Runtime.CompilerServices;

namespace Selvedex.Core.Indicators;

/// <summary>
/// Fixed-capacity ring buffer. Shared by every windowed indicator in the library.
/// </summary>
/// <remarks>
/// The window is generic, eviction is reported to the caller so O(1) rolling sums
/// stay correct, and indexing is O(1).
///
/// Index 0 is the <em>most recent</em> element.
/// </remarks>
public sealed class RollingWindow<T>
{
    private readonly T[] _buffer;
    private int _head; // next write position
    private int _count;

    public RollingWindow(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _buffer = new T[capacity];
    }

    public int Capacity => _buffer.Length;
    public int Count => _count;
    public bool IsFull => _count == _buffer.Length;
    public bool IsEmpty => _count == 0;

    /// <summary>
    /// Appends an element, evicting the oldest if the window is full.
    /// </summary>
    /// <returns>True when an element was evicted (so the caller can update a rolling sum in O(1)).</returns>
    public bool TryAdd(T item, out T evicted)
    {
        // Fullness is read before the write, because after writing, a newly full buffer must not
        // report an eviction.
        bool wasFull = IsFull;
        // In a full buffer the slot about to be overwritten holds the oldest element. Otherwise
        // the out value is default and the caller must ignore it.
        evicted = wasFull ? _buffer[_head] : default!;
        _buffer[_head] = item;
        _head = _head + 1 == _buffer.Length ? 0 : _head + 1;
        if (!wasFull) _count++;
        return wasFull;
    }

    public void Add(T item) => TryAdd(item, out _);

    /// <summary>Element by recency: <c>[0]</c> is the newest, <c>[Count - 1]</c> the oldest.</summary>
    public T this[int index]
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {
            // The unsigned cast turns a negative index into a large value, so one comparison
            // rejects both negatives and indexes at or past Count.
            if ((uint)index >= (uint)_count) ThrowIndexOutOfRange(index);
            // Walking back from the slot before the next write gives newest-first order, wrapping
            // once. For example, capacity 4 with head 1 maps index 2 to slot 2.
            int i = _head - 1 - index;
            if (i < 0) i += _buffer.Length;
            return _buffer[i];
        }
    }

    /// <summary>The most recently appended element.</summary>
    public T Newest => this[0];

    /// <summary>The oldest element still in the window.</summary>
    public T Oldest => this[_count - 1];

    public void Clear()
    {
        // Clearing the array lets a reference-type T be collected. The counts alone would be
        // enough for correctness.
        Array.Clear(_buffer);
        _head = 0;
        _count = 0;
    }

    private static void ThrowIndexOutOfRange(int index)
        => throw new ArgumentOutOfRangeException(nameof(index), index, "Index is outside the populated part of the window.");
}
