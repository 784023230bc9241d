namespace Flowcharts.Core.ZOrder;

/// <summary>
/// Owns-the-floor-walk and stack-model arithmetic for the Z-order rules (RTS-S002-AC08, -AC17).
/// Stateless; every predicate reads the live stack it is handed and caches nothing.
/// </summary>
public static class ZStackModel
{
    /// <summary>The prefix test RTS-S002-AC08 names: starts-with, ordinal.</summary>
    /// <remarks>
    /// An empty name is never Torsavan-owned, so it never stops the floor walk.
    /// </remarks>
    public static bool IsTorsavanOwned(string name, ZStackPrefixes prefixes)
    {
        // A null prefix set is a caller error, but a null or empty name is simply not owned.
        if (prefixes is null) throw new ArgumentNullException(nameof(prefixes));
        if (string.IsNullOrEmpty(name)) return false;

        // Product and peer prefixes count alike; the first ordinal match wins, so their order does
        // not matter.
        foreach (string prefix in prefixes.ProductPrefixes)
        {
            if (name.StartsWith(prefix, StringComparison.Ordinal)) return true;
        }
        foreach (string peerPrefix in prefixes.PeerProductPrefixes)
        {
            if (name.StartsWith(peerPrefix, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// The index the floor walk stops at: the first element in the supplied order that is
    /// Torsavan-owned, not one of its own companions (so a label is stepped over) and not floor-marked.
    /// </summary>
    public static int ComputeFloorIndex(IReadOnlyList<ZShapeEntry> entries, ZStackPrefixes prefixes)
    {
        if (entries is null) throw new ArgumentNullException(nameof(entries));
        if (prefixes is null) throw new ArgumentNullException(nameof(prefixes));

        foreach (ZShapeEntry entry in entries)
        {
            // The walk returns the entry's own Index, not its list position, so the order handed
            // in decides which shape is found first.
            if (StopsTheWalk(entry, prefixes)) return entry.Index;
        }

        // No stopping shape anywhere: the floor falls past the bottom of the stack.
        return entries.Count + 1;
    }

    /// <summary>The <see cref="ComputeFloorIndex(IReadOnlyList{ZShapeEntry},ZStackPrefixes)"/> predicate for one entry.</summary>
    public static bool StopsTheWalk(ZShapeEntry entry, ZStackPrefixes prefixes)
    {
        if (prefixes is null) throw new ArgumentNullException(nameof(prefixes));

        // A producer companion rides the walk, never stops it.
        if (IsCompanion(entry.Name, prefixes)) return false;

        if (!IsTorsavanOwned(entry.Name, prefixes)) return false;

        // An owned shape the user has floor-marked is stepped over like a foreign one.
        return !entry.IsFloorMarked;
    }

    /// <summary>
    /// The live stack re-based to exclude one entry (RTS-S004-AC05(iii)). A consumer that
    /// measures where one shape sits relative to the others measures against the stack
    /// without the shape being measured. Ordering is preserved.
    /// </summary>
    public static IReadOnlyList<ZShapeEntry> RebaseWithoutMover(
        IReadOnlyList<ZShapeEntry> liveEntries, int moverIndex)
    {
        if (liveEntries is null) throw new ArgumentNullException(nameof(liveEntries));

        // Capacity never goes negative, so an empty stack is accepted.
        var list = new List<ZShapeEntry>(Math.Max(0, liveEntries.Count - 1));
        foreach (ZShapeEntry entry in liveEntries)
        {
            // Drop the mover and close the hole it leaves: entries above it move down one.
            if (entry.Index == moverIndex) continue;
            // Indices are renumbered so the list stays contiguous: with the mover at 2, entries
            // 1,3,4 become 1,2,3. If no entry has moverIndex, everything above it still moves down
            // one.
            list.Add(entry with { Index = entry.Index > moverIndex ? entry.Index - 1 : entry.Index });
        }
        return list;
    }

    /// <summary>
    /// Push-to-back order for a selection: names sorted by descending position, so each
    /// successive move lands under the shapes already moved. Empty input yields an empty result.
    /// </summary>
    public static IReadOnlyList<string> OrderForPushToBack(IReadOnlyList<ZSelectionEntry> selection)
    {
        if (selection is null) throw new ArgumentNullException(nameof(selection));

        List<ZSelectionEntry> ordered = new(selection);
        // Right is compared to left for descending order; positions 1,5,3 yield the names at 5, 3,
        // 1. List.Sort is unstable, so equal positions may come out in either order.
        ordered.Sort(static (left, right) => right.Position.CompareTo(left.Position));
        return ordered.ConvertAll(static entry => entry.Name);
    }

    /// <summary>Which slice members moved relative to their baseline, and in which direction (RTS-S004-AC02/AC03).</summary>
    /// <remarks>
    /// A member whose position dropped is marked; one whose position rose is unmarked; an unmoved
    /// member yields nothing. A shape-count, stamp, size or identity mismatch abandons the whole
    /// reconciliation.
    /// </remarks>
    public static IReadOnlyList<FloorMarkWrite> ReconcileMarks(
        SelectionZOrderSnapshot baseline, SelectionZOrderSnapshot current)
    {
        if (baseline is null) throw new ArgumentNullException(nameof(baseline));
        if (current is null) throw new ArgumentNullException(nameof(current));

        // The count and stamp checks come first and cost nothing; any difference means the stack
        // changed by other means and no mark is trustworthy.
        if (baseline.ShapeCount != current.ShapeCount) return Array.Empty<FloorMarkWrite>();
        if (baseline.SelfReorderStamp != current.SelfReorderStamp) return Array.Empty<FloorMarkWrite>();

        // The same slice, resolved again after the post-ack settle.
        if (baseline.Shapes.Count != current.Shapes.Count) return Array.Empty<FloorMarkWrite>();

        var byId = new Dictionary<int, ZSelectedShape>(baseline.Shapes.Count);
        foreach (ZSelectedShape shape in baseline.Shapes)
        {
            // A duplicate ID keeps the last baseline shape seen.
            byId[shape.Id] = shape;
        }

        var marks = new List<FloorMarkWrite>();
        foreach (ZSelectedShape shape in current.Shapes)
        {
            // Identity by stable ID (RTS-S004-AC03): a different ID is abandonment, not partial match.
            if (!byId.TryGetValue(shape.Id, out ZSelectedShape baselineShape)) return Array.Empty<FloorMarkWrite>();

            // A lower position means the shape was pushed down, so it is marked; a higher one
            // means it was raised, so the mark is cleared.
            if (shape.Position < baselineShape.Position)
                marks.Add(new FloorMarkWrite(shape.Name, true));
            else if (shape.Position > baselineShape.Position)
                marks.Add(new FloorMarkWrite(shape.Name, false));
        }
        return marks;
    }

    /// <summary>
    /// Container names for the sweep: the last prefix entry (the root) drains first, and within
    /// a prefix column entries are ordered by descending index so each push-to-back lands under
    /// what is already down.
    /// </summary>
    public static IReadOnlyList<string> OrderContainersForSweep(
        IReadOnlyList<ZShapeEntry> entries, ZStackPrefixes prefixes)
    {
        if (entries is null) throw new ArgumentNullException(nameof(entries));
        if (prefixes is null) throw new ArgumentNullException(nameof(prefixes));

        var ordered = new List<string>();
        // Iterate the container prefix sets bottom-up: the last (root-most) set drains first.
        for (int setIndex = prefixes.ContainerPrefixesBottomUp.Count - 1; setIndex >= 0; setIndex--)
        {
            // An entry matching several container prefixes is listed once per matching set.
            string setPrefix = prefixes.ContainerPrefixesBottomUp[setIndex];
            var column = new List<ZShapeEntry>();
            foreach (ZShapeEntry entry in entries)
            {
                // Unlike the companion check, a container prefix is not skipped when empty; an
                // empty prefix matches every named entry.
                if (!string.IsNullOrEmpty(entry.Name) && entry.Name.StartsWith(setPrefix, StringComparison.Ordinal))
                    column.Add(entry);
            }
            column.Sort(static (left, right) => right.Index.CompareTo(left.Index));
            foreach (ZShapeEntry entry in column) ordered.Add(entry.Name);
        }
        return ordered;
    }

    /// <summary>The number of slots a push-down must travel: the mover's index minus the floor.</summary>
    public static int StepsTo(int fromIndex, int toIndex) => fromIndex - toIndex;

    /// <summary>
    /// Empty companion prefixes are skipped, since StartsWith with an empty string would match
    /// every name.
    /// </summary>
    private static bool IsCompanion(string name, ZStackPrefixes prefixes)
    {
        if (string.IsNullOrEmpty(name)) return false;
        foreach (string prefix in prefixes.CompanionPrefixes)
        {
            if (!string.IsNullOrEmpty(prefix) && name.StartsWith(prefix, StringComparison.Ordinal)) return true;
        }
        return false;
    }
}
