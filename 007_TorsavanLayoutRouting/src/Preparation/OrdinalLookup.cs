using System.Collections.Immutable;
using Torsavan.Layout.Routing.Metering;

namespace Torsavan.Layout.Routing.Preparation;

/// <summary>A canonical-rank (ordinal) sorted index over a read-only input slice, carrying each entry's original position
/// so an id resolves, right after the slice read, to a sorted-order position and everything downstream indexes by it
/// (R33, R289). All work it does is charged to the meter gate (R153/R205). The array exposed for
/// downstream order (<see cref="OrderedPositions"/>) never grows automatically (R397).</summary>
internal sealed class OrdinalLookup
{
    private readonly string[] _sortedIds;
    private readonly int[] _sortedPositions;
    private readonly long _compareUnits;

    private OrdinalLookup(string[] sortedIds, int[] sortedPositions, long compareUnits)
    {
        _sortedIds = sortedIds;
        _sortedPositions = sortedPositions;
        _compareUnits = compareUnits;
    }

    /// <summary>The slice length.</summary>
    public int Count => _sortedIds.Length;

    /// <summary>The original slice positions in canonical-ordinal id order, for downstream order; no growth (R397).</summary>
    public ImmutableArray<int> OrderedPositions => [.._sortedPositions];

    /// <summary>Builds the sorted index over <paramref name="ids"/> and returns it; all work is metered up front (R205).
    /// Each comparison is charged at the bound given by the longest id.</summary>
    public static OrdinalLookup Build(MeterGate gate, IReadOnlyList<string> ids)
    {
        var n = ids.Count;
        var maxLen = 0;
        // Each of the three passes admits its n ticks before looping, so the budget is checked
        // before work starts.
        var maxRead = gate.AdmitBulk(n, 1);
        for (var i = 0; i < n; i++)
        {
            maxRead.Tick();
            maxLen = Math.Max(maxLen, ids[i].Length);
        }

        // One cost per comparison at the longest id, e.g. ids of lengths 3 and 7 charge every
        // comparison as two 7-character strings.
        var compareUnits = WorkUnits.StringCompare(maxLen, maxLen);
        var initial = gate.AdmitBulk(n, 1);
        var positions = new int[n];
        for (var i = 0; i < n; i++)
        {
            initial.Tick();
            positions[i] = i;
        }

        // Sorts positions rather than ids so each sorted entry keeps its original slice index.
        MeteredSort.Sort(gate, positions, new PositionComparer(ids), compareUnits);
        var outgoing = gate.AdmitBulk(n, 1);
        var sorted = new string[n];
        for (var i = 0; i < n; i++)
        {
            outgoing.Tick();
            sorted[i] = ids[positions[i]];
        }

        return new OrdinalLookup(sorted, positions, compareUnits);
    }

    /// <summary>The first repeated id in canonical order, or <c>null</c>; comparisons charged.</summary>
    public string? FirstDuplicate(MeterGate gate)
    {
        // Admits one tick per id though only Count - 1 are taken; an empty or single-id slice
        // never ticks.
        var banked = gate.AdmitBulk(_sortedIds.Length, _compareUnits);
        for (var i = 1; i < _sortedIds.Length; i++)
        {
            banked.Tick();
            // Duplicates are adjacent only because the ids are sorted ordinally.
            if (string.Equals(_sortedIds[i - 1], _sortedIds[i], StringComparison.Ordinal))
            {
                return _sortedIds[i];
            }
        }
        return null;
    }

    /// <summary>Binary-search an id into its original position, or -1 for an unknown id; every probe charged.</summary>
    public int Find(MeterGate gate, string id)
    {
        // The whole search is charged up front at its bound, using the larger of the stored
        // longest-id cost and the probe id's own cost.
        gate.Charge(WorkUnits.BinarySearch(_sortedIds.Length, Math.Max(_compareUnits, WorkUnits.StringCompare(id.Length, id.Length))));
        var low = 0;
        var high = _sortedIds.Length - 1;
        var found = -1;
        while (low <= high)
        {
            var middle = low + ((high - low) / 2);
            var probe = string.CompareOrdinal(_sortedIds[middle], id);
            if (probe == 0)
            {
                found = middle;
                // On a match the search keeps going left, so with duplicate ids the first sorted
                // occurrence wins, which by the tie-break is the lowest original position.
                high = middle - 1;
            }
            else if (probe < 0)
            {
                low = middle + 1;
            }
            else
            {
                high = middle - 1;
            }
        }

        // Maps the sorted index back to the slice position; an empty lookup always gives -1.
        return found < 0 ? -1 : _sortedPositions[found];
    }

    /// <summary>Canonical ordinal order over (id, original position), so equal ids keep their slice order (R33, R271).</summary>
    private sealed class PositionComparer(IReadOnlyList<string> ids) : IComparer<int>
    {
        public int Compare(int a, int b)
        {
            var command = string.CompareOrdinal(ids[a], ids[b]);
            // Ties broken by original position make the sort stable whatever algorithm MeteredSort
            // uses.
            return command != 0 ? command : a.CompareTo(b);
        }
    }
}
