namespace Torsavan.Layout.Routing.Rules;

using System.Collections.Immutable;
using System.Globalization;
using Torsavan.Layout.Routing.Geometry;
using Torsavan.Layout.Routing.Metering;
using Torsavan.Layout.Routing.Model;
using Torsavan.Layout.Routing.Validation;

/// <summary>The outcome of checking a problem and its normalized output.</summary>
internal sealed record CheckReport(ValidationFailure? InvalidProblem, ImmutableArray<Violation> Violations)
{
    /// <summary>Gets a value indicating whether the normalized output satisfied problem and scene validation and no crate rule.</summary>
    public bool Accepted => InvalidProblem is null && Violations.IsEmpty;
}

/// <summary>
/// The externally built verifier (decision 1.5). It accepts <b>normalized</b> output and differs from an in-router
/// checker in one way that matters: a rule that cannot hold reports a violation rather than trusting that the
/// builder "already handled" the case. The external checker inspects candidate shapes and reports whether they
/// satisfy this crate's rules, adding only geometry-independent problem validation around them.
/// </summary>
/// <remarks>
/// Every rule runs over every edge; the checker never assumes the builder skipped anything (decision 1.5). The
/// collected violations are sorted by <c>(EdgeID, Code, OtherID)</c> so output order never leaks builder order
/// (L14), and the sort and its per-violation string comparisons are metered by the longest report text.
/// </remarks>
internal static class SolutionChecker
{
    /// <summary>Validates original geometry before checking candidate output.</summary>
    public static CheckReport CheckProblem(
        RoutingProblem problem,
        ImmutableArray<RoutedEdge> routes,
        ImmutableArray<PlacedLabel> labels,
        MeterGate gate)
    {
        // Only the problem is null-checked here; default route or label arrays are reported as
        // violations by Check instead of being thrown.
        ArgumentNullException.ThrowIfNull(problem);
        var validation = ProblemValidator.Validate(problem, gate);
        if (validation is not null)
        {
            // An invalid problem stops the check before any scene is prepared, so no rule runs
            // against unvalidated geometry.
            return new CheckReport(validation, ImmutableArray<Violation>.Empty);
        }
        var scene = Torsavan.Layout.Routing.Preparation.ScenePreparer.Prepare(problem, gate);
        return new CheckReport(null, Check(new RuleContext(scene, gate), routes, labels));
    }

    /// <summary>Runs every rule over the normalized output and returns the sorted violations.</summary>
    /// <param name="ctx">The validated scene and the shared gate.</param>
    /// <param name="routes">The normalized routes (any order); entries for unknown edges are reported.</param>
    /// <param name="labels">The normalized labels (any order); entries for unknown edges are reported.</param>
    /// <returns>The violations sorted by <c>(EdgeID, Code, OtherID, Detail)</c>.</returns>
    public static ImmutableArray<Violation> Check(
        RuleContext ctx,
        ImmutableArray<RoutedEdge> routes,
        ImmutableArray<PlacedLabel> labels)
    {
        var scene = ctx.Scene;
        var gate = ctx.Gate;
        var sink = ViolationSink.CollectAll(gate);

        // Admit and map the whole array before closing it: once an edge's map slot is used, a missing
        // route or label must still be reported even if the caller supplies only one invalid item.
        gate.Charge((long)scene.Edges.Length, 5L);
        var routeShapes = new RouteShape?[scene.Edges.Length];
        var routed = new bool[scene.Edges.Length];
        var placed = new LabelPlacement?[scene.Edges.Length];
        var labelled = new bool[scene.Edges.Length];

        if (routes.IsDefault)
        {
            sink.Report(RuleCodes.SolutionCompleteness, null, null, () => "The route array is default.");
            // After a default array is reported it is replaced with an empty one, so the loops
            // below still run and then report every edge as missing.
            routes = ImmutableArray<RoutedEdge>.Empty;
        }
        if (labels.IsDefault)
        {
            sink.Report(RuleCodes.SolutionCompleteness, null, null, () => "The label array is default.");
            labels = ImmutableArray<PlacedLabel>.Empty;
        }

        string? previousId = null;
        foreach (var routed0 in routes)
        {
            gate.Charge(1L);
            if (routed0?.EdgeId is null)
            {
                sink.Report(RuleCodes.SolutionCompleteness, null, null, () => "A route entry or its edge ID is null.");
                continue;
            }
            // The order check runs before the edge is mapped, so unknown and duplicate IDs still
            // count as predecessors for ordering.
            CheckOrder(ctx, sink, ref previousId, routed0.EdgeId, "route");
            var index = MapEdge(ctx, sink, routed0.EdgeId, "route");
            if (index < 0)
            {
                continue;
            }
            if (routed[index])
            {
                sink.Report(RuleCodes.SolutionCompleteness, routed0.EdgeId, null, () => "The edge has more than one route.");
                // A duplicate entry is still marked as routed, so a second route is reported as a
                // duplicate and never as a missing route.
                continue;
            }
            // The slot is marked before the side and shape checks, so a malformed route counts as
            // present and is not also reported as missing.
            routed[index] = true;
            if (!routed0.FromSide.IsDefinedSide() || !routed0.ToSide.IsDefinedSide())
            {
                sink.Report(RuleCodes.PortPairNotAllowed, routed0.EdgeId, null, () => "The route names an unknown side.");
                continue;
            }
            var route = RouteShape.TryCreate(gate, scene, scene.Edges[index], routed0.FromSide, routed0.ToSide, routed0.Points, out var failedRule, out var failedDetail);
            if (route is null)
            {
                // When TryCreate returns null it sets failedRule; a null detail falls back to an
                // empty string.
                sink.Report(failedRule!, routed0.EdgeId, null, () => failedDetail ?? string.Empty);
                continue;
            }
            routeShapes[index] = route;
        }

        previousId = null;
        foreach (var placed0 in labels)
        {
            gate.Charge(1L);
            if (placed0?.EdgeId is null)
            {
                sink.Report(RuleCodes.SolutionCompleteness, null, null, () => "A label entry or its edge ID is null.");
                continue;
            }
            CheckOrder(ctx, sink, ref previousId, placed0.EdgeId, "label");
            var index = MapEdge(ctx, sink, placed0.EdgeId, "label");
            if (index < 0)
            {
                continue;
            }
            if (labelled[index])
            {
                sink.Report(RuleCodes.SolutionCompleteness, placed0.EdgeId, null, () => "The edge has more than one label.");
                continue;
            }
            labelled[index] = true;
            var edge = scene.Edges[index];
            if (!edge.HasLabel)
            {
                sink.Report(RuleCodes.LabelSize, placed0.EdgeId, null, () => "A label was placed on an unlabelled edge.");
                continue;
            }
            var box = placed0.Box;
            if (!float.IsFinite(box.X) || !float.IsFinite(box.Y) || !float.IsFinite(box.Width) || !float.IsFinite(box.Height))
            {
                sink.Report(RuleCodes.NonFiniteCoordinate, placed0.EdgeId, null, () => "The label box is not finite.");
                continue;
            }
            // The trailing -1 is passed to Create as it stands.
            placed[index] = LabelPlacement.Create(gate, edge, box, -1);
        }

        var missingScan = gate.AdmitBulk(scene.Edges.Length, 1L);
        for (var index = 0; index < scene.Edges.Length; index++)
        {
            missingScan.Tick();
            if (!routed[index])
            {
                sink.Report(RuleCodes.SolutionCompleteness, scene.Edges[index].Id, null, () => "The edge has no route.");
            }
            if (scene.Edges[index].HasLabel && !labelled[index])
            {
                sink.Report(RuleCodes.SolutionCompleteness, scene.Edges[index].Id, null, () => "The edge's label is missing.");
            }
        }

        var choices = new ChoiceSet(scene.Edges.Length);
        var singleScan = gate.AdmitBulk(scene.Edges.Length, 1L);
        for (var index = 0; index < scene.Edges.Length; index++)
        {
            singleScan.Tick();
            if (routeShapes[index] is { } route)
            {
                RouteLocalRules.Check(ctx, route, sink);
                RouteSceneRules.Check(ctx, route, sink);
                FlowRules.CheckRoute(ctx, route, sink);
                if (placed[index] is { } labelled0)
                {
                    LabelRules.Check(ctx, route, labelled0, sink);
                    FlowRules.CheckOwnLabel(ctx, route, labelled0, sink);
                }

                // Only edges with a valid shape enter the choice set, so any invalid or missing
                // route keeps IsComplete false and skips the global rules.
                choices.Set(new EdgeChoice(route, placed[index]));
            }
        }

        var pairScan = gate.AdmitBulk(scene.Edges.Length, 1L);
        for (var index = 0; index < scene.Edges.Length; index++)
        {
            pairScan.Tick();
            if (routeShapes[index] is not { } route)
            {
                continue;
            }

            // Rerun every inward-candidate pair; geometric recognition can be more permissive than the builder's
            // four textbook offsets, so an index heuristic would overlook a valid return along an adjacent column.
            var otherScan = gate.AdmitBulk(scene.Edges.Length - index - 1, 1L);
            for (var other = index + 1; other < scene.Edges.Length; other++)
            {
                otherScan.Tick();
                if (routeShapes[other] is not { } otherRoute)
                {
                    continue;
                }

                // The gate is polled once per pair, so the quadratic loop can be stopped between
                // pairs.
                gate.Poll();
                RoutePairRules.Check(ctx, route, otherRoute, sink);
                FlowRules.CheckRoutePair(ctx, route, otherRoute, sink);
                if (placed[index] is { } ownLabel)
                {
                    LabelPairRules.CheckLabelVsRoute(ctx, ownLabel, otherRoute, sink);
                    FlowRules.CheckRouteVsLabel(ctx, otherRoute, ownLabel, sink);
                }

                if (placed[other] is { } otherLabel)
                {
                    LabelPairRules.CheckLabelVsRoute(ctx, otherLabel, route, sink);
                    FlowRules.CheckRouteVsLabel(ctx, route, otherLabel, sink);
                }
                if (placed[index] is { } first && placed[other] is { } second)
                {
                    LabelPairRules.CheckLabelVsLabel(ctx, first, second, sink);
                }
            }
        }

        if (choices.IsComplete)
        {
            GlobalRules.CheckComplete(ctx, choices, sink);
        }
        var collected = sink.Violations;
        var sort = gate.AdmitBulk(collected.Count, 1L);
        var longest = 0L;
        foreach (var violation in collected)
        {
            sort.Tick();
            // The longest summed field length bounds the cost of every comparison; the same worst
            // case is charged for each one.
            longest = Math.Max(
                longest,
                (long)(violation.EdgeId?.Length ?? 0) +
                violation.Code.Length +
                (violation.OtherId?.Length ?? 0) +
                violation.Detail.Length);
        }
        // The length is clamped to int range because the sum of four string lengths is held in a
        // long.
        var comparisonCost = WorkUnits.StringCompare((int)Math.Min(longest, int.MaxValue), (int)Math.Min(longest, int.MaxValue));
        gate.Charge((long)collected.Count, 1L);
        var sorted = collected.ToArray();
        MeteredSort.Sort(gate, sorted, ViolationComparer.Instance, comparisonCost);
        gate.Charge((long)sorted.Length, 1L);
        return ImmutableArray.Create(sorted);
    }

    /// <summary>Derives the immutable audit report from a choice set under the caller's active meter.</summary>
    /// <remarks>
    /// The candidate choice is an internal search/proxy representation. An audit value must carry actual
    /// normalized <see cref="RoutedEdge"/> and <see cref="PlacedLabel"/> entries; matching lookup keys are
    /// not proof that the label belongs to that route. A missing label remains distinguishable from completion.
    /// </remarks>
    public static ImmutableArray<Violation> CheckChoices(RuleContext ctx, IChoiceView choices)
    {
        var routes = ImmutableArray.CreateBuilder<RoutedEdge>();
        var labels = ImmutableArray.CreateBuilder<PlacedLabel>();
        ctx.Gate.Charge((long)choices.EdgeCount, 1L);
        for (var index = 0; index < choices.EdgeCount; index++)
        {
            var choice = choices.Get(index);
            if (choice is null)
            {
                continue;
            }

            routes.Add(new RoutedEdge(
                choice.Route.EdgeId,
                choice.Route.FromSide,
                choice.Route.ToSide,
                choice.Route.Points));
            if (choice.Label is { } placed)
            {
                labels.Add(new PlacedLabel(placed.EdgeId, placed.Box));
            }
        }

        return Check(ctx, routes.ToImmutable(), labels.ToImmutable());
    }

    private static void CheckOrder(
        RuleContext ctx,
        ViolationSink sink,
        ref string? previousId,
        string edgeId,
        string what)
    {
        // The first entry has no predecessor and is never reported.
        if (previousId is not null)
        {
            ctx.Gate.Charge(WorkUnits.StringCompare(previousId.Length, edgeId.Length));
            // Ties also fail the order test, so a repeated ID is reported here as OutputOrder as
            // well as later as a duplicate.
            if (string.CompareOrdinal(previousId, edgeId) >= 0)
            {
                var previous = previousId;
                sink.Report(
                    RuleCodes.OutputOrder,
                    edgeId,
                    previous,
                    () => string.Create(CultureInfo.InvariantCulture, $"The {what} entries are not in ordinal edge-ID order."));
            }
        }
        // The predecessor always advances to the current ID, even after a violation, so one
        // misplaced entry is not reported again against every later one.
        previousId = edgeId;
    }

    private static int MapEdge(RuleContext ctx, ViolationSink sink, string edgeId, string what)
    {
        var index = ctx.Scene.FindEdge(ctx.Gate, edgeId);
        if (index >= 0)
        {
            return index;
        }

        var isFixed = false;
        var routes = ctx.Scene.FixedRoutes;
        // Each fixed route is charged for a full comparison of the edge ID's length, even when the
        // search breaks early.
        ctx.Gate.Charge(routes.Length, WorkUnits.StringCompare(edgeId.Length, edgeId.Length));
        foreach (var route in routes)
        {
            if (string.Equals(route.EdgeId, edgeId, StringComparison.Ordinal))
            {
                isFixed = true;
                break;
            }
        }

        // Fixed and unknown IDs both return -1; only the detail text tells them apart.
        sink.Report(
            RuleCodes.SolutionCompleteness,
            edgeId,
            null,
            () => isFixed
                ? string.Create(CultureInfo.InvariantCulture, $"A {what} was output for a fixed item.")
                : string.Create(CultureInfo.InvariantCulture, $"A {what} names an unknown edge."));
        return -1;
    }
}
