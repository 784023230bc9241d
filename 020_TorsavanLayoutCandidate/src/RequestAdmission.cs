namespace Torsavan.Layout.Candidate;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;

/// <summary><para>
/// The admission stage: ingest, structural checks, then canonicalization. The first check that
/// fires returns the refusal. The <see cref="DomainRequest"/> it yields holds the frame map and the
/// nodes and edges in canonical id order, so an admitted request does not depend on the input order.
/// </para>
/// <para>
/// Every collection is sized by the input and declared through the budget; a budget stop during
/// admission refuses with <see cref="RequestRefusal.Interrupted"/>.
/// </para></summary>
public static class RequestAdmission
{
    /// <summary>The degree rule of the shared-ink family: no node holds more than 16 entries and
    /// 16 exits. Under open degree a node past the rule is recorded as beyond-degree instead of
    /// being refused.</summary>
    public const int NodeDegreeLimit = 16;

    /// <summary><para>
    /// Admit one request under a budget: lists, identity and enum membership, references, then
    /// structure. A run that stops inside the budget refuses with
    /// <see cref="RequestRefusal.Interrupted"/>; the budget is created unbounded when none is supplied.
    /// </para></summary>
    /// <param name="input">The raw incoming graph.</param>
    /// <param name="budget">The budget under which admission runs.</param>
    public static RequestOutcome Admit(RequestInput? input, StageBudget? budget = null)
    {
        var b = budget ?? StageBudget.Unlimited();
        try { b.Enter(StagePhase.Admission); return Run(input, b); }
        catch (StageBudget.StopException e) { return RequestOutcome.Refuse(input, RequestRefusal.Interrupted, $"{e.Phase} {e.Stop}"); }
    }

    /// <summary><para>
    /// Admit under an explicit capability: the first domain is the plain admission; the other named
    /// capabilities run the structural analysis instead of the cycle refusal, and
    /// <see cref="AdmissionCapability.SharedInk"/> replaces the outgoing limit with the degree rule
    /// and admits a cap-side lane header. An unnamed capability is refused.
    /// </para></summary>
    public static RequestOutcome Admit(RequestInput? input, AdmissionCapability capability, StageBudget? budget = null)
    {
        if (capability == AdmissionCapability.FirstDomain) return Admit(input, budget);
        if (capability is not (AdmissionCapability.FirstDomain + 1 or AdmissionCapability.FirstDomain + 2)) return RequestOutcome.Refuse(input, RequestRefusal.UnknownEnumValue, $"admission capability {AdmissionCapabilities.NameOf(capability)}");
        var b = budget ?? StageBudget.Unlimited();
        try { b.Enter(StagePhase.Admission); return Run(input, b, capability); }
        catch (StageBudget.StopException e) { return RequestOutcome.Refuse(input, RequestRefusal.Interrupted, $"{e.Phase} {e.Stop}"); }
    }

    private static RequestOutcome Run(RequestInput? input, StageBudget b,
                                      AdmissionCapability capability = AdmissionCapability.FirstDomain,
                                      bool openDegree = false)
    {
        // Refusals pass the input through so the outcome can carry it; here there is none, so null
        // is passed.
        if (input is null) return RequestOutcome.Refuse(null, RequestRefusal.NullInput, "the input is null");
        if (input.Nodes is null || input.Lanes is null || input.Edges is null)
            return RequestOutcome.Refuse(input, RequestRefusal.NullEntry, "a list is null");

        if (!FrameMap.Create(input.Direction).TryGetValue(out var map))
            return RequestOutcome.Refuse(input, RequestRefusal.UnknownDirection, $"{input.Direction}");

        var nodes = InputSized.List<NodeSpec>(b, input.Nodes.Count, "admission.nodes");
        for (int i = 0; i < input.Nodes.Count; i++) { b.Step(); nodes.Add(input.Nodes[i]); }
        var lanes = InputSized.List<LaneSpec>(b, input.Lanes.Count, "admission.lanes");
        for (int i = 0; i < input.Lanes.Count; i++) { b.Step(); lanes.Add(input.Lanes[i]); }
        var edges = InputSized.List<EdgeSpec>(b, input.Edges.Count, "admission.edges");
        for (int i = 0; i < input.Edges.Count; i++) { b.Step(); edges.Add(input.Edges[i]); }
        // Entries are checked for null only after all three lists are copied, so every entry costs
        // one budget step before any refusal.
        if (nodes.Any(n => n is null) || lanes.Any(l => l is null) || edges.Any(e => e is null))
            return RequestOutcome.Refuse(input, RequestRefusal.NullEntry, "a list holds null");
        // An empty lane or edge list is admitted; only a request with no node is refused.
        if (nodes.Count == 0) return RequestOutcome.Refuse(input, RequestRefusal.EmptyRequest, "the request has no node");

        // Identity and enum membership, one entry at a time in list order.
        foreach (var n in nodes)
        {
            if (n.Id is null) return RequestOutcome.Refuse(input, RequestRefusal.NullId, "a node id is null");
            if (!Enum.IsDefined(n.Kind)) return RequestOutcome.Refuse(input, RequestRefusal.UnknownEnumValue, $"node {n.Id.Value} kind");
        }
        Side? laneSide = null;
        foreach (var l in lanes)
        {
            if (l.Id is null) return RequestOutcome.Refuse(input, RequestRefusal.NullId, "a lane id is null");
            if (l.HeaderSide is { } ps)
            {
                if (!Enum.IsDefined(ps)) return RequestOutcome.Refuse(input, RequestRefusal.UnknownEnumValue, $"lane {l.Id.Value} header side");
                // The result of TryGetValue is ignored: a header side the frame map cannot place
                // leaves sd at its default, and only Side.Begin, or Side.Cap under shared ink,
                // passes the check below.
                PlaceMap.ToPlan(map, ps).TryGetValue(out var sd);
                bool capZone = capability == AdmissionCapability.SharedInk && sd == Side.Bottom;
                if (sd != Side.Top && !capZone)
                    return RequestOutcome.Refuse(input, RequestRefusal.UnsupportedHeaderSide, $"lane {l.Id.Value} header on {ps} maps to plan {sd}");
                // All lane headers must map to one plan side; the first lane with a header fixes
                // it, and lanes without a header are not compared.
                if (laneSide is { } other && other != sd)
                    return RequestOutcome.Refuse(input, RequestRefusal.UnsupportedHeaderSide, $"lane {l.Id.Value} header on {ps} maps to plan {sd}, and another lane's header maps to plan {other}; mixed header sides are refused");
                laneSide = sd;
            }
        }
        foreach (var e in edges)
        {
            if (e.Id is null) return RequestOutcome.Refuse(input, RequestRefusal.NullId, "an edge id is null");
            if (e.From is null || e.To is null) return RequestOutcome.Refuse(input, RequestRefusal.NullEndpoint, $"edge {e.Id.Value} has a null endpoint");
            if ((e.FromSide is { } fs && !Enum.IsDefined(fs)) || (e.ToSide is { } ts && !Enum.IsDefined(ts)))
                return RequestOutcome.Refuse(input, RequestRefusal.UnknownEnumValue, $"edge {e.Id.Value} side");
        }

        // Referential structure.
        var nodeIds = InputSized.Set<NodeId>(b, input.Nodes.Count, "admission.nodeIds", null);
        foreach (var n in nodes) if (!nodeIds.Add(n.Id)) return RequestOutcome.Refuse(input, RequestRefusal.DuplicateId, $"node {n.Id.Value}");
        var laneIds = InputSized.Set<LaneId>(b, input.Lanes.Count, "admission.laneIds", null);
        foreach (var l in lanes) if (!laneIds.Add(l.Id)) return RequestOutcome.Refuse(input, RequestRefusal.DuplicateId, $"lane {l.Id.Value}");
        foreach (var n in nodes)
        {
            // Lane assignment is all or none: once any lane is declared, every node must name one,
            // and with no lanes every node must leave its lane null.
            if (n.Lane is null && laneIds.Count > 0) return RequestOutcome.Refuse(input, RequestRefusal.LaneAssignmentMixed, $"node {n.Id.Value} has no lane");
            if (n.Lane is not null && !laneIds.Contains(n.Lane)) return RequestOutcome.Refuse(input, RequestRefusal.UnknownLane, $"node {n.Id.Value}");
        }
        var edgeIds = InputSized.Set<EdgeId>(b, input.Edges.Count, "admission.edgeIds", null);
        foreach (var e in edges)
        {
            if (!edgeIds.Add(e.Id)) return RequestOutcome.Refuse(input, RequestRefusal.DuplicateId, $"edge {e.Id.Value}");
            // Endpoints are checked only after the edge id is added, so a duplicate edge id is
            // reported before an unknown endpoint on the same edge.
            if (!nodeIds.Contains(e.From) || !nodeIds.Contains(e.To)) return RequestOutcome.Refuse(input, RequestRefusal.UnknownNode, $"edge {e.Id.Value}");
        }

        // Structural admissibility.
        foreach (var e in edges) if (e.From.Equals(e.To)) return RequestOutcome.Refuse(input, RequestRefusal.UnsupportedCycle, $"self-loop on edge {e.Id.Value}");
        StructuralAnalysis? analysis = null;
        if (capability == AdmissionCapability.FirstDomain)
        {
            // Only the first domain refuses directed cycles; the other capabilities hand the graph
            // to the structural analysis, which also receives the upstream value.
            var cycleEdge = FindCycle(b, nodes, edges);
            if (cycleEdge is not null) return RequestOutcome.Refuse(input, RequestRefusal.UnsupportedCycle, $"directed cycle through edge {cycleEdge.Value}");
        }
        else
        {
            var ids = new List<NodeId>(); ids.AddRange(nodes.Select(n => n.Id));
            var pairs = new List<(EdgeId, NodeId, NodeId)>(); pairs.AddRange(edges.Select(e => (e.Id, e.From, e.To)));
            analysis = StructuralAnalyzer.Analyze(
                new ReadOnlyCollection<NodeId>(ids),
                new ReadOnlyCollection<(EdgeId, NodeId, NodeId)>(pairs), b, input.Upstream);
        }
        List<NodeId>? beyond = null;
        // Degree and port checks run after the cycle check, so a cyclic request is refused for its
        // cycle even when it also breaks a degree or port rule.
        var conflict = PlaceConflict(b, nodes, edges, capability == AdmissionCapability.SharedInk, openDegree, ref beyond);
        if (conflict is not null) return RequestOutcome.Refuse(input, conflict.Value.Reason, conflict.Value.Detail);

        // Canonical order: the input order affects no derived artifact.
        var canonNodes = nodes.OrderBy(n => n.Id, NodeId.Ordinal).ToImmutableArray();
        // Ordering by ordinal id makes the admitted request independent of input order; lanes keep
        // their input order.
        var canonEdges = edges.OrderBy(e => e.Id, EdgeId.Ordinal).ToImmutableArray();
        if (openDegree) return Accepted(input, map, canonNodes, lanes, canonEdges, capability, analysis, beyond);
        // AsImmutableArray wraps the fresh copy from ToArray without copying again; nothing else
        // holds that array, so it stays unchanged.
        return RequestOutcome.Accept(input, new DomainRequest(map, canonNodes, ImmutableCollectionsMarshal.AsImmutableArray(lanes.ToArray()), canonEdges, capability, analysis, false,
            default(System.Collections.Immutable.ImmutableArray<NodeId>)));
    }

    // Degree and place checks: on the shared-ink path each node is bounded per side by the degree
    // rule (open degree records the nodes past it instead); otherwise a node refuses at five
    // outgoing edges.
    private static (RequestRefusal Reason, string Detail)? PlaceConflict(
        StageBudget b, List<NodeSpec> nodes, List<EdgeSpec> edges, bool sharedInk, bool openDegree,
        ref List<NodeId>? beyond)
    {
        var outgoing = InputSized.Map<NodeId, int>(b, nodes.Count, "admission.outgoing", null);
        if (sharedInk)
        {
            // The walk counts both sides; under open degree a node past the rule is recorded once,
            // at the edge that first takes it past, rather than refusing the request.
            var incoming = InputSized.Map<NodeId, int>(b, nodes.Count, "admission.incoming", null);
            foreach (var e in edges)
            {
                b.Step();
                // Counts reach the rule only after the increment, so with a limit of 16 the
                // seventeenth exit or entry is the first one past it.
                int o = outgoing.GetValueOrDefault(e.From) + 1; outgoing[e.From] = o;
                int i = incoming.GetValueOrDefault(e.To) + 1; incoming[e.To] = i;
                if (openDegree)
                {
                    // Equality with 17 rather than greater-than records a node once, at the edge
                    // that first takes it past the rule, instead of once per later edge.
                    if (o == NodeDegreeLimit + 1) Beyond(b, ref beyond, nodes.Count, e.From);
                    if (i == NodeDegreeLimit + 1) Beyond(b, ref beyond, nodes.Count, e.To);
                }
                else
                {
                    // Exits are tested before entries, so an edge that takes both ends past the
                    // rule reports its source node.
                    if (o > NodeDegreeLimit) return (RequestRefusal.NodeDegreeOutsideFamily, $"node {e.From.Value} has more than {Inv.S(NodeDegreeLimit)} exits, outside the shared-ink family");
                    if (i > NodeDegreeLimit) return (RequestRefusal.NodeDegreeOutsideFamily, $"node {e.To.Value} has more than {Inv.S(NodeDegreeLimit)} entries, outside the shared-ink family");
                }
            }
        }
        else
        {
            foreach (var e in edges)
            {
                b.Step();
                int o = outgoing.GetValueOrDefault(e.From) + 1; outgoing[e.From] = o;
                // The refusal fires at the fifth exit: a node may have at most four outgoing
                // edges, so four edges pass and the fifth is refused.
                if (o >= 5) return (RequestRefusal.OutgoingCapacityExceeded, $"node {e.From.Value} has five or more outgoing edges");
            }
        }
        // Port occupancy: no two authored edge ends on one node on the same place.
        var occupied = InputSized.Map<(NodeId Node, PhysicalPlace Place), (bool Source, EdgeId Edge)>(b, 2L * edges.Count, "admission.authoredPlaces", null);
        // Walking edges in ordinal id order makes the first collision reported, and which edge
        // counts as the earlier holder, independent of input order.
        foreach (var e in edges.OrderBy(x => x.Id, EdgeId.Ordinal))
        {
            b.Step();
            // The source end is tried before the target end, so an edge whose two ends share one
            // node and place collides with itself.
            foreach (var (node, side, isTo) in new[] { (e.From, e.FromSide, false), (e.To, e.ToSide, true) })
            {
                // An end with no authored side takes no place and cannot collide.
                if (side is not { } place) continue;
                if (occupied.TryGetValue((node, place), out var other))
                    return ((isTo && other.Source) ? RequestRefusal.UnsupportedMerge : RequestRefusal.AuthoredPlaceShared,
                            $"edges {other.Edge.Value} and {e.Id.Value} are both authored on {place} of node {node.Value}");
                // The stored flag is true for a target end, so other.Source is true when the
                // earlier holder is a target end; this is the flag read by the refusal above.
                occupied[(node, place)] = (isTo, e.Id);
            }
        }
        return null;
    }

    /// <summary>Cycle detection by Kahn: nodes that never drain lie on a cycle, and the edge with the
    /// lowest ordinal id inside that set is the refusal detail.</summary>
    private static EdgeId? FindCycle(StageBudget b, List<NodeSpec> nodes, List<EdgeSpec> edges)
    {
        var indegree = InputSized.Map<NodeId, int>(b, nodes.Count, "admission.indegree", null);
        var outEdges = InputSized.Map<NodeId, List<NodeId>>(b, nodes.Count, "admission.outEdges", null);
        // Every node is seeded first so the edge loop can index both maps directly; endpoints were
        // already checked to name known nodes.
        foreach (var n in nodes) { indegree[n.Id] = 0; outEdges[n.Id] = new List<NodeId>(); }
        foreach (var e in edges)
        {
            b.Step();
            indegree[e.To]++; outEdges[e.From].Add(e.To);
        }
        // The queue is seeded in node list order, but the result does not depend on that order,
        // since only the set of drained nodes is used.
        var queue = new Queue<NodeId>(nodes.Select(n => n.Id).Where(id => indegree[id] == 0));
        var removed = InputSized.Set<NodeId>(b, nodes.Count, "admission.removed", null);
        while (queue.Count > 0)
        {
            b.Step();
            var id = queue.Dequeue(); removed.Add(id);
            foreach (var next in outEdges[id]) { b.Step(); if (--indegree[next] == 0) queue.Enqueue(next); }
        }
        // With no cycle every node drains, no edge remains, and FirstOrDefault yields null on the
        // nullable id, so the caller admits.
        return edges.Where(e => !removed.Contains(e.From) && !removed.Contains(e.To))
                    .OrderBy(e => e.Id, EdgeId.Ordinal).Select(e => e.Id).FirstOrDefault();
    }

    /// <summary>Open-degree admission of the shared-ink family; otherwise the capability admission.</summary>
    public static RequestOutcome Admit(RequestInput? input, AdmissionCapability capability, StageBudget? budget, bool openDegree)
    {
        // Open degree only applies to shared ink; any other capability, or open degree off, falls
        // back to the capability overload, which ignores open degree.
        if (!openDegree || capability != AdmissionCapability.SharedInk) return Admit(input, capability, budget);
        var b = budget ?? StageBudget.Unlimited();
        try { b.Enter(StagePhase.Admission); return Run(input, b, capability, true); }
        catch (StageBudget.StopException e) { return RequestOutcome.Refuse(input, RequestRefusal.Interrupted, $"{e.Phase} {e.Stop}"); }
    }

    // beyond-degree nodes in first occurrence order, declared on demand.
    private static void Beyond(StageBudget b, ref List<NodeId>? beyond, int nodes, NodeId n)
    {
        // The list is declared on first need, so a request with no node past the rule leaves
        // beyond null and yields a default array.
        beyond ??= InputSized.List<NodeId>(b, nodes, "admission.beyondDegree");
        // This linear scan keeps first-occurrence order and skips duplicates; each comparison
        // costs one budget step.
        foreach (var other in beyond) { b.Step(); if (other.Equals(n)) return; }
        beyond.Add(n);
    }

    private static RequestOutcome Accepted(RequestInput input, FrameMap map, ImmutableArray<NodeSpec> nodes,
                                           List<LaneSpec> lanes, ImmutableArray<EdgeSpec> edges, AdmissionCapability capability, StructuralAnalysis? analysis,
                                           List<NodeId>? beyond)
        => RequestOutcome.Accept(input, new DomainRequest(map, nodes, ImmutableCollectionsMarshal.AsImmutableArray(lanes.ToArray()), edges, capability, analysis, true,
            beyond is null ? default(System.Collections.Immutable.ImmutableArray<NodeId>) : ImmutableCollectionsMarshal.AsImmutableArray(beyond.ToArray())));
}
