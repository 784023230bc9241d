using System.Buffers;
using System.Collections;
using System.Runtime.CompilerServices;

namespace Torsavan.Layout.Solver;

/// <summary>
/// A contiguous array that grows by doubling. Each grow is a block copy of the live
/// prefix, and the array reports it to an observer. Callers change it through its own
/// methods only.
/// </summary>
internal sealed class GrowableArray<T> : IList<T>, IReadOnlyList<T>
{
    private readonly StoreKind _store;
    private T[] _items;
    private int _count;

    /// <summary>The store kind this array reports its storage events under.</summary>
    public GrowableArray(StoreKind store)
    {
        _store = store;
        _items = Array.Empty<T>();
    }

    internal StorageObserver? Observer { get; set; }

    public int Count => _count;
    /// <summary>
    /// True because the ICollection and IList mutators all throw; Add and TruncateTo are the only
    /// ways to change it.
    /// </summary>
    public bool IsReadOnly => true;

    public T this[int index]
    {
        get
        {
            // The unsigned compare also rejects negative indexes.
            if ((uint)index >= (uint)_count)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return _items[index];
        }

        set => throw new NotSupportedException("Change the array through its own methods.");
    }

    /// <summary>Reserve at least capacity entries.</summary>
    public void EnsureCapacity(int capacity)
    {
        if (_items.Length < capacity)
        {
            Grow(capacity);
        }
    }

    public void Add(T value)
    {
        if (_count == _items.Length)
        {
            Grow(_count + 1);
        }

        _items[_count] = value;
        _count++;
    }

    /// <summary>Truncate to count; the buffer is kept.</summary>
    public void TruncateTo(int count)
    {
        // Dropped slots are cleared only when T holds references, so they stop keeping objects
        // alive. count must not exceed Count, or the clear length is negative and Array.Clear
        // throws.
        if (RuntimeHelpers.IsReferenceOrContainsReferences<T>())
        {
            Array.Clear(_items, count, _count - count);
        }

        _count = count;
    }

    private void Grow(int capacity)
    {
        // First grow gives 4 slots, later grows double, capped at Array.MaxLength; the long math
        // keeps the doubling from overflowing int. Example: length 8 grows to 16, but
        // EnsureCapacity(100) on length 8 jumps straight to 100.
        int size = _items.Length == 0 ? 4 : (int)Math.Min(2L * _items.Length, (long)Array.MaxLength);
        if (size < capacity)
        {
            size = capacity;
        }

        T[] next = new T[size];
        int count = _count;
        Array.Copy(_items, next, count);
        _items = next;
        // The contiguous copy of the live prefix, accounted in entries.
        Observer?.Invoke(_store, StorageEvent.EntriesCopied, count);
        // Reported after the copy event, with the new capacity rather than the live count.
        Observer?.Invoke(_store, StorageEvent.Resized, next.Length);
    }

    /// <summary>
    /// The search is limited to the live prefix, so stale slots past Count never match.
    /// </summary>
    public int IndexOf(T item) => Array.IndexOf(_items, item, 0, _count);
    public bool Contains(T item) => IndexOf(item) >= 0;
    public void CopyTo(T[] array, int arrayIndex) => Array.Copy(_items, 0, array, arrayIndex, _count);

    /// <summary>Yields the live prefix.</summary>
    public IEnumerator<T> GetEnumerator()
    {
        for (int index = 0; index < _count; index++)
        {
            yield return _items[index];
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    void ICollection<T>.Add(T item) => throw new NotSupportedException("Change the array through its own methods.");
    void ICollection<T>.Clear() => throw new NotSupportedException("Change the array through its own methods.");
    bool ICollection<T>.Remove(T item) => throw new NotSupportedException("Change the array through its own methods.");
    void IList<T>.Insert(int index, T item) => throw new NotSupportedException("Change the array through its own methods.");
    void IList<T>.RemoveAt(int index) => throw new NotSupportedException("Change the array through its own methods.");
}
