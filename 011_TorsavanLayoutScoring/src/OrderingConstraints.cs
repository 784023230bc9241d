using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// <c>intent.ordering</c> on the authored drawing: a list of entries, each reading
/// "target is <i>relation</i> anchor" on the drawing as seen, the relations
/// <c>rightOf leftOf above below sameRow sameColumn</c> with the host's tests, each with a
/// weight (1 when absent) that decides which of two incompatible entries is kept. A
/// preference, never a pin and never a refusal of a drawing: the published drawing names
/// each entry it breaks, with its reason. A cycle of strict relations on one slide axis is
/// refused.
/// </summary>
public static class OrderingConstraints {

    public const string Version = "ordering-constraints/1";

    public const string Binding = "ordering-constraints/1 (intent.ordering: entries {target, relation, anchor, weight} read \"target is relation anchor\" on the drawing as seen, relation rightOf, leftOf, above, below, sameRow or sameColumn with the host's tests, weight a finite positive number, 1 when absent, the list's order the turn order; a named preference, never a pin and never a refusal of a drawing: the published drawing names each entry it breaks with its reason (reversesFlow, laneOrder, conflictsWithOrdering or notHonoured) in drawing.brokenOrdering; a cycle of strict relations on one slide axis, equal centres merged first, is refused)";

    public const byte IdentityTag = 16;

    /// <summary>The relation names the author writes.</summary>
    public const string RightOf = "rightOf";
    public const string LeftOf = "leftOf";
    public const string Above = "above";
    public const string Below = "below";
    public const string SameRow = "sameRow";
    public const string SameColumn = "sameColumn";

    /// <summary>How an entry reads under the drawing's flow.</summary>
    public const string AlongFlowOrder = "alongFlowOrder";
    public const string SameLevel = "sameLevel";
    public const string AcrossFlowOrder = "acrossFlowOrder";
    public const string AcrossFlowAlignment = "acrossFlowAlignment";

    /// <summary>Why an entry is broken, written into the drawing.</summary>
    public const string ReversesFlow = "reversesFlow";
    public const string LaneOrder = "laneOrder";
    public const string ConflictsWithOrdering = "conflictsWithOrdering";
    public const string NotHonoured = "notHonoured";

    public const string DrawingMember = "brokenOrdering";

    public static string Name(OrderingRelation relation) => relation switch {
        OrderingRelation.RightOf => RightOf,
        OrderingRelation.LeftOf => LeftOf,
        OrderingRelation.Above => Above,
        OrderingRelation.Below => Below,
        OrderingRelation.SameRow => SameRow,
        OrderingRelation.SameColumn => SameColumn,
        _ => "none"
    };

    public static string Name(OrderingKind kind) => kind switch {
        OrderingKind.AlongFlowOrder => AlongFlowOrder,
        OrderingKind.SameLevel => SameLevel,
        OrderingKind.AcrossFlowOrder => AcrossFlowOrder,
        OrderingKind.AcrossFlowAlignment => AcrossFlowAlignment,
        _ => "none"
    };

    public static bool TryRelation(string? text, out OrderingRelation relation) {
        relation = text switch {
            RightOf => OrderingRelation.RightOf,
            LeftOf => OrderingRelation.LeftOf,
            Above => OrderingRelation.Above,
            Below => OrderingRelation.Below,
            SameRow => OrderingRelation.SameRow,
            SameColumn => OrderingRelation.SameColumn,
            _ => OrderingRelation.None
        };
        return relation != OrderingRelation.None;
    }

    /// <summary>The slide axis a predicate names, and its step along it: <c>rightOf</c> and
    /// <c>sameColumn</c> name the x axis, <c>below</c> and <c>sameRow</c> the y axis, and the
    /// <c>left</c>/<c>above</c> half of each pair is the same axis with the step negated.</summary>
    public static (bool Horizontal, int Step) SlideAxis(OrderingRelation relation) => relation switch {
        OrderingRelation.RightOf => (true, 1),
        OrderingRelation.LeftOf => (true, -1),
        OrderingRelation.SameColumn => (true, 0),
        OrderingRelation.Below => (false, 1),
        OrderingRelation.Above => (false, -1),
        OrderingRelation.SameRow => (false, 0),
        _ => throw new ArgumentOutOfRangeException(nameof(relation), "not an ordering relation")
    };

    /// <summary>
    /// How a relation reads under a flow direction: along the flow or across it, as an order or
    /// as an equality, and its sense: <c>+1</c> when it runs with the flow (or, across it, with the
    /// axis), <c>-1</c> against, <c>0</c> for an equality.
    /// </summary>
    public static (OrderingKind Kind, int Sign) Classify(FlowDirection direction, OrderingRelation relation) {
        var (horizontal, step) = SlideAxis(relation);
        // Sense is +1 when the axis runs with the flow. Across the flow it is always +1, so order
        // across the flow follows the slide's axis.
        var (along, sense) = direction switch {
            FlowDirection.LeftRight => horizontal ? (true, 1) : (false, 1),
            FlowDirection.RightLeft => horizontal ? (true, -1) : (false, 1),
            FlowDirection.TopDown => horizontal ? (false, 1) : (true, 1),
            FlowDirection.BottomUp => horizontal ? (false, 1) : (true, -1),
            _ => throw new ArgumentOutOfRangeException(nameof(direction), "not a flow direction")
        };
        int sign = step * sense;
        // Example: under RightToLeft, rightOf has step 1 and sense -1, so sign -1, an along-flow
        // order against the flow. Under TopToBottom, sameColumn has step 0, so sign 0 and reads as
        // an across-flow alignment.
        return (along ? sign == 0 ? OrderingKind.SameLevel : OrderingKind.AlongFlowOrder
            : sign == 0 ? OrderingKind.AcrossFlowAlignment : OrderingKind.AcrossFlowOrder, sign);
    }

    /// <summary>
    /// One entry read at its turn: the relation confirmed against the vocabulary, both nodes
    /// confirmed declared, the anchor distinct from the target and the weight a finite,
    /// positive number.
    /// </summary>
    internal static bool TryReadEntry(JsonFields j, Refusal refusal, Obj o,
        IReadOnlyDictionary<NodeId, RequestNode> nodes, List<OrderingEntry> into) {
        if (!j.String(o, "target", out var target) || !j.String(o, "relation", out var relation)
            || !j.String(o, "anchor", out var anchor))
            return false;
        if (!TryRelation(relation, out var mode))
            return refusal.Set(ScoreRejection.OrderingUnknownRelation,
                $"ordering entry '{o.Path}' has relation '{relation}', outside rightOf, leftOf, above, below, sameRow and sameColumn");
        if (!Ids.Node(target, refusal, out var t) || !Ids.Node(anchor, refusal, out var a))
            return false;
        if (!nodes.ContainsKey(t))
            return refusal.Set(ScoreRejection.OrderingUnknownNode,
                $"ordering entry '{o.Path}' names target '{target}', which the request does not declare");
        if (!nodes.ContainsKey(a))
            return refusal.Set(ScoreRejection.OrderingUnknownNode,
                $"ordering entry '{o.Path}' names anchor '{anchor}', which the request does not declare");
        if (NodeId.Ordinal.Equals(t, a))
            return refusal.Set(ScoreRejection.OrderingSelfReference,
                $"ordering entry '{o.Path}' orders node '{target}' against itself");
        o.Take("weight");
        var weight = Dyadic.One;
        // A null weight is read like an absent one and gives weight 1.
        if (o.Element.TryGetProperty("weight", out var weightElement) && weightElement.ValueKind != JsonValueKind.Null) {
            // Zero, negative, NaN, infinite, or a number too large for binary32 is refused.
            // Strings and other non-numbers are refused as well.
            if (weightElement.ValueKind != JsonValueKind.Number
                || !float.TryParse(weightElement.GetRawText(), NumberStyles.Float, CultureInfo.InvariantCulture, out var declared)
                || !float.IsFinite(declared) || declared <= 0f)
                return refusal.Set(ScoreRejection.OrderingWeightInvalid,
                    $"ordering entry '{o.Path}' has weight {weightElement.GetRawText()}; a weight is a finite positive number");
            weight = Dyadic.FromBinary32(declared);
        }
        // an entry repeated verbatim is the same constraint twice and is refused
        foreach (var earlier in into)
            if (earlier.Relation == mode && NodeId.Ordinal.Equals(earlier.Target, t) && NodeId.Ordinal.Equals(earlier.Anchor, a))
                return refusal.Set(ScoreRejection.OrderingDuplicate,
                    $"ordering entry '{o.Path}' repeats entry {earlier.Turn.ToString(CultureInfo.InvariantCulture)}: '{target}' {relation} '{anchor}'");
        // Turn is the entry's index in the list. Classify relies on this when it writes
        // classified[e.Turn].
        into.Add(new OrderingEntry(into.Count, t, mode, a, weight));
        return true;
    }

    /// <summary>
    /// Strict entries on one axis that cannot all hold: nodes chained by equality entries on that
    /// axis are merged first, so a strict entry between two merged nodes, or a cycle of strict
    /// entries between the merged sets, is refused with the turns it takes.
    /// </summary>
    internal static bool TryCheckCycles(IReadOnlyList<OrderingEntry> entries, Refusal refusal) {
        // Each axis is checked alone. A strict order on x never conflicts with an equality on y.
        foreach (var horizontal in new[] { true, false }) {
            var equalities = new UnionFind();
            foreach (var e in entries)
                if (SlideAxis(e.Relation) is (var sameAxis, 0) && sameAxis == horizontal)
                    equalities.Union(e.Target.Value, e.Anchor.Value);
            var distinctions = new List<(string Low, string High, OrderingEntry Entry)>();
            foreach (var e in entries) {
                var (sameAxis, step) = SlideAxis(e.Relation);
                if (sameAxis != horizontal || step == 0) continue;
                var a = equalities.Find(e.Target.Value);
                var b = equalities.Find(e.Anchor.Value);
                // Both ends share one equality set, so the strict order contradicts the equalities
                // directly, even without a cycle.
                if (string.Equals(a, b, StringComparison.Ordinal))
                    return refusal.Set(ScoreRejection.OrderingCycle,
                        $"ordering entry {e.Turn.ToString(CultureInfo.InvariantCulture)} ('{e.Target.Value}' {e.RelationName} '{e.Anchor.Value}') orders two nodes the entries put on one {(horizontal ? "column" : "row")}");
                // Each edge runs from the lesser centre to the greater. For rightOf or below the
                // target is the greater, so the pair is (anchor root, target root); for leftOf or
                // above it is (target root, anchor root).
                distinctions.Add(step > 0 ? (b, a, e) : (a, b, e));
            }
            // topological sort of the distinct centres; a residue is a cycle, named with its turns
            var in_degree = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var d in distinctions) {
                // Low ends are added with zero in-degree so that sources enter the queue. High
                // ends are counted once per incoming edge.
                in_degree.TryAdd(d.Low, 0);
                in_degree[d.High] = in_degree.GetValueOrDefault(d.High) + 1;
            }
            // Sources are queued in ordinal order, so the removal order, and with it the refusal
            // text, does not depend on dictionary order.
            var queue = new Queue<string>(in_degree.Where(kv => kv.Value == 0).Select(kv => kv.Key)
                .OrderBy(k => k, StringComparer.Ordinal));
            var removed = new HashSet<string>(StringComparer.Ordinal);
            while (queue.Count > 0) {
                var node = queue.Dequeue();
                removed.Add(node);
                foreach (var d in distinctions)
                    if (string.Equals(d.Low, node, StringComparison.Ordinal))
                        if (--in_degree[d.High] == 0) queue.Enqueue(d.High);
            }
            // Only edges whose two ends were never freed are kept. These include every cycle, and
            // can also include edges that lead out of a cycle into nodes it blocks.
            var cycle = distinctions.Where(d => !removed.Contains(d.Low) && !removed.Contains(d.High))
                .Select(d => d.Entry).OrderBy(e => e.Turn).ToList();
            if (cycle.Count > 0)
                return refusal.Set(ScoreRejection.OrderingCycle,
                    $"ordering entries {string.Join(", ", cycle.Select(e => e.Turn.ToString(CultureInfo.InvariantCulture) + " ('" + e.Target.Value + "' " + e.RelationName + " '" + e.Anchor.Value + "')"))} form a cycle on the slide's {(horizontal ? "x" : "y")} axis");
        }
        return true;
    }

    /// <summary>
    /// Each entry as this drawing reads it: its kind and sense under the flow direction, and why it
    /// is broken where it is: an order along the flow that the edges already run the other way, an
    /// order or alignment across the flow between two lanes that the lanes' order denies, or an
    /// alignment that heavier (or, at equal weight, earlier) alignments on the other axis make
    /// conflict.
    /// </summary>
    internal static ImmutableArray<OrderingEntry> Classify(ScoringRequest request,
        IReadOnlyList<OrderingEntry> entries) {
        if (entries.Count == 0)
            return ImmutableArray<OrderingEntry>.Empty;
        var direction = request.Map.Direction;
        var reach = ForwardReach.Of(request);
        var laneRanks = LaneRanks(request);
        var classified = new List<OrderingEntry>(entries.Count);
        foreach (var e in entries) {
            var (kind, sense) = Classify(direction, e.Relation);
            string? reason = null;
            // With sense > 0 the target should come after the anchor along the flow. The entry is
            // broken if edges already lead from the target to the anchor. With sense < 0 the check
            // is the mirror of this.
            if (kind == OrderingKind.AlongFlowOrder
                && (sense > 0 ? reach.Reaches(e.Target, e.Anchor) : reach.Reaches(e.Anchor, e.Target)))
                reason = ReversesFlow;
            else if (kind is OrderingKind.AcrossFlowOrder or OrderingKind.AcrossFlowAlignment
                && request.Nodes[e.Target].Lane is { } targetLane
                && request.Nodes[e.Anchor].Lane is { } anchorLane
                && !LaneId.Ordinal.Equals(targetLane, anchorLane)) {
                // two lanes never share a position across the flow, and their order is the lanes'
                if (kind == OrderingKind.AcrossFlowAlignment)
                    reason = LaneOrder;
                else if (laneRanks is not null && Math.Sign(laneRanks[targetLane].CompareTo(laneRanks[anchorLane])) != sense)
                    reason = LaneOrder;
            }
            classified.Add(e with { Kind = kind, Sense = sense, Reason = reason });
        }
        var rows = new UnionFind();
        var columns = new UnionFind();
        // Only equalities still unbroken compete. Heavier entries claim their merge first, and at
        // equal weight the earlier turn wins.
        foreach (var e in classified.Where(e => e.Reason is null && SlideAxis(e.Relation).Step == 0)
            .OrderBy(e => e, Comparer<OrderingEntry>.Create(
                (p, q) => p.Weight != q.Weight ? q.Weight.CompareTo(p.Weight) : p.Turn.CompareTo(q.Turn)))
            .ToList()) {
            var (joined, crossing) = SlideAxis(e.Relation).Horizontal ? (columns, rows) : (rows, columns);
            // The two nodes are already joined through other equalities, so this entry holds
            // without another merge.
            if (joined.Same(e.Target.Value, e.Anchor.Value))
                continue;
            // two nodes already sharing the other axis would coincide
            if (joined.Members(e.Target.Value).Any(u => joined.Members(e.Anchor.Value).Any(v => crossing.Same(u, v))))
                classified[e.Turn] = classified[e.Turn] with { Reason = ConflictsWithOrdering };
            else
                joined.Union(e.Target.Value, e.Anchor.Value);
        }
        return classified.ToImmutableArray();
    }

    /// <summary>The lanes' stated order, as ranks, when the hint names every lane once; without
    /// it no across-flow order is checked against the lanes.</summary>
    private static Dictionary<LaneId, int>? LaneRanks(ScoringRequest request) {
        var lanes = request.Lanes.Values.ToList();
        // With more than one lane, every lane must carry a distinct AuthoredOrder. Otherwise the
        // result is null. With zero or one lane the ranks are built anyway, and the ?? 0 only
        // matters there.
        if (lanes.Count > 1 && (lanes.Any(l => l.AuthoredOrder is null)
            || lanes.Select(l => l.AuthoredOrder).Distinct().Count() != lanes.Count))
            return null;
        lanes.Sort((p, q) => (p.AuthoredOrder ?? 0).CompareTo(q.AuthoredOrder ?? 0));
        var ranks = new Dictionary<LaneId, int>(LaneId.Ordinal);
        for (var i = 0; i < lanes.Count; i++)
            ranks[lanes[i].Id] = i;
        return ranks;
    }

    internal static void WriteIdentity(IdentityWriter w, ScoringRequest r) {
        // Without entries nothing is written, so a request with no ordering writes no ordering tag
        // or binding.
        if (r.Ordering.IsEmpty) return;
        w.Tag(IdentityTag);
        w.Text(Binding);
        // The list is sorted by target, then relation, then anchor. This key is unique because
        // verbatim duplicates are refused, so the sort is total. Turn is still written, so the
        // authored order still affects the identity.
        var ordering = r.Ordering.Sort((p, q) => NodeId.Ordinal.Compare(p.Target, q.Target) is var c && c != 0
            ? c : p.Relation is var rp && rp.CompareTo(q.Relation) is var cr && cr != 0 ? cr : NodeId.Ordinal.Compare(p.Anchor, q.Anchor));
        w.Count(ordering.Length);
        foreach (var e in ordering) {
            w.Text(e.Target.Value);
            w.Byte((byte)e.Relation);
            w.Text(e.Anchor.Value);
            w.Value(e.Weight);
            // Turn is written because the list's order decides ties between equal weights.
            w.Integer(e.Turn);
        }
    }

    /// <summary>Disjoint sets of node ids, each set led by its ordinally least root.</summary>
    private sealed class UnionFind {
        private readonly Dictionary<string, string> _parent = new(StringComparer.Ordinal);
        private readonly Dictionary<string, List<string>> _members = new(StringComparer.Ordinal);

        public string Find(string v) {
            while (_parent.TryGetValue(v, out var p) && !string.Equals(p, v, StringComparison.Ordinal)) v = p;
            return v;
        }

        public bool Same(string a, string b) => string.Equals(Find(a), Find(b), StringComparison.Ordinal);

        /// <summary>Every node in the same set as this one.</summary>
        public IReadOnlyList<string> Members(string v) =>
            _members.TryGetValue(Find(v), out var m) ? m : [v];

        public void Union(string a, string b) {
            var ra = Find(a);
            var rb = Find(b);
            if (string.Equals(ra, rb, StringComparison.Ordinal)) return;
            // The ordinally least root always becomes the leader, so results do not depend on the
            // order of Union calls.
            if (string.CompareOrdinal(rb, ra) < 0) (ra, rb) = (rb, ra);
            var merged = Members(ra).Concat(Members(rb)).ToList();
            // The root is written as its own parent so that Find stops there.
            _parent[ra] = ra;
            _parent[rb] = ra;
            _members[ra] = merged;
            _members.Remove(rb);
        }
    }
}
