/*
 * Keeps a running record of the route-word search: which edge is being extended and at what
 * segment count, the deepest count any edge has reached, and the latest coupled search bound.
 * DescribeCutoff turns that record into text to append to a cutoff message.
 */
using System.Globalization;
using Torsavan.Layout.Routing.Model;

namespace Torsavan.Layout.Routing.Search;

internal sealed class SearchDiagnostics
{
    public int DeepestEdgeIndex { get; private set; } = -1;

    public int DeepestSegmentCount { get; private set; }

    public int ExtendingEdgeIndex { get; private set; } = -1;

    public int ExtendingSegmentCount { get; private set; }

    public int CoupledBound { get; private set; }

    public void CoupledRound(int bound) => CoupledBound = bound;

    public void Extending(int edgeIndex, int segmentCount)
    {
        ExtendingEdgeIndex = edgeIndex;
        ExtendingSegmentCount = segmentCount;
        // The comparison is strict, so the first edge to reach a given depth keeps the record.
        if (segmentCount > DeepestSegmentCount)
        {
            DeepestSegmentCount = segmentCount;
            DeepestEdgeIndex = edgeIndex;
        }
    }

    public void Idle()
    {
        ExtendingEdgeIndex = -1;
        ExtendingSegmentCount = 0;
    }

    public string DescribeCutoff(Scene scene)
    {
        ArgumentNullException.ThrowIfNull(scene);
        // If nothing has been extended yet, the text is empty.
        if (DeepestEdgeIndex < 0) return string.Empty;
        var completed = string.Create(CultureInfo.InvariantCulture,
            $"; deepest route segment count reached: {DeepestSegmentCount} on edge '{scene.Edges[DeepestEdgeIndex].Id}'");
        if (CoupledBound > 0)
            completed += string.Create(CultureInfo.InvariantCulture, $"; coupled search segment bound: {CoupledBound}");
        // ExtendingEdgeIndex is -1 after Idle, so a cutoff between enumerator calls is reported as
        // outside enumeration.
        return ExtendingEdgeIndex < 0
            ? completed + "; cut off outside route-word enumeration"
            : completed + string.Create(CultureInfo.InvariantCulture,
                $"; cut off while extending edge '{scene.Edges[ExtendingEdgeIndex].Id}' at segment count {ExtendingSegmentCount}");
    }
}
