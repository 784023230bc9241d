/*
 * Keeps an append-only array whose widenings are paid to a ValidationMeter, and copies it out into
 * an immutable array paid at a second site.
 */
using System.Collections.Immutable;

namespace Torsavan.Layout.Validation;

internal sealed class GrowthList<T>(ValidationMeter meter, string site)
{
    private T[] _items = [];

    public int Count { get; private set; }

    public T this[int index] => _items[index];

    public void Add(T item)
    {
        if (Count == _items.Length)
        {
            // Widens from 0 to 4 slots, then doubles: 4, 8, 16.
            var wider = InputSized.Grow<T>(meter, _items.Length == 0 ? 4 : 2 * _items.Length, site);
            // Charges one step per copied element, apart from the new array's reservation.
            meter.Charge(Count);
            System.Array.Copy(_items, wider, Count);
            _items = wider;
        }
        _items[Count++] = item;
    }

    public T Last => _items[Count - 1];

    public void RemoveLast() => _items[--Count] = default!;

    public void Clear()
    {
        Array.Clear(_items, 0, Count);
        Count = 0;
    }

    public ImmutableArray<T> ToImmutable(string copySite)
    {
        // Sized to Count so the builder is exactly full when MoveToImmutable freezes it.
        var builder = InputSized.Builder<T>(meter, Count, copySite);
        meter.Charge(Count);
        for (var index = 0; index < Count; index++)
        {
            meter.Poll();
            InputSized.Append(builder, _items[index]);
        }
        return InputSized.Freeze(builder);
    }
}
