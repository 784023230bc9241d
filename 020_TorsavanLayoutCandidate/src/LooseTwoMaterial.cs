/*
 * Turns a loose two-way scene into drawn nodes, routes and labels, and builds tree records for any
 * trees the scene chose. Merge maps each node to its kind, asks the scene to place everything, and
 * appends the placed results to the caller's builders. TreeRecords then reads the placed route
 * points to lay out each tree's junctions and segments. All allocation and work is charged to the
 * shared stage budget.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

internal static class LooseTwoMaterial
{
    /// <summary>
    /// Same as the full overload, but the tree records are discarded.
    /// </summary>
    internal static bool Merge(
        LooseTwoScene scene,
        DomainRequest request,
        Dyadic d,
        IReadOnlyDictionary<NodeId, Box32> boxes,
        ImmutableArray<DrawnNode32>.Builder nodes,
        ImmutableArray<DrawnRoute32>.Builder routes,
        ImmutableArray<DrawnLabel32>.Builder labels,
        IReadOnlyList<DrawnLane32> lanes,
        StageBudget b,
        out string? failure) =>
        Merge(scene, request, d, boxes, nodes, routes, labels, lanes, b, out failure, out _);

    internal static bool Merge(
        LooseTwoScene scene,
        DomainRequest request,
        Dyadic d,
        IReadOnlyDictionary<NodeId, Box32> boxes,
        ImmutableArray<DrawnNode32>.Builder nodes,
        ImmutableArray<DrawnRoute32>.Builder routes,
        ImmutableArray<DrawnLabel32>.Builder labels,
        IReadOnlyList<DrawnLane32> lanes,
        StageBudget b,
        out string? failure,
        out ImmutableArray<Materializer.TreeRecord32> trees)
    {
        // Trees stay empty when placement fails or when the scene chose no trees.
        trees = ImmutableArray<Materializer.TreeRecord32>.Empty;
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(request);
        var budget = b;
        var kinds = InputSized.Map<NodeId, ShapeKind>(
            budget, request.Nodes.Length, "materializer.looseTwoKinds");
        // Each node costs one budget step, and a repeated Id keeps the last kind.
        foreach (var node in request.Nodes)
        {
            b.Step();
            kinds[node.Id] = node.Kind;
        }

        // A null result means placement failed, with the failure text coming from Place, and
        // nothing is appended here.
        if (scene.Place(d, boxes, kinds, routes, labels, lanes, b, out failure, out var treeChoices) is not
            var (looseNodes, looseRoutes, looseLabels))
        {
            return false;
        }

        nodes.AddRange(looseNodes);
        routes.AddRange(looseRoutes);
        labels.AddRange(looseLabels);
        if (!treeChoices.IsEmpty)
        {
            trees = TreeRecords(treeChoices, looseRoutes, b);
        }

        return true;
    }

    /// <summary>
    /// Returns lane unchanged when loose is default or empty; otherwise the loose records follow
    /// the lane records.
    /// </summary>
    internal static ImmutableArray<Materializer.TreeRecord32> WithTrees(
        ImmutableArray<Materializer.TreeRecord32> lane,
        ImmutableArray<Materializer.TreeRecord32> loose) =>
        loose.IsDefaultOrEmpty ? lane : lane.AddRange(loose);

    private static ImmutableArray<Materializer.TreeRecord32> TreeRecords(
        ImmutableArray<TreeChoice> trees,
        ImmutableArray<DrawnRoute32> routes,
        StageBudget b)
    {
        var records = InputSized.Builder<Materializer.TreeRecord32>(
            b, trees.Length, "looseParallel.treeRecords");
        foreach (var tree in trees)
        {
            var size = tree.Members.Length;
            // This charge covers the nested scan below, which compares every route against every
            // tree member.
            b.Charge(1L + (3L * size) + (2L * routes.Length));
            var points = InputSized.List<ImmutableArray<(float X, float Y)>>(
                b, size, "looseParallel.treePoints");
            foreach (var edge in tree.Members)
            {
                foreach (var route in routes)
                {
                    if (route.Id.Equals(edge))
                    {
                        points.Add(route.Points);
                    }
                }
            }

            // The fan is the shared end of the tree: for a join it is the last point of the first
            // member's route, otherwise that route's first point.
            var fan = tree.Join ? points[0][^1] : points[0][0];
            var junctions = InputSized.Builder<(string Id, (float X, float Y) Point, EdgeId Member, string Side)>(
                b, size - 1, "looseParallel.junctions");
            var segments = InputSized.Builder<(string Id, (float X, float Y) From, (float X, float Y) To, int LowMember, int HighMember)>(
                b, size - 1, "looseParallel.segments");
            // Each member after the first (for a join) or before the last (otherwise) gets one
            // junction and one segment. For example, with three joining members, j1 sits at member
            // 1's second-last point and s1 runs to member 2's second-last point, covering members
            // 1–2. Then j2 sits at member 2's second-last point and s2 runs to the fan, covering
            // members 1–3.
            for (var first = 0; first < size - 1; first++)
            {
                var middle = tree.Join ? first + 1 : first;
                var intermediate = tree.Join ? points[middle][^2] : points[middle][1];
                var corner = tree.Join ? points[middle][^3] : points[middle][2];
                // Side points from the junction toward the route point one step further from the
                // fan end.
                junctions.Add((tree.Id + "/j" + Inv.S(first + 1), intermediate, tree.Members[middle], SideTo(intermediate, corner)));
                if (tree.Join)
                {
                    segments.Add((tree.Id + "/s" + Inv.S(first + 1), intermediate, first + 2 < size ? points[first + 2][^2] : fan, 1, first + 2));
                }
                else
                {
                    // Non-join segments run from the fan, or from the previous member's second
                    // point, to this junction, covering members first+1 through size.
                    segments.Add((tree.Id + "/s" + Inv.S(first + 1), first == 0 ? fan : points[first - 1][1], intermediate, first + 1, size));
                }
            }

            records.Add(new(tree, junctions.MoveToImmutable(), segments.MoveToImmutable()));
        }

        return records.MoveToImmutable();
    }

    /// <summary>
    /// Horizontal offset decides first, vertical offset only when X is equal, and identical points
    /// yield Bottom.
    /// </summary>
    private static string SideTo(
        (float X, float Y) from,
        (float X, float Y) to) =>
        to.X < from.X ? "Left" : to.X > from.X ? "Right" : to.Y < from.Y ? "Top" : "Bottom";
}
