using System;
using System.Collections.Immutable;
using System.Numerics;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Routing;
using Side = Torsavan.Layout.Routing.Side;
using static System.BitConverter;

namespace Torsavan.Layout.Evaluation;

/// <summary>
/// Checks a router answer against its own problem and merges it into a drawing the caller already holds, so the
/// materializer route contract is checked exactly once.
/// <para>
/// <see cref="Check"/> knows nothing of any drawing model: an answer either carries the identity and the order of the
/// problem it was asked or it does not validate. <see cref="Merge"/> rebuilds the drawing through
/// <see cref="Materializer.Remerge"/> with only the answered routes and labels changed, and <see cref="Compare"/> then
/// checks everything else before the drawing may stand in validation's seat.
/// </para>
/// </summary>
internal static class RouterOutputChecks
{
    /// <summary>
    /// The meter site the whole merge charges its sizing to: one shared name for the route and label scans and the
    /// replacement tables.
    /// </summary>
    private const string Site = "Evaluation.router.merge";

    /// <summary>
    /// Checks a solution against the problem it purports to answer, identities first, before a single answer is
    /// read. Sides, endpoints and label sizes compare in the problem's own order: edges are distinct in their edge-id
    /// sequence, so the route whose edge identity is the target guards its placement. A meter that cannot pay for the
    /// scans yields <see cref="RouterOutputVerdict.Halted"/>.
    /// </summary>
    internal static RouterOutputVerdict Check(RoutingProblem problem, RoutingSolution solution, RouterMeter meter)
    {
        // Three fixed charges pay for the identity checks below, and they are taken before any
        // part of the answer is read.
        if (!meter.TryCharge(3))
        {
            return RouterOutputVerdict.Halted;
        }
        if (!string.Equals(solution.ProblemIdentity, problem.Identity, StringComparison.Ordinal))
        {
            return RouterOutputVerdict.Of(RouterOutputFault.ProblemIdentity, "");
        }
        // The search space is compared ordinally against this exact string. An answer from any
        // other search configuration is refused, even when its routes would otherwise pass.
        if (!string.Equals(solution.SearchSpaceIdentity,
            "torsavan-router-search/3;domain=sp1;segments=ascending-uncapped;pairs=supplied-distinct;tracks=near-midpoint-lower-first;events=ev5;midpoints=1;labels=lb5;order=or3;backtrack=chronological",
            StringComparison.Ordinal))
        {
            return RouterOutputVerdict.Of(RouterOutputFault.SearchSpace, "");
        }
        // A present identity is the only check made on the alternative.
        if (string.IsNullOrEmpty(solution.AlternativeIdentity))
        {
            return RouterOutputVerdict.Of(RouterOutputFault.AlternativeIdentity, "");
        }

        var edges = problem.Edges;
        var routes = solution.Routes;
        // Routes pair with edges by position, so the counts must agree before either is indexed. A
        // default array is refused here rather than read.
        if (routes.IsDefault || routes.Length != edges.Length)
        {
            return RouterOutputVerdict.Of(RouterOutputFault.RouteSet, "");
        }
        if (!meter.TryCharge(routes.Length))
        {
            return RouterOutputVerdict.Halted;
        }
        long points = 0;
        foreach (var route in routes)
        {
            // Null routes and default point arrays count zero only for this charge; the loop below
            // refuses them. The sum is a long so a large answer cannot overflow it.
            points += route is null || route.Points.IsDefault ? 0 : route.Points.Length;
        }
        // This pays for both node searches and every point compared. For example, 10 routes, 100
        // nodes and 60 points cost 10 * (2 + 7) + 60 = 150.
        if (!meter.TryCharge((routes.Length * (2 + Log(problem.Nodes.Length))) + points))
        {
            return RouterOutputVerdict.Halted;
        }
        for (var i = 0; i < routes.Length; i++)
        {
            var route = routes[i];
            var edge = edges[i];
            // The route must name the edge at its own index, so answers in any other order fail
            // here.
            if (route is null || !string.Equals(route.EdgeId, edge.Id, StringComparison.Ordinal))
            {
                return RouterOutputVerdict.Of(RouterOutputFault.RouteSet, edge.Id);
            }
            // The answered side pair must be one the edge offers.
            if (!edge.PortPairs.Any(p => p.From == route.FromSide && p.To == route.ToSide))
            {
                return RouterOutputVerdict.Of(RouterOutputFault.Sides, edge.Id);
            }
            var from = NodeOf(problem, edge.From);
            var to = NodeOf(problem, edge.To);
            // Only the first and last points are tied to the node ports, and they must match bit
            // for bit. Interior points are not checked here.
            if (route.Points.IsDefault || route.Points.Length < 2 || from is null || to is null ||
                !Same(PortOf(from, route.FromSide), route.Points[0]) ||
                !Same(PortOf(to, route.ToSide), route.Points[^1]))
            {
                return RouterOutputVerdict.Of(RouterOutputFault.Endpoints, edge.Id);
            }
        }
        var placed = solution.Labels;
        var expected = 0;
        foreach (var edge in edges)
        {
            if (edge.Label is not null)
            {
                expected++;
            }
        }
        if (placed.IsDefault || placed.Length != expected)
        {
            return RouterOutputVerdict.Of(RouterOutputFault.LabelSet, "");
        }
        // There is one flag per edge, indexed by edge position, so a second placement for the same
        // edge is caught. A null result means the meter refused the allocation.
        var supplied = InputSized.Slots<bool>(meter, edges.Length, Site + ".labels");
        if (supplied is null || !meter.TryCharge(placed.Length * (2 + Log(edges.Length))))
        {
            return RouterOutputVerdict.Halted;
        }
        foreach (var label in placed)
        {
            var index = label is null ? -1 : EdgeIndex(edges, label.EdgeId);
            // This refuses a label that is null, names no edge, names an edge without a label
            // size, or repeats an edge already placed.
            if (index < 0 || edges[index].Label is not { } size || supplied[index])
            {
                return RouterOutputVerdict.Of(RouterOutputFault.LabelSet, label?.EdgeId ?? "");
            }
            supplied[index] = true;
            // Sizes compare by bits, so 0 and -0 differ, and a NaN matches only an identical NaN.
            if (!SameBits(label.Box.Width, size.Width) || !SameBits(label.Box.Height, size.Height))
            {
                return RouterOutputVerdict.Of(RouterOutputFault.LabelSize, label.EdgeId);
            }
        }
        return RouterOutputVerdict.Ok;
    }

    /// <summary>
    /// Puts the validated route points in place of the answered routes and the placed label boxes in place of the
    /// answered labels, keeping every other route and label as it stands, then rebuilds through
    /// <see cref="Materializer.Remerge"/> and compares the result with the original.
    /// <para>
    /// The rebuild runs under a <strong>proper callee</strong>: its stage budget takes the callee's allowance and the
    /// step's cancellation, and the materializer's own spend and the way it ended are made this meter's by
    /// <see cref="RouterMeter.Absorb"/>.
    /// </para>
    /// </summary>
    /// <param name="verdict">
    /// The reason the drawing stands or falls. <see cref="RouterOutputVerdict.Halted"/> with a null result means the
    /// meter could not pay or could not absorb the rebuild.
    /// </param>
    internal static MaterializedDrawing Merge(
        ProposalSeam seam, RoutingProblem problem, RoutingSolution solution, RouterMeter meter,
        out RouterOutputVerdict verdict)
    {
        var original = seam.Drawing;
        // Halted is the default, so every null return that sets no other verdict reads as a halt.
        verdict = RouterOutputVerdict.Halted;
        var routes = InputSized.Builder<DrawnRoute32>(meter, original.Routes.Length, Site + ".routes");
        var labels = InputSized.Builder<DrawnLabel32>(meter, original.Labels.Length, Site + ".labels");
        if (routes is null || labels is null ||
            !meter.TryCharge(((original.Routes.Length + original.Labels.Length) * (1 + Log(problem.Edges.Length))) +
                ((long)original.Labels.Length * solution.Labels.Length)))
        {
            return null;
        }
        foreach (var route in original.Routes)
        {
            // A route the problem does not name is carried over as the same instance, which
            // Compare requires.
            var index = EdgeIndex(problem.Edges, route.Id.Value);
            if (index < 0)
            {
                InputSized.Append(routes, route);
                continue;
            }
            // Using the edge index on the solution's routes relies on Check having passed, which
            // fixed their length and order to the problem's edges.
            var answered = solution.Routes[index];
            var points = InputSized.Builder<(float X, float Y)>(meter, answered.Points.Length, Site + ".points");
            if (points is null)
            {
                return null;
            }
            foreach (var point in answered.Points)
            {
                InputSized.Append(points, (point.X, point.Y));
            }
            InputSized.Append(routes, new DrawnRoute32(route.Id, route.From, PlaceOf(answered.FromSide), route.To,
                PlaceOf(answered.ToSide), InputSized.Freeze(points)));
        }
        foreach (var label in original.Labels)
        {
            if (EdgeIndex(problem.Edges, label.Id.Value) < 0)
            {
                InputSized.Append(labels, label);
                continue;
            }
            var placed = LabelOf(solution, label.Id.Value);
            if (placed is null)
            {
                verdict = RouterOutputVerdict.Of(RouterOutputFault.LabelSet, label.Id.Value);
                return null;
            }
            InputSized.Append(labels, new DrawnLabel32(label.Id,
                new Box32(placed.Box.X, placed.Box.Y, placed.Box.Width, placed.Box.Height),
                seam.Adapted.Facts.LabelFontPt[label.Id]));
        }
        var callee = meter.Callee();
        // With no step, the rebuild runs with no cancellation token.
        var stage = new StageBudget(callee.Allowance, meter.Step?.Cancellation ?? default);
        var merged = Materializer.Remerge(seam.Compiled, original, InputSized.Freeze(routes),
            InputSized.Freeze(labels), stage);
        // Any refusal other than an interruption still counts as a completed callee run. An
        // interruption is a cancellation only when the stage stopped for one; otherwise it is
        // budget exhaustion.
        var end = merged.Refusal != MaterializeRefusal.Interrupted ? RouterCalleeEnd.Completed :
            merged.Stop == StageStop.Cancelled ? RouterCalleeEnd.Cancelled : RouterCalleeEnd.BudgetExhausted;
        // The rebuild's spend is absorbed before its drawing is looked at. A failure leaves the
        // verdict Halted.
        if (!meter.Absorb(callee, stage.Spent, end))
        {
            return null;
        }
        var drawing = merged.Drawing;
        if (drawing is null)
        {
            verdict = RouterOutputVerdict.Of(RouterOutputFault.Writer, "");
            return null;
        }
        verdict = Compare(original, drawing, problem, meter);
        // A drawing that fails the comparison is dropped, but its verdict is kept.
        return verdict.Passed ? drawing : null;
    }

    /// <summary>
    /// Any change to the nodes, lanes or departure is a <see cref="RouterOutputFault.ChangedFixedFact"/>. Routes and
    /// labels are walked once in their own order: every entry must keep its identity (and a route its endpoints, a
    /// label its font size), and an entry whose edge the problem does not name must be the very same instance. The
    /// scans are charged: a meter that cannot pay yields <see cref="RouterOutputVerdict.Halted"/>.
    /// </summary>
    internal static RouterOutputVerdict Compare(
        MaterializedDrawing original, MaterializedDrawing merged, RoutingProblem problem, RouterMeter meter)
    {
        // Four units pay for the fixed facts, then each entry pays for its edge search and
        // comparison. For example, 12 routes, 4 labels and 16 edges cost 4 + 16 * 6 = 100.
        if (!meter.TryCharge(4 + ((original.Routes.Length + original.Labels.Length) *
            (2 + Log(problem.Edges.Length)))))
        {
            return RouterOutputVerdict.Halted;
        }
        if (merged.Nodes != original.Nodes || merged.Lanes != original.Lanes ||
            merged.DepartureLength != original.DepartureLength ||
            !string.Equals(merged.DepartureJson, original.DepartureJson, StringComparison.Ordinal))
        {
            return RouterOutputVerdict.Of(RouterOutputFault.ChangedFixedFact, "");
        }
        if (merged.Routes.Length != original.Routes.Length)
        {
            return RouterOutputVerdict.Of(RouterOutputFault.ChangedRoute, "");
        }
        for (var i = 0; i < original.Routes.Length; i++)
        {
            var route = original.Routes[i];
            var other = merged.Routes[i];
            // An answered entry may be a new instance. Only an entry the problem does not name
            // must be the same reference.
            var answered = EdgeIndex(problem.Edges, route.Id.Value) >= 0;
            if (!route.Id.Equals(other.Id) || !route.From.Equals(other.From) || !route.To.Equals(other.To) ||
                (!answered && !ReferenceEquals(route, other)))
            {
                return RouterOutputVerdict.Of(RouterOutputFault.ChangedRoute, route.Id.Value);
            }
        }
        if (merged.Labels.Length != original.Labels.Length)
        {
            return RouterOutputVerdict.Of(RouterOutputFault.ChangedLabel, "");
        }
        for (var i = 0; i < original.Labels.Length; i++)
        {
            var label = original.Labels[i];
            var other = merged.Labels[i];
            var answered = EdgeIndex(problem.Edges, label.Id.Value) >= 0;
            if (!label.Id.Equals(other.Id) || label.FontPt != other.FontPt || (!answered && !ReferenceEquals(label, other)))
            {
                return RouterOutputVerdict.Of(RouterOutputFault.ChangedLabel, label.Id.Value);
            }
        }
        return RouterOutputVerdict.Ok;
    }

    /// <summary>
    /// The base-two logarithm rounded up, at least one: a charge always covers the binary-search reads it precedes.
    /// </summary>
    private static long Log(int n) => n < 2 ? 1 : 64 - BitOperations.LeadingZeroCount((ulong)(n - 1));

    /// <summary>
    /// The edge at an ID's UTF-16 rank, by binary search: the problem sorted its edges by this same order. Returns -1
    /// when no edge matches.
    /// </summary>
    private static int EdgeIndex(ImmutableArray<RouterEdge> edges, string id)
    {
        var low = 0;
        var high = edges.Length - 1;
        while (low <= high)
        {
            // This form of the midpoint cannot overflow the way low + high could.
            var middle = low + ((high - low) >> 1);
            // The comparison must be the same ordinal order the edges were sorted by; any other
            // order would miss edges that are present.
            var order = string.CompareOrdinal(edges[middle].Id, id);
            if (order == 0)
            {
                return middle;
            }
            if (order < 0)
            {
                low = middle + 1;
            }
            else
            {
                high = middle - 1;
            }
        }
        return -1;
    }

    /// <summary>
    /// The node at an ID's UTF-16 rank, by binary search.
    /// </summary>
    private static RouterNode NodeOf(RoutingProblem problem, string id)
    {
        var nodes = problem.Nodes;
        var low = 0;
        var high = nodes.Length - 1;
        while (low <= high)
        {
            var middle = low + ((high - low) >> 1);
            var order = string.CompareOrdinal(nodes[middle].Id, id);
            if (order == 0)
            {
                return nodes[middle];
            }
            if (order < 0)
            {
                low = middle + 1;
            }
            else
            {
                high = middle - 1;
            }
        }
        return null;
    }

    /// <summary>
    /// The answered placement of an edge's label, or <c>null</c> when the router placed none: identities are distinct
    /// in this vector, so the first is the only one.
    /// </summary>
    private static PlacedLabel LabelOf(RoutingSolution solution, string edge)
    {
        foreach (var label in solution.Labels)
        {
            if (string.Equals(label.EdgeId, edge, StringComparison.Ordinal))
            {
                return label;
            }
        }
        return null;
    }

    /// <summary>
    /// Any side that is not Left, Right or Top is treated as Bottom.
    /// </summary>
    private static Point PortOf(RouterNode node, Side side) =>
        side == Side.Left ? node.Left :
        side == Side.Right ? node.Right :
        side == Side.Top ? node.Top : node.Bottom;

    /// <summary>
    /// Any side that is not Left, Right or Top maps to Bottom.
    /// </summary>
    private static PhysicalPlace PlaceOf(Side side) =>
        side == Side.Left ? PhysicalPlace.Left :
        side == Side.Right ? PhysicalPlace.Right :
        side == Side.Top ? PhysicalPlace.Top : PhysicalPlace.Bottom;

    private static bool SameBits(float a, float b) => SingleToInt32Bits(a) == SingleToInt32Bits(b);

    private static bool Same(Point a, Point b) => SameBits(a.X, b.X) && SameBits(a.Y, b.Y);
}
