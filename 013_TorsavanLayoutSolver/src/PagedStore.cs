using System.Collections;

namespace Torsavan.Layout.Solver;

/// <summary>
/// An append-only list stored in a page tree. Appends are amortised constant at the tail;
/// <see cref="Reserve"/> grows the reserve up front, so an operation that reserved its
/// worst case appends without a grow while it runs.
/// </summary>
internal sealed class PagedList<T> : IList<T>
{
    private readonly PageTree<T> _tree;

    private int _count;
    private int _reserved;

    public PagedList(StoreKind store = StoreKind.History) { _tree = new PageTree<T>(store); }

    internal PagedWriteObserver? Writes
    {
        get => _tree.Observer;
        set => _tree.Observer = value;
    }

    public int Count => _count;

    public bool IsReadOnly => true;

    public T this[int index]
    {
        get
        {
            CheckIndex(index);
            return _tree.Read(index);
        }

        set => throw new NotSupportedException("The list is append-only.");
    }

    /// <summary>Grow the reserve by whole pages until at least k more entries fit.</summary>
    public void Reserve(int k)
    {
        // Reserve adds whole pages only. Example: with 0 entries and 0 reserved, Reserve(100) adds
        // two pages and leaves 128 reserved.
        while (_reserved - _count < k)
        {
            Grow();
        }
    }

    public void Append(T value)
    {
        // After a Reserve(k), the next k appends never take this branch.
        if (_count == _reserved)
        {
            Grow();
        }

        _tree.PlaceEntry(_count, value);
        _count++;
    }

    public void SetAt(int index, T value)
    {
        CheckIndex(index);
        _tree.PlaceEntry(index, value);
    }

    /// <summary>One page added at the tail.</summary>
    private void Grow()
    {
        // _reserved is always a multiple of Width, so each new page starts on a page boundary.
        _tree.AddPage(_reserved);
        _reserved += PageTree<T>.Width;
    }

    private void CheckIndex(int index)
    {
        if ((uint)index >= (uint)_count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }
    }

    public int IndexOf(T item)
    {
        EqualityComparer<T> comparer = EqualityComparer<T>.Default;
        for (int index = 0; index < _count; index++)
        {
            if (comparer.Equals(_tree.Read(index), item))
            {
                return index;
            }
        }

        return -1;
    }

    public bool Contains(T item) => IndexOf(item) >= 0;

    public void CopyTo(T[] array, int arrayIndex)
    {
        ArgumentNullException.ThrowIfNull(array);
        // Subtracting instead of adding avoids int overflow on large arrayIndex.
        if (arrayIndex < 0 || array.Length - arrayIndex < _count)
        {
            throw new ArgumentOutOfRangeException(nameof(arrayIndex));
        }

        for (int index = 0; index < _count; index++)
        {
            array[arrayIndex + index] = _tree.Read(index);
        }
    }

    public IEnumerator<T> GetEnumerator()
    {
        for (int index = 0; index < _count; index++)
        {
            yield return _tree.Read(index);
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    void ICollection<T>.Add(T item) => throw new NotSupportedException("The list is append-only.");
    void ICollection<T>.Clear() => throw new NotSupportedException("The list is append-only.");
    bool ICollection<T>.Remove(T item) => throw new NotSupportedException("The list is append-only.");
    void IList<T>.Insert(int index, T item) => throw new NotSupportedException("The list is append-only.");
    void IList<T>.RemoveAt(int index) => throw new NotSupportedException("The list is append-only.");
}

/// <summary>
/// A 64-ary radix tree of pages: level-0 pages hold entries, the levels above hold child
/// references. When the root is full, a new root is placed above it holding the old root
/// as its first reference. Every write is reported to an observer.
/// </summary>
internal sealed class PageTree<T>
{
    private readonly StoreKind _store;
    internal const int Bits = 6;
    internal const int Width = 1 << Bits;
    private const int Mask = Width - 1;
    /// <summary>
    /// 64^5 = 2^30 entries at most.
    /// </summary>
    private const int MaxDepth = 5; // 2^30 entries.

    private object? _root; // The page of level depth - 1: a T[] at height 0, an object[] above.
    private int _depth;    // Zero until the first page exists.

    /// <summary>The store kind this tree reports its writes under.</summary>
    public PageTree(StoreKind store) { _store = store; }

    internal PagedWriteObserver? Observer { get; set; }

    public int Depth => _depth;

    /// <summary>
    /// index &amp; Mask is the slot within the leaf. Example: index 130 is slot 2 of the leaf
    /// covering 128..191.
    /// </summary>
    public T Read(int index) => Leaf(index)[index & Mask];

    /// <summary>
    /// Add the page starting at the given index, placing a new root above the old one when
    /// the old root is full and creating any missing reference pages on the way down.
    /// </summary>
    public void AddPage(int index)
    {
        if (_depth == 0)
        {
            CreateFirstPage();
            return;
        }

        // A tree of this depth covers 64^depth entries. Depth 1 covers 0..63, so adding the page
        // at 64 needs a new root above it.
        if (index == 1 << (Bits * _depth))
        {
            if (_depth == MaxDepth)
            {
                // Unreachable through the engine: counts are capped far below 2^30.
                throw new InvalidOperationException(
                    "Solver defect: a history list was asked to grow past 2^30 entries. " +
                    "The system's count limits should have refused the call.");
            }

            CreateRoot();
        }

        // The root sits at level depth - 1 and always exists; only the reference pages between it
        // and the leaf may be missing.
        for (int level = _depth - 2; level > 0; level--)
        {
            if (!Exists(index, level))
            {
                CreateNode(index, level);
            }
        }

        // The leaf is always created anew. Calling AddPage again for an existing page replaces
        // that page, and the event reports it as replaced.
        CreateNode(index, 0);
    }

    /// <summary>Writes an entry into its page.</summary>
    public void PlaceEntry(int index, T value)
    {
        Leaf(index)[index & Mask] = value;
        Emit(PagedWriteKind.EntryPlaced, -1, index, index + 1, -1);
    }

    /// <summary>A direct read of the source slot and write of the destination — no staging buffer.</summary>
    public void CopyEntry(int from, int to)
    {
        // Both slots must already lie in existing pages.
        Leaf(to)[to & Mask] = Leaf(from)[from & Mask];
        Emit(PagedWriteKind.EntryCopied, -1, to, to + 1, from);
    }

    private void CreateFirstPage()
    {
        bool reused = _root != null;
        _root = new T[Width];
        _depth = 1;
        Emit(PagedWriteKind.PageCreated, 0, 0, Width, -1, reused);
    }

    private void CreateNode(int index, int level)
    {
        var holder = (object[])Node(index, level + 1);
        // A child at this level is selected by the index bits of the level above it.
        int slot = (index >> (Bits * (level + 1))) & Mask;
        bool reused = holder[slot] != null;
        holder[slot] = level == 0 ? new T[Width] : new object[Width];
        // span is the number of entries the new node covers. Example: index 130 at level 0 gives
        // span 64, first 128 and end 192.
        long span = 1L << (Bits * (level + 1));
        long first = index & ~(span - 1);
        Emit(level == 0 ? PagedWriteKind.PageCreated : PagedWriteKind.InnerNodeCreated,
            level, first, first + span, -1, reused);
    }

    private void CreateRoot()
    {
        var root = new object[Width];
        // The old root becomes the new root's first reference.
        CopyReference(root, _depth - 1, 0, _root!);
        _root = root;
        _depth++;
        // Capacity at the new depth. Example: depth 2 gives 4096.
        long total = 1L << (Bits * _depth);
        Emit(PagedWriteKind.RootCreated, _depth - 1, 0, total, -1);
    }

    /// <summary>Stores a reference into the node and reports the copy.</summary>
    private void CopyReference(object[] node, int level, long first, object reference)
    {
        long span = 1L << (Bits * (level + 1));
        node[(int)(first / span) & Mask] = reference;
        Emit(PagedWriteKind.ReferenceCopied, level, first, first + span, first);
    }

    private void Emit(PagedWriteKind kind, int level, long first, long end, long source, bool replaced = false)
        => Observer?.Invoke(new PagedWrite(_store, kind, level, first, end, source, replaced));

    private bool Exists(int index, int level)
    {
        var child = (object[])Node(index, level + 1);
        return child[(index >> (Bits * (level + 1))) & Mask] != null;
    }

    private T[] Leaf(int index) => (T[])Node(index, 0);

    private object Node(int index, int level)
    {
        object node = _root!;
        // The walk goes from the root's level down to the requested level, and the index bits of
        // each level pick the child.
        for (int l = _depth - 1; l > level; l--)
        {
            node = ((object[])node)[(index >> (Bits * l)) & Mask];
        }

        return node;
    }
}
