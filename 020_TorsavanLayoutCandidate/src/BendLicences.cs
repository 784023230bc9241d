/*
 * Derives bend licences for a layout request. For each decision node it finds two kinds of
 * licence. One is a cross-lane branch whose target can also be reached by another forward route
 * that passes through a strict edge. The other is a pair of branches where one target's lane lies
 * between the decision's lane and the other target's lane. It then checks whether decisions with
 * two or three same-lane branches need more extent across lanes than the slide plan provides. A
 * private Facts object is built once per Compute call; it precomputes forward edges, node cross
 * extents and label cross extents, and every query reads them. The step callback is invoked per
 * unit of iteration work throughout.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static class BendLicences
{
    public const string RuleVersion    = "bend-licence/2";
    public const string PlaceModel     = "side-midpoint/1";
    public const string Unfolded       = "unfolded";
    public const string GapRule        = "least-gap/1";
    public const string SizeIdentity   = "derived-ratio-minimum kind-ratio/1 ratio-grid/1 size-origin/1";
    public const string CrossBody      = "CrossBody";
    /// <summary>
    /// Corridor candidates 8 and 14; LeastGap evaluates the gap rule for each and keeps the smaller
    /// result.
    /// </summary>
    public static readonly ImmutableArray<Dyadic> StageDomain =
        ImmutableArray.Create(Dyadic.FromInteger(8), Dyadic.FromInteger(14));
    /// <summary>
    /// LaneInset pads a node on both sides inside a lane; ProtectedArrival and NodePair act as
    /// floors in the gap cases; LabelInk is added to LaneInset for labelled cross-lane edges.
    /// </summary>
    static readonly Dyadic LaneInset = Dyadic.FromInteger(8);
    static readonly Dyadic ProtectedArrival = Dyadic.FromInteger(14);
    static readonly Dyadic NodePair = Dyadic.FromInteger(16);
    static readonly Dyadic LabelInk = Dyadic.FromInteger(4);
    /// <summary>
    /// Default label extents across the flow, also a floor for measured labels: width applies to
    /// vertical flows, height to horizontal ones.
    /// </summary>
    static readonly Dyadic LabelWidth = Dyadic.FromInteger(40);
    static readonly Dyadic LabelHeight = Dyadic.FromInteger(22);
    /// <summary>
    /// Header minima: 8 when a lane header sits left or right, 12 for any other side, zero when the
    /// lane has no header side.
    /// </summary>
    static readonly Dyadic SideHeader = Dyadic.FromInteger(8);
    static readonly Dyadic EndHeader = Dyadic.FromInteger(12);

    /// <summary>
    /// Results come in order: for each decision in request order, its alternate-path licences then
    /// its intervening-target licences, followed by all space overflows. inner is used only to
    /// measure the available extent.
    /// </summary>
    public static ImmutableArray<BendLicence> Compute(DomainRequest req, AdmittedContext context,
        Rect<Slide> inner, Action step)
    {
        ArgumentNullException.ThrowIfNull(req); ArgumentNullException.ThrowIfNull(context); ArgumentNullException.ThrowIfNull(step);
        var facts = new Facts(req, context, inner, step);
        var results = new List<BendLicence>();
        foreach (var decision in req.Nodes.Where(n => n.Kind == ShapeKind.Decision).Select(n => n.Id))
        {
            results.AddRange(facts.StrictAlternatePaths(decision));
            results.AddRange(facts.InterveningTargets(decision));
        }
        results.AddRange(facts.SpaceOverflows());
        return ImmutableCollectionsMarshal.AsImmutableArray(results.ToArray());
    }
    /// <summary>
    /// Examples: any unlabelled edge with between 0 gets max(max(16,16), max(14,16)) = 16 at
    /// corridor 8. A labelled in-lane edge with label extent 40 gets 40+14+14 = 68 for either
    /// corridor. A labelled cross-lane edge with label 40 and between 8 gets 8+40+max(14, 20) = 68.
    /// </summary>
    public static Dyadic LeastGap(bool inLane, bool labelled, Dyadic labelExtent, Dyadic between)
    {
        Dyadic? result = null;
        foreach (var corridor in StageDomain)
        {
            var gap = (inLane, labelled) switch
            {
                (true, true) => Add(labelExtent, Add(Max(corridor, ProtectedArrival), Max(corridor, ProtectedArrival))),
                (false, true) => Add(Add(corridor, labelExtent), Max(Max(corridor, ProtectedArrival), Add(Add(LabelInk, LaneInset), between))),
                _ => Max(Max(Add(corridor, Dyadic.FromInteger(8)), NodePair), Max(ProtectedArrival, Add(NodePair, between)))
            };
            if (result is null || gap < result.Value)
                result = gap;
        }
        // Non-null because StageDomain holds two entries.
        return result!.Value;
    }
    static Dyadic Max(Dyadic a, Dyadic b) => a >= b ? a : b;
    /// <summary>
    /// Every sum in this class goes through here, so a result outside the dyadic domain surfaces as
    /// an ArithmeticException instead of a wrong value.
    /// </summary>
    static Dyadic Add(Dyadic a, Dyadic b)
    {
        Dyadic sum = default;
        if (!Dyadic.TryAdd(a, b, out sum))
            throw new ArithmeticException($"{a.ToFractionString()} + {b.ToFractionString()} is outside the dyadic domain");
        return sum;
    }

    sealed class Facts
    {
        /// <summary>
        /// _returns holds the edges the analysis marks as returns (empty with no analysis);
        /// _forward keeps all other edges in request order, and every path and gap query uses only
        /// these.
        /// </summary>
        readonly DomainRequest _req; readonly Action _step; readonly HashSet<EdgeId> _returns; readonly List<EdgeSpec> _forward;
        readonly bool _vertical;
        /// <summary>
        /// _cross is each node's extent perpendicular to the flow: width for top-down or bottom-up,
        /// height otherwise. _labelCross is filled only for edges with a measured label.
        /// </summary>
        readonly Dictionary<NodeId, Dyadic> _cross = new(); readonly Dictionary<EdgeId, Dyadic> _labelCross = new();
        readonly Dyadic _available;
        public Facts(DomainRequest req, AdmittedContext context, Rect<Slide> inner, Action step)
        {
            _req = req; _step = step;
            _returns = req.Analysis?.Returns.Select(r => r.Edge).ToHashSet() ?? [];
            _forward = req.Edges.Where(e => !_returns.Contains(e.Id)).ToList();
            _vertical = req.Map.Direction is FlowDirection.TopDown or FlowDirection.BottomUp;
            foreach (var node in req.Nodes)
            {
                step();
                var request = context.Request.Nodes[node.Id];
                var (width, height) = KindRatio.Box(node.Kind,
                    KindRatio.LowerScale(node.Kind, SizeOrigin.IsUserMinimum(request.SizePolicyKind), request.FloorWidth, request.FloorHeight), null);
                _cross[node.Id] = _vertical ? width : height;
            }
            // Only label records carrying both width and height count; records whose id matches no
            // edge are ignored, and a later record for the same edge overwrites an earlier one.
            foreach (var record in context.Records)
                if (record.Kind == CarrierKind.EdgeLabel && record.Width is { } w && record.Height is { } h)
                {
                    step();
                    var edge = req.Edges.FirstOrDefault(e => string.Equals(e.Id.Value, record.Id, StringComparison.Ordinal));
                    if (edge is not null)
                    {
                        var along = _vertical ? w : h;
                        var across = _vertical ? LabelWidth : LabelHeight;
                        // Takes the larger of measured and default extent, e.g. vertical flow,
                        // width 30 gives max(30, 40) = 40, width 52 gives 52.
                        _labelCross[edge.Id] = along > across ? along : across;
                    }
                }
            var plan = req.Map.ToPlan(inner);
            // Available extent is the plan's X span, e.g. MinX 20 and MaxX 620 give 600.
            _available = Add(plan.MaxX, -plan.MinX);
        }
        bool InLane(NodeId a, NodeId b) => Equals(_req.Node(a).Lane, _req.Node(b).Lane);
        int Pos(NodeId n) => _req.LaneIndex(_req.Node(n).Lane);
        /// <summary>
        /// Lazy scan of all forward edges on every call, stepping once per scanned edge.
        /// </summary>
        IEnumerable<EdgeSpec> Out(NodeId n) { foreach (var e in _forward) { _step(); if (e.From.Equals(n)) yield return e; } }
        /// <summary>
        /// An edge is strict when it does not leave a decision, stays in one lane, and its target
        /// has exactly one distinct forward predecessor node.
        /// </summary>
        bool Strict(EdgeSpec e)
        {
            if (_req.Node(e.From).Kind == ShapeKind.Decision || !InLane(e.From, e.To)) return false;
            var preds = new HashSet<NodeId>();
            foreach (var p in _forward) { _step(); if (p.To.Equals(e.To)) preds.Add(p.From); }
            return preds.Count == 1;
        }
        /// <summary>
        /// For each cross-lane branch of d, a breadth-first search over forward edges looks for
        /// another route from d to the same target that crosses at least one strict edge; the first
        /// route found yields one licence naming the route and its first strict edge.
        /// </summary>
        public IEnumerable<BendLicence> StrictAlternatePaths(NodeId d)
        {
            if (_req.Lanes.Length == 0) yield break;
            foreach (var branch in Out(d).OrderBy(e => e.Id, EdgeId.Ordinal).ToList())
            {
                if (InLane(d, branch.To)) continue;
                var start = (d, false);
                // Search state is (node, strict edge crossed yet); a node may be visited once per
                // flag value, so an earlier non-strict visit cannot block a later strict route.
                var previous = new Dictionary<(NodeId Node, bool Strict), ((NodeId Node, bool Strict) Parent, EdgeSpec Edge)>();
                var seen = new HashSet<(NodeId Node, bool Strict)> { start };
                var queue = new Queue<(NodeId Node, bool Strict)>([start]);
                (NodeId Node, bool Strict)? target = null;
                while (queue.Count > 0 && target is null)
                {
                    var state = queue.Dequeue();
                    foreach (var edge in Out(state.Node).OrderBy(e => e.Id, EdgeId.Ordinal).ToList())
                    {
                        // Skipping the branch stops it from counting as its own alternate.
                        if (edge.Id.Equals(branch.Id)) continue;
                        var next = (edge.To, state.Strict || Strict(edge));
                        if (!seen.Add(next)) continue;
                        previous[next] = (state, edge);
                        // The target only counts when reached with the flag set; break leaves the
                        // edge loop and the while condition ends the search.
                        if (next.Item1.Equals(branch.To) && next.Item2) { target = next; break; }
                        queue.Enqueue(next);
                    }
                }
                if (target is null) continue;
                var edges = new List<EdgeSpec>();
                var current = target.Value;
                // Walks parent links back to d, then reverses to get the route in travel order.
                while (!current.Equals(start)) { edges.Add(previous[current].Edge); current = previous[current].Parent; }
                edges.Reverse();
                // Cannot fail: the flag is only set after crossing a strict edge on this route.
                var strict = edges.First(Strict);
                yield return new BendLicence(BendLicenceKind.StrictAlternatePath, d,
                    ImmutableArray.Create(branch.Id), ImmutableArray.Create(branch.To),
                    ImmutableArray.Create(_req.Node(d).Lane, _req.Node(branch.To).Lane),
                    ImmutableArray.Create(edges.Select(e => e.Id).ToArray()), strict.Id,
                    Dyadic.Zero, Dyadic.Zero,
                    ImmutableArray<(EdgeId, Dyadic)>.Empty, ImmutableArray<(NodeId, Dyadic)>.Empty);
            }
        }
        /// <summary>
        /// Yields a licence for each ordered pair of branches to different targets on the same side
        /// of d's lane where the first target is no further away than the second.
        /// </summary>
        public IEnumerable<BendLicence> InterveningTargets(NodeId d)
        {
            if (_req.Lanes.Length == 0) yield break;
            var branches = Out(d).OrderBy(e => e.Id, EdgeId.Ordinal).ToList();
            var origin = Pos(d);
            foreach (var nearer in branches) foreach (var further in branches)
            {
                _step();
                if (nearer.Id.Equals(further.Id) || nearer.To.Equals(further.To)) continue;
                var nearPos = Pos(nearer.To) - origin; var farPos = Pos(further.To) - origin;
                // Example: d in lane 1, targets in lanes 2 and 4 give nearPos 1, farPos 3, so a
                // licence; the swapped pair fails 3 > 1. Equal distances yield both orderings.
                if (nearPos == 0 || farPos == 0 || nearPos > 0 != farPos > 0 || Math.Abs(nearPos) > Math.Abs(farPos)) continue;
                yield return new BendLicence(BendLicenceKind.InterveningTarget, d,
                    ImmutableArray.Create(nearer.Id, further.Id), ImmutableArray.Create(nearer.To, further.To),
                    ImmutableArray.Create(_req.Node(d).Lane, _req.Node(nearer.To).Lane, _req.Node(further.To).Lane),
                    ImmutableArray<EdgeId>.Empty, null,
                    Dyadic.Zero, Dyadic.Zero,
                    ImmutableArray<(EdgeId, Dyadic)>.Empty, ImmutableArray<(NodeId, Dyadic)>.Empty);
            }
        }
        /// <summary>
        /// Decisions with at least two forward branches staying in their own lane, each branch list
        /// sorted by edge id.
        /// </summary>
        List<(NodeId Node, List<EdgeSpec> Sides)> SideDecisions()
        {
            var result = new List<(NodeId, List<EdgeSpec>)>();
            foreach (var n in _req.Nodes.Where(n => n.Kind == ShapeKind.Decision))
            {
                var sides = Out(n.Id).Where(e => InLane(n.Id, e.To)).OrderBy(e => e.Id, EdgeId.Ordinal).ToList();
                if (sides.Count >= 2) result.Add((n.Id, sides));
            }
            return result;
        }
        Dyadic LabelCross(EdgeSpec e) => _labelCross.TryGetValue(e.Id, out var cross) ? cross : (_vertical ? LabelWidth : LabelHeight);
        Dyadic Gap(EdgeSpec e) => LeastGap(InLane(e.From, e.To), e.HasLabel, LabelCross(e), Between(e));
        /// <summary>
        /// Sums header minima of lanes strictly between the two endpoints' lanes, e.g. lanes 0 and
        /// 3 add lanes 1 and 2; adjacent or same lanes give zero.
        /// </summary>
        Dyadic Between(EdgeSpec e)
        {
            var a = Pos(e.From); var b = Pos(e.To); var total = Dyadic.Zero;
            for (var i = Math.Min(a, b) + 1; i < Math.Max(a, b); i++) total = Add(total, HeaderMinimum(_req.Lanes[i]));
            return total;
        }
        static Dyadic HeaderMinimum(LaneSpec lane) => lane.HeaderSide switch
        {
            null => Dyadic.Zero,
            PhysicalPlace.Left or PhysicalPlace.Right => SideHeader,
            _ => EndHeader
        };
        /// <summary>
        /// Total extent across lanes: each lane (or one lane-less slot) takes the largest of its
        /// header minimum, each node's cross plus two insets, and each side decision's spread. The
        /// lane values are then summed.
        /// </summary>
        Dyadic Need(List<(NodeId Node, List<EdgeSpec> Sides)> sides, HashSet<EdgeId> straight)
        {
            var inset = _req.Lanes.Length > 0 ? LaneInset : Dyadic.Zero;
            var slots = _req.Lanes.Length > 0 ? _req.Lanes.Select(l => (LaneId?)l.Id).ToList() : [null];
            var total = Dyadic.Zero;
            foreach (var lane in slots)
            {
                _step();
                var maximum = lane is null ? Dyadic.Zero : HeaderMinimum(_req.Lanes[_req.LaneIndex(lane)]);
                foreach (var node in _req.Nodes.Where(n => Equals(n.Lane, lane)))
                {
                    _step();
                    maximum = Max(maximum, Add(_cross[node.Id], Add(inset, inset)));
                }
                foreach (var (node, forward) in sides.Where(s => Equals(_req.Node(s.Node).Lane, lane)))
                {
                    var named = forward.Where(e => straight.Contains(e.Id)).ToList();
                    // Only decisions with two or three sides named in straight contribute a
                    // spread.
                    if (named.Count is < 2 or > 3) continue;
                    Dyadic? best = null;
                    // Leaves out each named side in turn and keeps the cheapest sum. With two
                    // sides, the sum is 16 + cross(decision) + gap + cross(target) for the
                    // remaining edge.
                    foreach (var removed in named)
                    {
                        _step();
                        var sum = Add(Add(inset, inset), _cross[node]);
                        foreach (var edge in named) if (!edge.Id.Equals(removed.Id))
                                sum = Add(sum, Add(Gap(edge), _cross[edge.To]));
                        if (best is null || sum < best.Value) best = sum;
                    }
                    maximum = Max(maximum, best!.Value);
                }
                total = Add(total, maximum);
            }
            return total;
        }
        /// <summary>
        /// Records available and needed extent, each named edge's gap, and every node's cross
        /// extent ordered by node id.
        /// </summary>
        BendLicence Overflow(List<EdgeSpec> named, Dyadic need) =>
            new(BendLicenceKind.SpaceOverflow, null, ImmutableArray.Create(named.Select(e => e.Id).ToArray()),
                ImmutableArray<NodeId>.Empty, ImmutableArray<LaneId>.Empty,
                ImmutableArray<EdgeId>.Empty, null, _available, need,
                ImmutableArray.Create(named.Select(e => (e.Id, Gap(e))).ToArray()),
                ImmutableArray.Create(_req.Nodes.OrderBy(n => n.Id, NodeId.Ordinal).Select(n => (n.Id, _cross[n.Id])).ToArray()));
        /// <summary>
        /// First tests each side decision with at most three sides on its own; only if none
        /// overflows and several side decisions exist are all their sides tested together as one
        /// combined licence.
        /// </summary>
        public IEnumerable<BendLicence> SpaceOverflows()
        {
            var sides = SideDecisions();
            var licences = new List<BendLicence>();
            foreach (var side in sides)
            {
                var forward = side.Sides;
                if (forward.Count > 3) continue;
                var all = new HashSet<EdgeId>(forward.Select(e => e.Id)); var need = Need(sides, all);
                if (need > _available) licences.Add(Overflow(forward, need));
            }
            if (licences.Count == 0 && sides.Count > 1)
            {
                var named = sides.Where(s => s.Sides.Count <= 3).SelectMany(s => s.Sides).ToList();
                var all = new HashSet<EdgeId>(named.Select(e => e.Id)); var need = Need(sides, all);
                if (need > _available) licences.Add(Overflow(named, need));
            }
            return licences;
        }
    }
}
