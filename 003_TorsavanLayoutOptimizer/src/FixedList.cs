using System.Collections;

namespace Torsavan.Layout.Optimizer;

/// <summary>
/// A read-only facade over an array the kernel has finished writing. The array is kept as given,
/// so the caller must not change it afterwards.
/// </summary>
public sealed class FixedList<T> : IReadOnlyList<T>
{
    private readonly T[] _items;

    public FixedList(T[] items) => _items = items;

    public int Count => _items.Length;

    public T this[int index] => _items[index];

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
