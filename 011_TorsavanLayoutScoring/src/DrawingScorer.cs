using System.Collections.Immutable;
using System.Text.Json;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// C3a-1: coordinate-only scoring (control-record Part C, 2026-05-26).
/// </summary>
/// <remarks>
/// <para>
/// <b>R1 — what the public surface returns.</b> Exactly one of an accepted
/// <see cref="ScoreVector"/> or a bounded rejection. A rejected drawing gets no
/// partial scores.
/// </para>
/// <para>
/// <b>Two public entry points.</b> <see cref="Score(AdmittedContext, DomainCheckedDrawing)"/>
/// is the governed gate — it takes a <see cref="DomainCheckedDrawing"/> minted by the same
/// context object. The policy-taking overload scores under a declared policy.
/// <see cref="ScorePlan"/> exists for one caller: the oracle's differential validator, and
/// its <c>internal</c> signature keeps it out of the consumer's reach.
/// </para>
/// <para>
/// The comparison for a declared policy comes from the admitted context, not from this
/// file. An undefined policy value is refused, and <c>reading_forward_dag_v2_provisional</c>
/// scores only with an eligibility proof bound to the token's own context
/// (<see cref="FirstDomainEligibility.Binds"/>) and made under its domain profile.
/// </para>
/// </remarks>
public static class DrawingScorer
{
    /// <summary>
    /// The governed entry point (R5): score a geometry checked against this exact
    /// context, under the context's own policy.
    /// </summary>
    public static ScoreOutcome Score(AdmittedContext context, DomainCheckedDrawing drawing)
    {
        if (context is null) return ScoreOutcome.Reject(ScoreRejection.NullInput, "the admitted context is null");
        if (drawing is null) return ScoreOutcome.Reject(ScoreRejection.NullInput, "the domain-checked drawing is null");
        // Reference equality, not value equality: a token checked against an equal but different
        // context object is still foreign.
        if (!ReferenceEquals(drawing.Context, context))
            return ScoreOutcome.Reject(ScoreRejection.ForeignDomainCheck,
                "the drawing was domain-checked in another context object; check it in this one");
        return ScorePlan(context.Request, drawing.Plan, context.Comparison, context.Provenance, drawing.Profile);
    }

    /// <summary>
    /// Under a declared policy.
    /// </summary>
    /// <remarks>
    /// The comparison is taken from the token's admitted context
    /// (<c>context.ComparisonFor(policy)</c>); the selection is checked against that
    /// context, never used to bypass it. A value that is not one of the defined
    /// <see cref="ComparisonPolicy"/> cases is rejected before anything else.
    /// </remarks>
    public static ScoreOutcome Score(AdmittedContext context, DomainCheckedDrawing drawing, ComparisonPolicy policy, FirstDomainEligibility? eligibility)
    {
        // The policy is checked before the null checks, so an out-of-range enum value is reported
        // as UndefinedPolicy even when other arguments are null.
        if (!ComparisonPolicies.IsDefined(policy))
            return ScoreOutcome.Reject(ScoreRejection.UndefinedPolicy, $"comparison policy {(int)policy} is not a defined ComparisonPolicy value");
        if (context is null) return ScoreOutcome.Reject(ScoreRejection.NullInput, "the admitted context is null");
        if (drawing is null) return ScoreOutcome.Reject(ScoreRejection.NullInput, "the domain-checked drawing is null");
        if (!ReferenceEquals(drawing.Context, context))
            return ScoreOutcome.Reject(ScoreRejection.ForeignDomainCheck,
                "the drawing was domain-checked in another context object; check it in this one");

        // Only this policy needs an eligibility proof. The other defined policies score straight
        // away with the comparison the context gives them.
        if (policy == ComparisonPolicy.ReadingForwardDagV2)
        {
            if (eligibility is null)
                return ScoreOutcome.RejectDomain(PolicyDomainCause.NoEligibilityProof,
                    "reading-forward-dag-v2-provisional needs a first-domain eligibility proof bound to this request; none was given");
            if (!eligibility.Binds(context))
                return ScoreOutcome.RejectDomain(PolicyDomainCause.ForeignEligibilityProof,
                    $"the eligibility proof was made for context {eligibility.ContextIdentity}, not for this context object ({context.Identity})");
            // A proof that binds this context can still have been made under another domain
            // profile, so the profile is compared separately.
            if (eligibility.Profile != context.Profile)
                return ScoreOutcome.RejectDomain(PolicyDomainCause.DomainProfileMismatch,
                    $"the eligibility proof was made under {DomainProfiles.NameOf(eligibility.Profile)}, but the context was admitted under {DomainProfiles.NameOf(context.Profile)}");
        }

        // The comparison always comes from the context for the chosen policy. The caller's
        // selection picks among the context's comparisons and never supplies one.
        return ScorePlan(context.Request, drawing.Plan, context.ComparisonFor(policy), context.Provenance, drawing.Profile);
    }

    /// <summary>
    /// The regression gate (R15): without a fresh run's bounded measurement record an
    /// accepted score is never reported as passed. The status rides outside the score
    /// result — an accepted score carries <see cref="ScoreRejection.MissingMeasurement"/>,
    /// a rejected one carries its own rejection.
    /// </summary>
    internal static RegressionOutcome ScoreRegression(string requestJson, string drawingJson, RequestConventions conventions)
    {
        // The score is never reported as passed: an accepted outcome still gets MissingMeasurement
        // as its fresh-mode status.
        ScoreOutcome outcome = ScoreWithoutMeasurement(requestJson, drawingJson, conventions);
        return new RegressionOutcome(outcome,
            outcome.IsAccepted ? ScoreRejection.MissingMeasurement : outcome.Rejection);
    }

    private static ScoreOutcome ScoreWithoutMeasurement(string requestJson, string drawingJson, RequestConventions conventions)
    {
        if (conventions is null) return ScoreOutcome.Reject(ScoreRejection.NullInput, "the request conventions record is null");

        // An explicit but empty or whitespace-only convention string is a malformed
        // record: "present and valid" requires text.
        foreach ((string which, SemanticVersion convention) in new[]
        {
            ("geometry convention", conventions.GeometryConvention),
            ("measurement convention", conventions.MeasurementConvention),
            ("validation profile", conventions.ValidationProfile),
        })
        {
            // An absent convention (null value) is allowed. Only text that is present but blank is
            // rejected.
            if (convention.Value is { } text && string.IsNullOrWhiteSpace(text))
                return ScoreOutcome.Reject(ScoreRejection.InvalidSemanticVersion, $"the {which} is explicit but empty");
        }

        if (requestJson is null) return ScoreOutcome.Reject(ScoreRejection.NullInput, "the request JSON is null");
        if (drawingJson is null) return ScoreOutcome.Reject(ScoreRejection.NullInput, "the drawing JSON is null");

        // The request document stays open across the drawing parse, and both are disposed on every
        // return path by the nested using blocks.
        if (!TryParse(requestJson, "request", out JsonDocument requestDocument, out ScoreOutcome bad)) return bad;
        using (requestDocument)
        {
            if (!TryParse(drawingJson, "drawing", out JsonDocument drawingDocument, out bad)) return bad;
            using (drawingDocument)
            {
                Refusal refusal = new();
                if (!RequestReader.TryRead(requestDocument.RootElement, refusal, out ScoringRequest request))
                    return ScoreOutcome.Reject(refusal.Reason, refusal.Detail);

                if (!DrawingReader.TryRead(drawingDocument.RootElement, refusal, out FinalDrawing drawing))
                    return ScoreOutcome.Reject(refusal.Reason, refusal.Detail);

                // This admission takes no size origin and no sizes are checked beforehand, unlike
                // DomainChecker.Check.
                if (!Admission.TryAdmit(request, drawing, new Exact(), refusal, out PlanDrawing plan))
                    return ScoreOutcome.Reject(refusal.Reason, refusal.Detail);

                // Regression convention carries no measurements.
                return ScorePlan(request, plan, request.ContextUnder(conventions), request.Provenance, ValidationProfile.Regression);
            }
        }
    }

    private static bool TryParse(string json, string what, out JsonDocument document, out ScoreOutcome bad)
    {
        // Setting default first lets every return path leave the out parameter assigned. On
        // success the caller ignores it.
        bad = default;
        try
        {
            document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 64 });
            return true;
        }
        catch (JsonException ex)
        {
            // The null document is only assigned to meet the out contract. Callers return before
            // using it when TryParse is false.
            document = null!;
            bad = ScoreOutcome.Reject(ScoreRejection.MalformedJson, $"the {what} is not well-formed JSON: {ex.Message}");
            return false;
        }
        catch (ArgumentException ex)
        {
            document = null!;
            bad = ScoreOutcome.Reject(ScoreRejection.MalformedJson, $"the {what} text is not valid UTF-16: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// The metrics, the diagnostics and the canonical value together. Internal: the
    /// oracle's differential validator calls it directly on hand-built admitted plans
    /// (C1 proof); the consumer never reaches it.
    /// </summary>
    internal static ScoreOutcome ScorePlan(ScoringRequest request, PlanDrawing plan, ComparisonContext context, RunProvenance provenance, ValidationProfile profile)
    {
        Exact exact = new();
        RequestStructure structure = RequestStructure.Of(request);
        IReadOnlyDictionary<NodeId, PlanNode> nodes = plan.Nodes;
        // One quarter unit is the tolerance for every alignment and direction test below.
        // Differences must be strictly greater than it to count.
        Dyadic epsilon = Exact.Quarter;

        // ---- R5/R6 and R9 (bend & length) ----
        List<RouteDiagnostic> perRoute = new();
        Dictionary<EdgeId, int> firstAxis = new(EdgeId.Ordinal);
        Dictionary<EdgeId, int> lastAxis = new(EdgeId.Ordinal);
        int totalBends = 0;
        Dyadic totalLength = Dyadic.Zero;
        Dyadic backward = Dyadic.Zero;

        foreach (PlanRoute route in plan.Routes)
        {
            int bends = 0;
            Dyadic length = Dyadic.Zero;
            // A bend is any change in sign or axis between consecutive segments. The first segment
            // only seeds this value and is never counted as a bend.
            var previous = (X: 0, Y: 0);
            for (int i = 0; i + 1 < route.Points.Count; i++)
            {
                Pt<Plan> a = route.Points[i];
                Pt<Plan> b = route.Points[i + 1];
                var step = Geometry.Direction(a, b);

                if (i > 0 && (step.X != previous.X || step.Y != previous.Y)) bends++;
                previous = step;

                // Length is the Manhattan sum |dx|+|dy| per segment. For example, (0,0)→(3,4) adds
                // 7.
                length = exact.Add(length, exact.Add(exact.AbsDiff(a.X, b.X), exact.AbsDiff(a.Y, b.Y)));
                // Only upward movement in Y counts as backward travel. For example, a segment from
                // y=10 to y=6 adds 4.
                if (b.Y < a.Y) backward = exact.Add(backward, exact.Sub(a.Y, b.Y));

                // A route with fewer than two points writes no entry here. The boundary-end
                // lookups below assume every inter-component edge has at least one segment.
                if (i == 0) firstAxis[route.Id] = step.Y;
                lastAxis[route.Id] = step.Y;
            }
            totalBends += bends;
            totalLength = exact.Add(totalLength, length);
            perRoute.Add(new RouteDiagnostic(route.Id, bends, length));
        }

        // ---- R10 ----
        // A component boundary is an edge that changes component — both endpoints
        // measured together. The threshold is strict and exact.
        List<EdgeId> r1 = (from e in structure.InterComponentEdges
                           where exact.Sub(nodes[e.From].CentreY, nodes[e.To].CentreY) > epsilon
                           select e.Id).ToList();

        // ---- R11 ----
        List<(NodeId From, NodeId To)> r2 = (from p in structure.EntryPairs
                                             where exact.Sub(nodes[p.From].CentreY, nodes[p.To].CentreY) > epsilon
                                             select p).ToList();

        // Exit looks at the first segment's axis and approach at the last. One edge can add both.
        List<TerminalEnd> r3 = new();
        foreach (RequestEdge edge in structure.InterComponentEdges)
        {
            // A negative axis at a boundary end is the contract violation.
            if (firstAxis[edge.Id] < 0) r3.Add(new TerminalEnd(edge.Id, "exit"));
            if (lastAxis[edge.Id] < 0) r3.Add(new TerminalEnd(edge.Id, "approach"));
        }

        // ---- R4/R5 ----
        List<PairOffset> offsets = new();
        List<(NodeId, NodeId)> r4 = new();
        List<(NodeId, NodeId)> both = new();
        foreach (var pair in structure.SameLanePairs)
        {
            NodeId a = pair.Item1, b = pair.Item2;
            Dyadic dx = exact.AbsDiff(nodes[a].CentreX, nodes[b].CentreX);
            Dyadic dy = exact.AbsDiff(nodes[a].CentreY, nodes[b].CentreY);
            offsets.Add(new PairOffset(a, b, dx, dy));
            if (dx > epsilon) r4.Add((a, b));
            // Both counts use the same offsets. A pair in r4 is misaligned on an axis, so r4 is a
            // subset of both.
            if (dx > epsilon || dy > epsilon) both.Add((a, b));
        }

        // ---- R6 (crossings) ----
        List<CrossingEvent> events = Crossings.Events(plan.Routes);
        // Crossings through an interior point and crossings at an endpoint both count. Touches and
        // overlaps are kept only as diagnostics.
        List<CrossingEvent> interior = events.Where(e => e.Kind is EventKind.Interior or EventKind.Bend).ToList();

        ContentExtent extent = Extent(plan, exact);

        // Every exact operation above records overflow on the same Exact instance. It is checked
        // once here, so no partial vector is returned when the arithmetic left its domain.
        if (exact.Failed)
            return ScoreOutcome.Reject(ScoreRejection.ArithmeticDomainExceeded, "an exact sum or product left the Dyadic domain");

        ScoreDiagnostics diagnostics = new()
        {
            EitherAxisUnaligned = both.Count,
            EitherAxisPairs = both.ToImmutableArray(),
            AllEdgeBackwardTravel = backward,
            PerRoute = perRoute.ToImmutableArray(),
            Extent = extent,
            R1Edges = r1.ToImmutableArray(),
            R2Pairs = r2.ToImmutableArray(),
            R3Ends = r3.ToImmutableArray(),
            R4Pairs = r4.ToImmutableArray(),
            RawOffsets = offsets.ToImmutableArray(),
            Components = structure.Components,
            EntryPairs = structure.EntryPairs,
            SameLanePairs = structure.SameLanePairs,
            CrossingEvents = interior.ToImmutableArray(),
            Touches = events.Where(e => e.Kind == EventKind.Touch).ToImmutableArray(),
            Overlaps = events.Where(e => e.Kind == EventKind.Overlap).ToImmutableArray(),
            Fonts = plan.Fonts.ToImmutableArray(),
        };

        return ScoreOutcome.Accept(new ScoreVector(
            context, provenance, profile,
            interior.Count,
            r1.Count,
            r2.Count,
            r3.Count,
            r4.Count,
            totalBends,
            totalLength,
            CanonicalGeometry.Of(plan),
            diagnostics));
    }

    /// <summary>
    /// "All geometry" (R9: both length and the extent): nodes, route vertices, label
    /// boxes. Null when the plan holds no geometry at all.
    /// </summary>
    private static ContentExtent Extent(PlanDrawing plan, Exact exact)
    {
        bool any = false;
        Dyadic minX = default, minY = default, maxX = default, maxY = default;
        void Take(Dyadic x, Dyadic y)
        {
            // The first point sets all four bounds, so the extent never includes the default
            // origin unless a point lies there.
            if (!any) { minX = maxX = x; minY = maxY = y; any = true; return; }
            minX = Exact.Min(minX, x); maxX = Exact.Max(maxX, x);
            minY = Exact.Min(minY, y); maxY = Exact.Max(maxY, y);
        }

        foreach (PlanNode node in plan.Nodes.Values) { Take(node.Box.MinX, node.Box.MinY); Take(node.Box.MaxX, node.Box.MaxY); }
        foreach (PlanRoute route in plan.Routes) foreach (var p in route.Points) Take(p.X, p.Y);
        foreach (PlanLabel label in plan.Labels) { Take(label.Box.MinX, label.Box.MinY); Take(label.Box.MaxX, label.Box.MaxY); }

        // A plan with no nodes, routes or labels has no extent, and null is returned in place of a
        // zero-sized box.
        if (!any) return null!;
        Dyadic width = exact.Sub(maxX, minX), height = exact.Sub(maxY, minY);
        return new ContentExtent(minX, minY, maxX, maxY, width, height, exact.Mul(width, height));
    }
}
