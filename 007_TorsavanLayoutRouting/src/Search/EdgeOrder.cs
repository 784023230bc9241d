using System.Collections.Immutable;
using Torsavan.Layout.Routing.Metering;
using Torsavan.Layout.Routing.Model;
using Torsavan.Layout.Routing.Rules;

namespace Torsavan.Layout.Routing.Search;

/// <summary>
/// The order in which edges are processed: single-segment constraints
/// first, then labelled edges, then the rest, after which the original
/// order of the edge set breaks every tie.  Determinism is a contract
/// requirement, so no hash iteration or reference identity may influence
/// the result.
/// </summary>
internal static class EdgeOrder
{
    private const int SingleSegmentGroup = 0;
    private const int LabelledGroup = 1;
    private const int OtherGroup = 2;

    // The fixed cost charged for each comparison of the sort.
    private const long UnitsPerComparison = 1;

    public static ImmutableArray<int> Compute(RuleContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        ImmutableArray<SceneEdge> edges = ctx.Scene.Edges;
        int edgeCount = edges.Length;

        // The index list is admitted in bulk and each element is ticked as
        // it is written; the sort runs under the same task-wide budget.
        BulkAdmission admission = ctx.Gate.AdmitBulk(edgeCount, 1);

        int[] order = new int[edgeCount];
        for (int i = 0; i < edgeCount; i++)
        {
            admission.Tick();
            order[i] = i;
        }

        // Every comparison compares two group indexes with the edge index
        // as the tiebreak, so a fixed per-comparison charge is exact.
        MeteredSort.Sort(ctx.Gate, order, new GroupThenIndexComparer(edges), UnitsPerComparison);

        // Materializing the ordering result charges the caller's gate per
        // element.
        ctx.Gate.Charge(edgeCount, 1);
        return ImmutableArray.Create(order);
    }

    private static int Group(SceneEdge edge)
    {
        ArgumentNullException.ThrowIfNull(edge);

        // RequiresSingleSegment is checked before HasLabel, so a labelled single-segment edge goes
        // in group 0.
        if (edge.RequiresSingleSegment)
            return SingleSegmentGroup;

        return edge.HasLabel ? LabelledGroup : OtherGroup;
    }

    private sealed class GroupThenIndexComparer(ImmutableArray<SceneEdge> edges) : IComparer<int>
    {
        public int Compare(int x, int y)
        {
            // For example, edges 0 (other), 1 (labelled) and 2 (single-segment) sort as 2, 1, 0.
            int byGroup = Group(edges[x]).CompareTo(Group(edges[y]));
            return byGroup != 0 ? byGroup : x.CompareTo(y);
        }
    }
}
