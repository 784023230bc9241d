using System.Collections.Immutable;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Candidate;

/// <summary>The context a return-label derivation produced, with the budget it spent.
/// <para>
/// Node identity is the ORDINAL order of the wire ids, and edges are visited in the ordinal
/// order of their ids. An edge is a candidate when it carries a label and its endpoints lie in
/// the same directed strongly connected component; a decision-sourced edge additionally needs
/// the decision vocabulary answered and endpoints in two distinct lanes, any other edge needs
/// the process vocabulary answered. The component walk is iterative and budgeted; a stop
/// returns NEITHER a half-derived context NOR success.</para>
/// </summary>
public sealed class ReturnLabelDerivation
{
    /// <summary>
    /// Spent is the budget used by this derivation alone, measured from the budget's spent count
    /// before it began.
    /// </summary>
    internal ReturnLabelDerivation(AdmittedContext context, long spent) { Context = context; Spent = spent; }
    public AdmittedContext Context { get; }
    public long Spent { get; }
}

public static class ReturnLabelAuthority
{
    /// <summary>A decision edge is return text exactly when it belongs to a derived
    /// decision-return-labels reading.</summary>
    internal static bool Serves(AdmittedContext context, EdgeId edge) =>
        context.ReturnLabels is { Derived: true } returns && returns.Edges.Contains(edge.Value);

    /// <summary>
    /// A budget stop becomes a null result with interrupted set; any other exception still
    /// propagates.
    /// </summary>
    public static ReturnLabelDerivation? TryDerive(AdmittedContext context, StageBudget b, out bool interrupted)
    {
        interrupted = false;
        try { return Derive(context, b); }
        catch (StageBudget.StopException) { interrupted = true; return null; }
    }

    public static ReturnLabelDerivation Derive(AdmittedContext context, StageBudget b)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(b);
        // Only readings present but not yet derived are derived here; a missing or derived reading
        // is left as it is.
        var decisions = context.ReturnLabels is { Derived: false };
        var processes = context.ProcessLabels is { Derived: false };
        if (!decisions && !processes) throw new InvalidOperationException(
            "candidate edges are derived from a context bound to decision-return-labels/1 or process-return-labels/1 alone");
        var before = b.Spent;
        var request = context.Request;

        var nodes = InputSized.List<NodeId>(b, request.Nodes.Count, "returnLabels.nodes");
        foreach (var id in request.Nodes.Keys) { b.Step(); nodes.Add(id); }
        // Sorting ordinally makes the root order, and so the component numbering, independent of
        // dictionary order.
        nodes.Sort(static (p, q) => ((IComparer<NodeId>)NodeId.Ordinal).Compare(p, q));
        var edgesByOrdinal = InputSized.List<RequestEdge>(b, request.Edges.Count, "returnLabels.edges");
        foreach (var edge in request.Edges.Values) { b.Step(); edgesByOrdinal.Add(edge); }
        edgesByOrdinal.Sort(static (p, q) => ((IComparer<EdgeId>)EdgeId.Ordinal).Compare(p.Id, q.Id));
        var successors = InputSized.Map<NodeId, List<NodeId>>(b, nodes.Count, "returnLabels.successors", NodeId.Ordinal);
        foreach (var id in nodes) { b.Step(); successors[id] = []; }
        // Successors follow edge-id order, which keeps the walk's visiting order deterministic.
        // Duplicate edges add duplicate successors, which is harmless.
        foreach (var edge in edgesByOrdinal) { b.Step(); successors[edge.From].Add(edge.To); }
        var number = InputSized.Map<NodeId, int>(b, nodes.Count, "returnLabels.number", NodeId.Ordinal);
        var low = InputSized.Map<NodeId, int>(b, nodes.Count, "returnLabels.low", NodeId.Ordinal);
        var component = InputSized.Map<NodeId, int>(b, nodes.Count, "returnLabels.component", NodeId.Ordinal);
        var open = InputSized.Set<NodeId>(b, nodes.Count, "returnLabels.open", NodeId.Ordinal);
        var stack = InputSized.List<NodeId>(b, nodes.Count, "returnLabels.stack");
        // Each frame keeps its node and the index of the next successor to try, in place of
        // recursion.
        var frames = InputSized.List<(NodeId Node, int Next)>(b, nodes.Count, "returnLabels.frames");
        var counter = 0;
        void Open(NodeId node)
        {
            number[node] = low[node] = counter++;
            stack.Add(node);
            open.Add(node);
            frames.Add((node, 0));
        }
        // Iterative Tarjan walk over the ordinal node order; components are numbered in the
        // order they close.
        var components = 0;
        for (var root = 0; root < nodes.Count; root++)
        {
            b.Step();
            // A node numbered by an earlier root already belongs to a component.
            if (number.ContainsKey(nodes[root])) continue;
            Open(nodes[root]);
            while (frames.Count > 0)
            {
                b.Step();
                var (node, next) = frames[^1];
                var targets = successors[node];
                if (next < targets.Count)
                {
                    frames[^1] = (node, next + 1);
                    var target = targets[next];
                    if (!number.TryGetValue(target, out var targetNumber)) Open(target);
                    else if (open.Contains(target) && targetNumber < low[node]) low[node] = targetNumber;
                    continue;
                }
                frames.RemoveAt(frames.Count - 1);
                // On leaving a child, its low is passed to the parent frame, as the recursive form
                // does on return.
                if (frames.Count > 0 && low[node] < low[frames[^1].Node]) low[frames[^1].Node] = low[node];
                // A node whose low equals its own number is the root of a component; every other
                // node leaves its entry on the stack.
                if (low[node] != number[node]) continue;
                NodeId popped;
                // Pops through the root, giving every popped node the same component number.
                do { b.Step(); popped = stack[^1]; stack.RemoveAt(stack.Count - 1); open.Remove(popped); component[popped] = components; }
                while (!popped.Equals(node));
                components++;
            }
        }

        var candidates = InputSized.Builder<string>(b, edgesByOrdinal.Count, "returnLabels.candidates");
        var decisionCandidates = 0;
        var processCandidates = 0;
        // Source kind "2" marks a decision edge; every other kind goes to the process reading.
        bool Decision(RequestEdge edge) =>
            string.Equals(request.Nodes[edge.From].Kind, "2", StringComparison.Ordinal);
        foreach (var edge in edgesByOrdinal)
        {
            b.Step();
            if (Candidate(edge)) { candidates.Add(edge.Id.Value); if (Decision(edge)) decisionCandidates++; else processCandidates++; }
        }
        // The derivation charges by the request and layout counts plus the candidates it found.
        b.Charge((long)request.Nodes.Count + request.Edges.Count + request.Lanes.Count
            + context.Records.Length + candidates.Count + 1L);
        // Candidates split by source kind: decision sources form the decision reading, all
        // other sources the process reading; an empty process register yields no process reading.
        var decisionSet = ImmutableArray<string>.Empty;
        var processSet = ImmutableArray<string>.Empty;
        // If only one kind is present, the whole candidate list goes to that reading and is not
        // split again.
        if (processCandidates == 0) decisionSet = candidates.ToImmutable();
        else if (decisionCandidates == 0) processSet = candidates.ToImmutable();
        else
        {
            // Builders are sized exactly to the counts, which MoveToImmutable needs; the second
            // pass must find the same candidates as the first.
            var decisionOnly = InputSized.Builder<string>(b, decisionCandidates,
                "returnLabels.decisionCandidates");
            var processOnly = InputSized.Builder<string>(b, processCandidates,
                "returnLabels.processCandidates");
            foreach (var edge in edgesByOrdinal)
            {
                b.Step();
                if (Candidate(edge)) (Decision(edge) ? decisionOnly : processOnly).Add(edge.Id.Value);
            }
            decisionSet = decisionOnly.MoveToImmutable();
            processSet = processOnly.MoveToImmutable();
        }
        // A reading that was already derived, or never asked for, passes through unchanged.
        var decisionReading = decisions ? ReturnLabelReading.Of(decisionSet) : context.ReturnLabels;
        // An empty process set yields no process reading at all, while an empty decision set still
        // yields a reading.
        var processReading = !processes ? context.ProcessLabels
            : processSet.IsEmpty ? null : ReturnLabelReading.ProcessOf(processSet);
        return new(context.WithReturnLabelReadings(decisionReading, processReading),
            b.Spent - before);

        // Both endpoints must share a component, so the edge lies on a cycle; a self-loop always
        // qualifies.
        bool Candidate(RequestEdge edge) => edge.Label is not null
            && component[edge.From] == component[edge.To]
            && (Decision(edge)
                ? decisions && request.Nodes[edge.From].Lane is { } from
                  && request.Nodes[edge.To].Lane is { } to
                  && !((IEqualityComparer<LaneId>)LaneId.Ordinal).Equals(from, to)
                : processes);
    }

    /// <summary>Is an edge a process-return-labels/1 candidate edge? Served only through a
    /// derived process reading that lists it.</summary>
    internal static bool ServesProcess(AdmittedContext context, EdgeId edge) =>
        context.ProcessLabels is { Derived: true } processReturns && processReturns.Edges.Contains(edge.Value);

    /// <summary>A decision edge is return text only through decision-return authority; any
    /// other source is process text only through process-return authority.</summary>
    internal static bool ServesSource(AdmittedContext context, EdgeId edge, bool decision) =>
        decision ? Serves(context, edge) : ServesProcess(context, edge);
}
