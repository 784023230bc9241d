using System.Collections.Immutable;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// The boundary between the live path — the authored <see cref="AdmittedContext"/> — and the
/// pure layout family. It hands the family the reading it may give back, and holds back, inside
/// the returned bundle, the part of its own reading that must not return.
/// </summary>
/// <remarks>
/// <para>
/// The live path admits every declared kind, declared orientation and declared size distinctly.
/// The pure family does not: it lays out a fixed set of kinds, orientations and node sizes. So
/// not every admitted request is a family request. A request with a pin, a non-derived
/// lane-reorientation reading, an obstacle without a pool, an orientation disagreeing with the
/// direction, or a kind outside the family is refused here, before the family is called, with a
/// named refusal — rather than the family being quietly reinterpreted, or the request quietly
/// narrowed — and the bundle carries nothing.
/// </para>
/// <para>
/// Size is the exception: the authored size is given back. It is admitted exactly, in the same
/// units, into a builder keyed by the authored node id — never into the family input's own
/// table.
/// </para>
/// <para>
/// The lanes, joined by authored id, must carry a complete, distinct authored order and no
/// header-side marker on a lane without header text; each node must map to a family kind; and
/// the edges keep their admitted endpoints and sides. The recorded lane reorientation reading is
/// refused by its derived mark. The family's own admission then checks the rest.
/// </para>
/// </remarks>
public static class ContextAdapter
{
    public static AdaptOutcome Adapt(AdmittedContext context, StageBudget? budget = null) => Adapt(context, ConventionProfile.R7, budget);

    /// <summary>
    /// Adapt under a declared convention profile; a profile that is not defined is refused by
    /// name.
    /// </summary>
    public static AdaptOutcome Adapt(AdmittedContext context, ConventionProfile profile, StageBudget? budget = null) => Adapt(context, profile, AdmissionCapability.FirstDomain, budget);

    /// <summary>
    /// As <see cref="Adapt(AdmittedContext, ConventionProfile, StageBudget?)"/>, under a
    /// capability the admission is checked against.
    /// </summary>
    public static AdaptOutcome Adapt(AdmittedContext context, ConventionProfile profile, AdmissionCapability capability, StageBudget? budget = null) => Adapt(context, profile, capability, StructuralAdmission.None, budget);

    /// <summary>
    /// As <see cref="Adapt(AdmittedContext, ConventionProfile, AdmissionCapability,
    /// StageBudget?)"/>, under a variant's structural admission: its capability and its open
    /// degree (<paramref name="admission"/>).
    /// </summary>
    public static AdaptOutcome Adapt(AdmittedContext context, ConventionProfile profile, AdmissionCapability capability, StructuralAdmission admission, StageBudget? budget = null)
    {
        // The profile is checked before any budget is entered, so an undefined profile is refused
        // without spending a stage. Enum.IsDefined also catches integers cast to the enum that
        // name no member.
        if (!Enum.IsDefined(profile)) return AdaptOutcome.Refuse(AdaptRefusal.UndefinedProfile, $"the convention profile {(int)profile} is not defined");

        var stage = budget ?? StageBudget.Unlimited();
        try
        {
            // Entering the adapter phase happens inside the try block. A budget stop raised on
            // entry therefore becomes an Interrupted refusal rather than an exception.
            stage.Enter(StagePhase.Adapter);
            // The null check follows Enter, so even a null context is charged one adapter entry.
            if (context is null) return AdaptOutcome.Refuse(AdaptRefusal.NullInput, "the admitted context is null");
            return Run(context, profile, stage, capability, admission.OpenDegree);
        }
        catch (StageBudget.StopException stop)
        {
            return AdaptOutcome.Refuse(AdaptRefusal.Interrupted, $"{stop.Phase} {stop.Stop}");
        }
    }

    private static AdaptOutcome Run(AdmittedContext context, ConventionProfile profile, StageBudget budget, AdmissionCapability capability, bool openDegree)
    {
        var request = context.Request;
        // The authored library admits pins and a recorded position, and the family cannot
        // honour either.
        if (request.Pins is { Count: > 0 })
            return AdaptOutcome.Refuse(AdaptRefusal.UnsupportedPin, $"node {request.Pins.Keys.OrderBy(k => k, NodeId.Ordinal).First().Value} is pinned");
        if (request.Obstacles is { Count: > 0 } && context.Pool is null)
            return AdaptOutcome.Refuse(AdaptRefusal.UnsupportedObstacle, $"obstacle {request.Obstacles.Keys.OrderBy(k => k, ObstacleId.Ordinal).First().Value}");
        // A top-to-bottom or bottom-to-top direction expects lanes recorded as "Vertical"; any
        // other direction expects "Horizontal".
        var vertical = request.Map.Direction is FlowDirection.TopDown or FlowDirection.BottomUp;

        // Lanes, joined by authored id. A lane reorientation reading that is not derived
        // refuses the bundle whole. A lane whose orientation disagrees with the direction is
        // refused too: the family has no lane reading of that kind.
        if (context.LaneReading is { Derived: false })
            return AdaptOutcome.Refuse(AdaptRefusal.UnsupportedLaneOrientation, "the context is bound to lane-reorientation/1 but its effective lanes are not derived");
        var effective = context.EffectiveRequest;
        // Measured rather than summed over unbounded authored tables: the adapter must not be
        // allowed to allocate or copy more source data than the typed input admission allowed.
        var lanes = InputSized.List<RequestLane>(budget, effective.Lanes.Count, "adapter.lanes");
        // Lanes are taken in ordinal id order so the header and orientation refusals below always
        // name the same lane for the same input.
        foreach (var lane in effective.Lanes.Values.OrderBy(l => l.Id, LaneId.Ordinal)) { budget.Step(); lanes.Add(lane); }
        foreach (var lane in lanes)
        {
            if (lane.HeaderText is null && (lane.HeaderSide is not null || lane.HeaderBandPt is not null))
                return AdaptOutcome.Refuse(AdaptRefusal.HeaderBandWithoutText, $"lane {lane.Id.Value} has a header side or band but no header text");
            // The comparison is ordinal and case-sensitive, so "vertical" does not match
            // "Vertical". A lane with no orientation is accepted.
            if (lane.Orientation is { } orientation &&
                !string.Equals(orientation, vertical ? "Vertical" : "Horizontal", StringComparison.Ordinal))
                return AdaptOutcome.Refuse(AdaptRefusal.UnsupportedLaneOrientation, $"lane {lane.Id.Value} is {orientation} in a {request.Map.Direction} request");
        }
        if (lanes.Count > 1)
        {
            // This only applies with two or more lanes. A single lane may have no authored order.
            // With several lanes, a missing or repeated order is refused, so the sort below never
            // ties and never relies on the ?? 0.
            if (lanes.Any(l => l.AuthoredOrder is null) || lanes.Select(l => l.AuthoredOrder).Distinct().Count() != lanes.Count)
                return AdaptOutcome.Refuse(AdaptRefusal.UndeterminedLaneOrder, "the lanes have no complete, distinct authored order");
        }
        // Lanes are sorted by authored order after the ordinal-id pass. For example, orders 3 and
        // 1 put the lane with order 1 first.
        lanes.Sort((p, q) => (p.AuthoredOrder ?? 0).CompareTo(q.AuthoredOrder ?? 0));
        var laneSpecs = InputSized.List<LaneSpec>(budget, lanes.Count, "adapter.laneSpecs");
        // A header side is placed only for a lane with header text. A lane without text gets a
        // null place and no header entries below.
        foreach (var lane in lanes) { budget.Step(); laneSpecs.Add(new(lane.Id, lane.HeaderText is null ? null : Place(lane.HeaderSide))); }

        // Nodes, joined by authored id. Each kind maps to its family kind; only the kinds the
        // family implements are admitted, a kind outside that set refused by name here.
        var nodes = InputSized.List<NodeSpec>(budget, request.Nodes.Count, "adapter.nodes");
        List<NodeSpec>? looseNodes = null;
        foreach (var node in request.Nodes.Values.OrderBy(n => n.Id, NodeId.Ordinal))
        {
            // Each node costs one budget step before its kind is mapped, so a stop can interrupt a
            // large node table part way.
            budget.Step();
            // A declared kind reading admits the declared kinds; a preset reading admits the
            // preset kinds as well.
            var admitsDeclared = context.KindReading != null;
            var preset = PresetKinds.Admits(context.KindReading!);
            ShapeKind? shape = node.Kind switch
            {
                "1" => ShapeKind.Process,
                "2" => ShapeKind.Decision,
                "3" when ConventionProfiles.AdmitsTerminator(profile) => ShapeKind.Terminator,
                "4" when admitsDeclared => ShapeKind.Document,
                "5" when admitsDeclared => ShapeKind.Data,
                "17" when admitsDeclared => ShapeKind.MagneticDisk,
                "6" when preset => ShapeKind.Card,
                "10" when preset => ShapeKind.AlternateProcess,
                "11" when preset => ShapeKind.PredefinedProcess,
                "14" when preset => ShapeKind.Connector,
                "15" when preset => ShapeKind.OffpageConnector,
                "16" when preset => ShapeKind.InternalStorage,
                "20" when preset => ShapeKind.Display,
                "21" when preset => ShapeKind.Delay,
                "22" when preset => ShapeKind.SummingJunction,
                "23" when preset => ShapeKind.Preparation,
                "12" when preset => ShapeKind.ManualInput,
                "13" when preset => ShapeKind.ManualOperation,
                "18" when preset => ShapeKind.PunchedTape,
                "19" when preset => ShapeKind.StoredData,
                _ => null,
            };
            if (shape is not { } fKind) return AdaptOutcome.Refuse(AdaptRefusal.UnsupportedNodeKind, $"node {node.Id.Value} kind {node.Kind}");
            // A loose attachment is withheld from the core and laid out in the loose layer,
            // without a lane.
            if (node.Loose is not null && context.LooseReading is not null)
                (looseNodes ??= InputSized.List<NodeSpec>(budget, request.Nodes.Count, "adapter.looseNodes")).Add(new(node.Id, fKind, null));
            else
                nodes.Add(new(node.Id, fKind, node.Lane));
        }

        // Edges: from/to admitted unchanged, each with its sides placed the same way the
        // header band is, and with their label presence. A loose endpoint of any edge
        // withholds it from the core.
        var edges = InputSized.List<EdgeSpec>(budget, request.Edges.Count, "adapter.edges");
        List<EdgeSpec>? looseEdges = null;
        foreach (var edge in request.Edges.Values.OrderBy(e => e.Id, EdgeId.Ordinal))
        {
            budget.Step();
            var spec = new EdgeSpec(edge.Id, edge.From, edge.To, Place(edge.FromSide), Place(edge.ToSide), edge.Label is not null);
            // This is only checked once some node has gone loose. An edge with either endpoint in
            // the loose layer is then withheld from the core, so core admission never sees an edge
            // into a node it does not hold.
            if (looseNodes is not null && (request.Nodes[edge.From].Loose is not null || request.Nodes[edge.To].Loose is not null))
                (looseEdges ??= InputSized.List<EdgeSpec>(budget, request.Edges.Count, "adapter.looseEdges")).Add(spec);
            else
                edges.Add(spec);
        }

        // Admission through the family's own checks only.
        var input = new RequestInput(request.Map.Direction, nodes, laneSpecs, edges)
        {
            // The upstream side the family's convention reads is handed over from the current
            // geometry rather than recomputed here.
            Upstream = () => CurrentGeometry.UpstreamRanks(context.Request),
        };
        // FirstDomain uses the plain admission. Any other capability passes the capability, and
        // the open-degree variant is called only when the structural admission asks for it.
        var outcome = capability == AdmissionCapability.FirstDomain
            ? RequestAdmission.Admit(input, budget)
            : openDegree
                ? RequestAdmission.Admit(input, capability, budget, true)
                : RequestAdmission.Admit(input, capability, budget);
        if (outcome.Refusal is { } refused)
            return AdaptOutcome.Refuse(refused switch
            {
                RequestRefusal.UnsupportedCycle => AdaptRefusal.UnsupportedCycle,
                RequestRefusal.UnsupportedHeaderSide => AdaptRefusal.UnsupportedHeaderSide,
                RequestRefusal.OutgoingCapacityExceeded => AdaptRefusal.OutgoingCapacityExceeded,
                RequestRefusal.UnsupportedMerge => AdaptRefusal.UnsupportedMerge,
                RequestRefusal.AuthoredPlaceShared => AdaptRefusal.AuthoredPlaceShared,
                RequestRefusal.Interrupted => AdaptRefusal.Interrupted,
                RequestRefusal.UnsupportedIrreducibleCycle => AdaptRefusal.UnsupportedIrreducibleCycle,
                RequestRefusal.NodeDegreeOutsideFamily => AdaptRefusal.NodeDegreeOutsideFamily,
                _ => AdaptRefusal.RequestRefused,
            }, $"{refused}: {outcome.Detail}");

        // The working rectangle is the canvas's inner one, or the intent canvas's where the
        // canvas gives none. The slide frame is the span of its two corners.
        var inner = request.Canvas?.InnerRect ?? request.IntentCanvas?.InnerRect;
        if (inner is null)
            return AdaptOutcome.Refuse(AdaptRefusal.MissingInnerRect, "neither canvas gives an inner rectangle");
        // rX and rY are the far corner of the inner rectangle. For example, X 10 and Width 100
        // give rX 110.
        Dyadic.TryAdd(inner.X, inner.Width, out var rX);
        Dyadic.TryAdd(inner.Y, inner.Height, out var rY);
        // The pool when the recording gives one; the inner rectangle otherwise. Within it, the
        // outer bands are the loose attachments' own to occupy and the core keeps the residual.
        var pool = context.Pool;
        // When the context has a pool, it replaces the inner rectangle as the slide frame. The
        // inner rectangle is still required above even then.
        var slide = pool is not null
            ? Rect<Slide>.Spanning(new(pool.PoolMinX, pool.PoolMinY), new(pool.PoolMaxX, pool.PoolMaxY))
            : Rect<Slide>.Spanning(new(inner.X, inner.Y), new(rX, rY));
        // The loose attachments' outer-band layout, before the core is laid out — each
        // attachment owns its band, the core keeps the residual rectangle. A loose layout that
        // cannot be built refuses the whole bundle by name.
        LooseScene? loose = null;
        LooseTwoScene? looseTwo = null;
        // The loose layout is built before the sizes below because it may shrink the slide frame
        // the core receives.
        if (looseNodes is not null)
        {
            var looseEdgeSpecs = looseEdges ?? [];
            string? refusal;
            // Two loose attachments on one node have their own band layout.
            if (context.LooseTwo is not null)
                looseTwo = LooseTwoScene.Build(context, request.Map, nodes, looseNodes, looseEdgeSpecs, slide, budget, out refusal);
            else
                loose = LooseScene.Build(context, request.Map, nodes, looseNodes, looseEdgeSpecs, slide, budget, out refusal);
            if (loose is null && looseTwo is null)
            {
                // Refusal names are a machine-checked contract; the ": " separator is exact.
                var named = refusal!.Split(':')[0] switch
                {
                    "LooseComponentOutsideFamily" => AdaptRefusal.LooseComponentOutsideFamily,
                    "LooseRunNotDirected" => AdaptRefusal.LooseRunNotDirected,
                    "LooseAttachmentOutsideFamily" => AdaptRefusal.LooseAttachmentOutsideFamily,
                    "LooseAttachmentNotAdjacent" => AdaptRefusal.LooseAttachmentNotAdjacent,
                    "LooseAttachmentConflict" => AdaptRefusal.LooseAttachmentConflict,
                    "LooseAttachmentCapacity" => AdaptRefusal.LooseAttachmentCapacity,
                    "LooseParallelLinkNotConstructed" => AdaptRefusal.LooseParallelLinkNotConstructed,
                    "LooseLabelledAttachmentNotConstructed" => AdaptRefusal.LooseLabelledAttachmentNotConstructed,
                    "OuterBandSpaceShortage" => AdaptRefusal.OuterBandSpaceShortage,
                    _ => AdaptRefusal.LooseBandExhausted,
                };
                // Only the text after the first ": " is kept as the detail. A refusal without that
                // separator is passed on whole.
                return AdaptOutcome.Refuse(named, refusal!.Contains(": ", StringComparison.Ordinal)
                    ? refusal.Substring(refusal.IndexOf(": ", StringComparison.Ordinal) + 2) : refusal);
            }
            // The core is laid out in the residual rectangle left after the loose bands are taken.
            // That residual, not the pool or inner rectangle, is what ends up in AdmittedSizes.
            slide = loose?.Residual ?? looseTwo?.Residual ?? slide;
        }
        var sizesBuilder = InputSized.ImmutableMap<NodeId, Size<Slide>>(budget, nodes.Count, "adapter.nodeSizes");
        var factsBuilder = InputSized.ImmutableMap<NodeId, (Dyadic FontPt, long? Lines)>(budget, nodes.Count, "adapter.nodeFacts");
        // Sizes and drawing facts cover core nodes only. Loose nodes are left to the loose scene.
        foreach (var spec in nodes)
        {
            budget.Step();
            var m = context.Nodes[spec.Id.Value];
            // The measured width and height are assumed present for every core node.
            Size<Slide>.Create(m.Width!.Value, m.Height!.Value).TryGetValue(out var size);
            sizesBuilder[spec.Id] = size;
            factsBuilder[spec.Id] = (request.Nodes[spec.Id].FontPt, m.LineCount);
        }
        var labelSizesBuilder = InputSized.ImmutableMap<EdgeId, Size<Slide>>(budget, edges.Count, "adapter.labelSizes");
        var labelFontsBuilder = InputSized.ImmutableMap<EdgeId, Dyadic>(budget, edges.Count, "adapter.labelFonts");
        // Only labelled core edges get a label size and font. Loose edges and unlabelled edges get
        // no entry.
        foreach (var spec in edges.Where(e => e.HasLabel))
        {
            budget.Step();
            var m = context.Labels[spec.Id.Value];
            Size<Slide>.Create(m.Width!.Value, m.Height!.Value).TryGetValue(out var labelSize);
            labelSizesBuilder[spec.Id] = labelSize;
            labelFontsBuilder[spec.Id] = request.Edges[spec.Id].LabelFontPt!.Value;
        }
        // A lane bears its header band only where the authored records measure the band and its
        // text, exactly as a node bears a size.
        var headerThicknessBuilder = InputSized.ImmutableMap<LaneId, Dyadic>(budget, laneSpecs.Count, "adapter.headerThickness");
        var headerMinimumBuilder = InputSized.ImmutableMap<LaneId, Dyadic>(budget, laneSpecs.Count, "adapter.headerMinimum");
        // The header font, carried from the authored lane record beside the band it names.
        var headerFontsBuilder = InputSized.ImmutableMap<LaneId, Dyadic>(budget, laneSpecs.Count, "adapter.headerFonts");
        // Only lanes with header text have header entries. The minimum cross extent is recorded
        // only where the measurement gives one.
        foreach (var spec in laneSpecs.Where(l => l.HasHeader))
        {
            budget.Step();
            var m = context.Headers[spec.Id.Value];
            headerThicknessBuilder[spec.Id] = m.Thickness!.Value;
            if (m.MinimumCrossExtent is { } minimum) headerMinimumBuilder[spec.Id] = minimum;
            headerFontsBuilder[spec.Id] = request.Lanes[spec.Id].HeaderFontPt!.Value;
        }
        var sizes = new AdmittedSizes(sizesBuilder.ToImmutable(), labelSizesBuilder.ToImmutable(), headerThicknessBuilder.ToImmutable(), slide)
        {
            HeaderMinimumCross = headerMinimumBuilder.ToImmutable(),
            ContextIdentity = context.Identity,
            Loose = loose,
            LooseTwo = looseTwo,
            Rung = context.Rung,
        };
        var facts = new DrawingFacts(factsBuilder.ToImmutable(), labelFontsBuilder.ToImmutable(), headerFontsBuilder.ToImmutable());
        // What the family gets: admission's own result, the authored sizes and drawing facts,
        // and the authored current geometry and ordering as references.
        return AdaptOutcome.Ok(new AdaptedRequest(outcome.Admitted!, sizes, facts, context.Identity)
        {
            Loose = loose,
            Reference = context.CurrentGeometry,
            Ordering = context.Ordering,
        });
    }

    /// <summary>
    /// Matching is exact and case-sensitive. Any other string, including null, gives no place.
    /// </summary>
    private static PhysicalPlace? Place(string side) => side switch
    {
        "Left" => PhysicalPlace.Left,
        "Right" => PhysicalPlace.Right,
        "Top" => PhysicalPlace.Top,
        "Bottom" => PhysicalPlace.Bottom,
        _ => null,
    };
}
