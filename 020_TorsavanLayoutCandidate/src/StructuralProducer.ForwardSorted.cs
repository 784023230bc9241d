using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer {
    /// <summary>One run of the producer. Carries the finite inputs and the
    /// accumulating candidate state, so the placement stages work on the run as
    /// they extend it rather than on long parameter lists. The object only
    /// narrows scope; every value is fixed before the run begins.</summary>
    private sealed partial class Run {
        public bool NewFamilies { get; init; } = true; // R256 gate
        private ImmutableArray<LanedRole> _lanedRoles = ImmutableArray<LanedRole>.Empty;
        private readonly Dictionary<EdgeId, Side> _pendingSide = [];
        // Each node's half width and half height.
        private readonly Dictionary<NodeId, (Dyadic X, Dyadic Y)> _half = new();
        private readonly Dictionary<EdgeId, (Dyadic X, Dyadic Y)> _label = [];
        private readonly Dictionary<EdgeId, EdgePlan> _e = [];
        // Which end of which node each forward edge uses, and which lane each
        // node is in. Filled as placement proceeds.
        private readonly Dictionary<(NodeId, Side), EdgeId> _ends = new(EndKeys.Instance);
        private readonly Dictionary<NodeId, int> _lane = [];
        // The edges the return analysis named. Held as a set because it is
        // read once per edge during classification and lookup order was
        // never observable.
        private readonly HashSet<EdgeId> _returns = [];
        // Each return edge's realized header; its band is what routing behind
        // turns on.
        private readonly Dictionary<EdgeId, NodeId> _header = [];
        // Each header's required floor: its width must reach the span between
        // the paths that admitted behind it, and any explicit per-lane
        // minimum. Index-aligned with the request's lanes.
        private Dyadic[] _headerMin = [];
        private readonly Dictionary<string, NodeId> _byName = new(StringComparer.Ordinal);
        private ClearanceLedger _ledger = new();
        /// <summary>
        /// -1 matches no plan count, so the first ForwardSorted call always rebuilds or adopts the
        /// skeleton.
        /// </summary>
        private int _forwardCount = -1;
        private Dictionary<NodeId, EdgePlan[]> _forwardOut = [];
        private Dictionary<NodeId, EdgePlan[]> _forwardIn = [];

        public Run(AdaptedRequest a, AdmittedContext ctx, ProposalSlot slot,
            StageBudget b, SortedDictionary<string, string> diag, string profile) {
            _profile = profile; _v3 = profile is "link-compact-lanes/3" or "link-compact-lanes/4";
            _v4 = profile == "link-compact-lanes/4"; _v2 = profile == ProfileV2 || _v3;
            _4 = _v4 ? new Fourth() : NoFourth;
            _a = a; _ctx = ctx; _slot = slot; _b = b; _diag = diag;
            _req = a.Request; _map = _req.Map; _d = slot.D;
        }

        private void Note(string key, string value) => _diag[key] = value;
        public IReadOnlyList<ClearanceDemand>? Seed { get; init; }
        /// <summary>Record this placement's band configuration for a later
        /// attempt to match and reuse.</summary>
        public bool Capture { get; init; }
        /// <summary>A previous placement's recorded configuration.</summary>
        public BandView? View { get; init; }
        public bool Probe { get; init; }
        /// <summary>Fourth-profile stage 1: whether a reserved (head, side)
        /// start escapes before reaching its start-door line. Reuses the
        /// placed band view first, the cached clearer test otherwise.</summary>
        private bool Reserved(NodeId n, Side s) => (View?.Reserved.Contains((n, s)) == true)
            || LooseTwoProducer.Reserves(_a.Sizes.LooseTwo, n, s);
        private bool BandLabelSlots => View != null;
        private static Dyadic BendClear => Add(LabelInk, HalfStroke);
        private static Dyadic ArrowClear => Add(LabelInk, ArrowHalfBase);
        /// <summary>A return run's label sits on its outer end under the
        /// around-side ray: the run still admitted today sits one stroke
        /// inside the trunk (R170), the around-side rays slant across it
        /// first (R200), and each sideways tail owns a strip to match
        /// (R110).</summary>
        private bool SourceRunLabel(EdgePlan p) {
            if (!BandLabelSlots || !p.Return || !p.Spec.HasLabel) {
                return false;
            }
            var s = p.Shape;
            return s is Shape.AroundSide or Shape.SidewaysBand or Shape.SidewaysFolded;
        }

        /// <summary>A forward 'U''s label sits centered on its link under the
        /// boxes (R236): the outer column's extension (R214, R216) runs inside
        /// its own boxes and never extends that link.</summary>
        private bool UnderBoxesLabel(EdgePlan p) => BandLabelSlots && p.Spec.HasLabel
            && (p.Shape == Shape.ForwardU);

        /// <summary>
        /// A recorded band view's counts take priority over counting the live forward lists.
        /// </summary>
        private int InCount(NodeId n) => View?.ForwardIn(n) ?? ForwardIn(n).Count();
        private int OutCount(NodeId n) => View?.ForwardOut(n) ?? ForwardOut(n).Count();

        public BandLayout? Captured { get; private set; }

        /// <summary>
        /// Sizes every lane header band to one common thickness, the largest of each headed lane's
        /// assigned floor and measured need, and fills each lane's own minimum. With no headed
        /// lanes the common thickness stays zero.
        /// </summary>
        private void HeaderBands(bool vertical) {
            var common = Zero;
            var notes = new List<string>();
            var rooms = _ctx.HeaderRooms();
            var lanes = _req.Lanes;
            for (var i = 0; i < lanes.Length; i++) {
                _b.Step();
                var lane = lanes[i];
                // Every lane's minimum is reset first, so a lane with no header always keeps a
                // zero minimum and stale values from an earlier pass never survive.
                _headerMin[i] = Zero;
                if (!lane.HasHeader) {
                    continue;
                }
                var floor = _a.Sizes.HeaderThickness[lane.Id];
                // A header whose measured height has no representable thickness fails the whole
                // run instead of falling back to a smaller band.
                if (!HeaderExtent.TryThickness(_ctx.Headers[lane.Id.Value].MeasuredHeight, vertical, out var need)) {
                    throw new Failure("DomainExceeded", "lane " + lane.Id.Value + ": its header's band");
                }
                // Example: with the common thickness at 3/2, a floor of 1 and a need of 7/4, the
                // common thickness becomes 7/4.
                common = Max([common, floor, need]);
                // A lane's minimum starts from its header room, and an explicit per-lane minimum
                // replaces it only when larger, so the result is the greater of the two.
                if (rooms.TryGetValue(lane.Id.Value, out var room)) {
                    _headerMin[i] = room;
                }
                if (_a.Sizes.HeaderMinimumCross.TryGetValue(lane.Id, out var minimum) && minimum > _headerMin[i]) {
                    _headerMin[i] = minimum;
                }
                notes.Add(lane.Id.Value + " floor " + floor.ToFractionString() + " need " + need.ToFractionString());
            }
            // This second pass runs only once the common thickness is final. Each headed lane's
            // assigned thickness must already equal it, or the run fails, because the sizes are
            // fixed before the run and are never rewritten here.
            foreach (var lane in _req.Lanes) {
                if (lane.HasHeader && _a.Sizes.HeaderThickness[lane.Id] != common) {
                    throw new Failure("HeaderBandNotAssigned", "lane " + lane.Id.Value
                        + ": the common band thickness T* is " + common.ToString()
                        + " and the size assignment gives this band " + _a.Sizes.HeaderThickness[lane.Id].ToString()
                        + "; the assignment must carry T*");
                }
            }
            _thickness = common;
            _flowEnd = _req.HeadersAtFlowEnd;
            Note("header bands", (notes.Count == 0 ? "none" : string.Join("; ", notes)) + "; T* "
                + common.ToFractionString() + (_flowEnd ? " at the flow end" : " at the flow start"));
            Note("header minima", string.Join(", ", _headerMin.Select(h => h.ToFractionString())));
        }

        private Dyadic HW(NodeId n) => _half[n].X;
        private Dyadic HH(NodeId n) => _half[n].Y;
        private bool IsDecision(NodeId n) => _req.Node(n).Kind == ShapeKind.Decision;

        /// <summary>
        /// Builds one plan per request edge. An edge is a return only when the return analysis
        /// names it, and every other edge is forward. The header map is filled in the same pass, so
        /// each return edge's header is known before any placement.
        /// </summary>
        private void Classify() {
            _e.EnsureCapacity(_req.Edges.Length);
            _returns.EnsureCapacity(_req.Analysis.Returns.Length);
            _header.EnsureCapacity(_req.Analysis.Returns.Length);
            _ends.EnsureCapacity(2 * _req.Edges.Length);
            // A return listed twice collapses to one set entry, and the last header given for it
            // wins.
            foreach (var r in _req.Analysis.Returns) {
                _returns.Add(r.Edge);
                _header[r.Edge] = r.Header;
            }
            foreach (var edge in _req.Edges) {
                _b.Step();
                _e[edge.Id] = new EdgePlan {
                    Spec = edge, Return = _returns.Contains(edge.Id), DecisionBranch = IsDecision(edge.From),
                };
            }
            // Clearing the cached forward order makes the next ForwardSorted call rebuild it
            // against the new plans.
            _forward = null;
            Note("classification", _req.Analysis.Rule.ToString() + "; returns "
                + string.Join(",", _req.Analysis.Returns.Select(r => r.Edge.Value + ">" + r.Header.Value))
                + "; every other edge forward");
        }

        /// <summary>
        /// Returns the forward edges in ordinal edge-id order and builds the per-node out and in
        /// lists plus their node-index arrays. The cache is reused only while the plan count
        /// matches the count it was built from.
        /// </summary>
        private EdgePlan[] ForwardSorted() {
            if (_forward != null && _forwardCount == _e.Count) {
                return _forward;
            }
            // A precomputed skeleton is tried before any sorting. When it matches, it supplies the
            // same arrays and its span and reach memos are reused as they are.
            if (FromSkeleton()) {
                return _forward!;
            }
            // Sorting by ordinal id first makes each node's out and in lists come out in the same
            // deterministic order on every run.
            var all = _e.Values.OrderBy(p => p.Spec.Id, EdgeId.Ordinal).ToArray();
            var forward = all.Where(p => !p.Return).ToArray();
            var outs = new Dictionary<NodeId, List<EdgePlan>>();
            var ins = new Dictionary<NodeId, List<EdgePlan>>();
            foreach (var p in forward) {
                if (!outs.TryGetValue(p.Spec.From, out var outList)) {
                    outs[p.Spec.From] = outList = [];
                }
                outList.Add(p);
                if (!ins.TryGetValue(p.Spec.To, out var inList)) {
                    ins[p.Spec.To] = inList = [];
                }
                inList.Add(p);
            }
            // The keyed lists only hold nodes that have forward edges. The index-aligned arrays
            // built below give every node an entry, using an empty array when it has none.
            _forwardOut = outs.ToDictionary(kv => kv.Key, kv => kv.Value.ToArray());
            _forwardIn = ins.ToDictionary(kv => kv.Key, kv => kv.Value.ToArray());
            _byIndex = false;
            var nodes = _req.Nodes;
            var index = new Dictionary<NodeId, int>(nodes.Length);
            for (var n = 0; n < nodes.Length; n++) {
                index[nodes[n].Id] = n;
            }
            // When any forward edge ends on a node missing from the request's node list, the index
            // arrays stay allocated but zero-filled. Readers must check _indexed before trusting
            // them.
            var indexed = true;
            foreach (var p in forward) {
                if (!index.ContainsKey(p.Spec.From) || !index.ContainsKey(p.Spec.To)) {
                    indexed = false;
                }
            }
            var outIdx = new int[nodes.Length][];
            var inIdx = new int[nodes.Length][];
            var outEdges = new EdgePlan[nodes.Length][];
            var inEdges = new EdgePlan[nodes.Length][];
            for (var n = 0; n < nodes.Length; n++) {
                var outgoing = outs.TryGetValue(nodes[n].Id, out var ol) ? ol.ToArray() : Array.Empty<EdgePlan>();
                var incoming = ins.TryGetValue(nodes[n].Id, out var il) ? il.ToArray() : Array.Empty<EdgePlan>();
                outEdges[n] = outgoing;
                inEdges[n] = incoming;
                outIdx[n] = new int[outgoing.Length];
                inIdx[n] = new int[incoming.Length];
                if (indexed) {
                    for (var k = 0; k < outgoing.Length; k++) {
                        outIdx[n][k] = index[outgoing[k].Spec.To];
                    }
                    for (var k = 0; k < incoming.Length; k++) {
                        inIdx[n][k] = index[incoming[k].Spec.From];
                    }
                }
            }
            _nodeIndex = index;
            _indexed = indexed;
            _outIdx = outIdx;
            _inIdx = inIdx;
            _outEdges = outEdges;
            _inEdges = inEdges;
            _allSorted = all;
            // The span and reach memos are keyed on this edge set, so they start empty each time
            // the index is rebuilt.
            _spanMemo = new();
            _reachMemo = new();
            _forwardCount = _e.Count;
            _forward = forward;
            return forward;
        }

        /// <summary>
        /// Tries to adopt the precomputed skeleton for this request and return set. It fails when
        /// the plan count differs, when the skeleton is not indexed, or when any edge's plan is
        /// missing, was built from a different spec object, or disagrees on return status. In that
        /// case it returns false with no fields changed.
        /// </summary>
        private bool FromSkeleton() {
            var edges = _req.Edges;
            if (_e.Count != edges.Length) {
                return false;
            }
            var skeleton = SkeletonOf(_req, _returns);
            if (!skeleton.Indexed) {
                return false;
            }
            var plans = new EdgePlan[edges.Length];
            for (var i = 0; i < edges.Length; i++) {
                // The reference comparison ties each plan to the exact spec instance the skeleton
                // was built from, so a plan from an equal but separate spec is rejected.
                if (!_e.TryGetValue(edges[i].Id, out var p) || !ReferenceEquals(p.Spec, edges[i])
                    || p.Return != skeleton.IsReturn[i]) {
                    return false;
                }
                plans[i] = p;
            }
            var nodeCount = _req.Nodes.Length;
            var all = new EdgePlan[skeleton.All.Length];
            for (var i = 0; i < all.Length; i++) {
                all[i] = plans[skeleton.All[i]];
            }
            var forward = new EdgePlan[skeleton.Forward.Length];
            for (var i = 0; i < forward.Length; i++) {
                forward[i] = plans[skeleton.Forward[i]];
            }
            var outEdges = new EdgePlan[nodeCount][];
            var inEdges = new EdgePlan[nodeCount][];
            for (var n = 0; n < nodeCount; n++) {
                var outPos = skeleton.OutPos[n];
                // A node with no edges shares the empty array rather than getting its own
                // zero-length allocation.
                var outgoing = outPos.Length == 0 ? Array.Empty<EdgePlan>() : new EdgePlan[outPos.Length];
                for (var k = 0; k < outPos.Length; k++) {
                    outgoing[k] = plans[outPos[k]];
                }
                var inPos = skeleton.InPos[n];
                var incoming = inPos.Length == 0 ? Array.Empty<EdgePlan>() : new EdgePlan[inPos.Length];
                for (var k = 0; k < inPos.Length; k++) {
                    incoming[k] = plans[inPos[k]];
                }
                outEdges[n] = outgoing;
                inEdges[n] = incoming;
            }
            _nodeIndex = skeleton.NodeIndex;
            _indexed = true;
            // _byIndex records that the lists came from the skeleton, and the rebuild path sets it
            // back to false.
            _byIndex = true;
            _outIdx = skeleton.OutIdx;
            _inIdx = skeleton.InIdx;
            _outEdges = outEdges;
            _inEdges = inEdges;
            _allSorted = all;
            _spanMemo = skeleton.Spans;
            _reachMemo = skeleton.Reaches;
            _forwardCount = _e.Count;
            _forward = forward;
            return true;
        }

        /// <summary>
        /// Ensures the sorted arrays are current before returning them, since _allSorted is only
        /// set as a side effect of ForwardSorted.
        /// </summary>
        private EdgePlan[] AllSorted() {
            ForwardSorted();
            return _allSorted;
        }

        private Dictionary<NodeId, int> _nodeIndex = [];
        private int[][] _outIdx = [];
        private int[][] _inIdx = [];
        private EdgePlan[][] _outEdges = [];
        private EdgePlan[][] _inEdges = [];
        private EdgePlan[] _allSorted = [];
        private int[] _q1 = [], _q2 = [], _markFrom = [], _markTo = [];
        private NodeId[] _id1 = [];
        private Dictionary<long, (HashSet<NodeId> Reach, int Charge)> _spanMemo = new();
        private Dictionary<long, (bool Clear, int Len)> _reachMemo = new();
        private Dictionary<NodeId, int> _toSink = new(), _depth = new();
        private readonly List<(NodeId Source, EdgeId Edge)> _asked = new();
        private IReadOnlyDictionary<(NodeId Source, EdgeId Edge), Side> _forced =
            new Dictionary<(NodeId, EdgeId), Side>();
        // Deferred approaches: a decision branch's lane leaves through the
        // long face past its forward exits, so those route last, once the
        // real traffic has left their lanes. Other edges stay deferred when
        // their preferred route cannot be met (R170), retried by face.
        private readonly List<PlaceUnit> _units = [];
        private readonly HashSet<EdgeId> _deferred = [];
        public ImmutableArray<int> SinkRowDomains { get; private set; } =
            ImmutableArray<int>.Empty;
        private string _rule = "";
        public bool RegionRoles { get; init; } = true; // R201
        public bool RegionSplitAcross { get; init; } = true; // R201
        // Held only while the return-transport trust zone is being solved.
        internal int RegionRoleHeld { get; private set; } = -1;
        public bool RegionSideEntry { get; init; } = true; // R221
        public bool RegionLadderRoles { get; init; } = true; // R201, R208
        public bool RegionLanes { get; init; } = true; // R202
        // Own tracks for forward joins and far landings.
        private readonly List<TreePlan> _trees = [];
        private readonly Dictionary<(NodeId To, Side In), TreePlan> _treeAt = new();
        private readonly List<List<NodeId>> _rows = [];
        private readonly List<(EdgePlan P, List<JoinOption> Options)> _displaced = [];
        private IReadOnlyDictionary<EdgeId, int> _joinPick = new Dictionary<EdgeId, int>();
        private HashSet<NodeId> _threeWay = NoDecisions;
        // Async join tracks: one shared approach per same-face pair (R79).
        public bool SharedStretches { get; init; } = true; // R218
        private ImmutableArray<NodeId> _sharedDecisions = ImmutableArray<NodeId>.Empty;
        private ImmutableArray<BendLicence> _licences = ImmutableArray<BendLicence>.Empty;
        private Dictionary<NodeId, (BendLicence Licence, EdgePlan Corner, EdgePlan Return)> _sharedTargets = NoShared;
        private readonly List<(NodeId Node, List<EdgePlan> Lane)> _sharedPending = [];
        public bool MergeArrival { get; init; } = true;
        private readonly Dictionary<NodeId, (Side Side, EdgeId Edge)> _mergeSeen = [];
        public bool SidewaysTail { get; init; } = true; // R219
        // Shared face remainders (R118): the shortest free tail of the
        // shorter edge's aim is exactly the prefix the conflict types shape.
        public bool ForwardAroundOn { get; init; } = true; // R222
        // Expandable-jog licences for far landings (R166): and for the
        // leading bends of other structural approaches (R209). Bends alone
        // licence — an arrow is never obliged to move inside an expansion
        // window (R268). A space is kept only when every lane that would
        // go there can take the band above it at the reservation (R74).
        private Dictionary<EdgeId, BendLicence> _structuralBends = NoBends;
        private Dictionary<NodeId, BendLicence> _spaceBends = NoSpaceBends;
        private Dictionary<NodeId, Ladder> _ladders = NoLadders;
        private HashSet<EdgeId> _longFlow = NoEdges;
        // Column lanes (link-compact-lanes): branch ladders whose lane stays in
        // the source's column, forward links stepping along it, and their
        // pendant returns recovering the original lane tracks.
        public bool CrossLaneJogs { get; init; } = true; // R232
        public bool ReturnAround { get; init; } = true; // R213
        public bool ReturnJoin { get; init; } = true; // R76
        private HashSet<EdgeId> _columnLinks = NoEdges;
        private PendantColumns _pendants = NoPendants;
        private List<(int Down, int Up)>[] _links = [];
        private int[] _column = [], _colStep = [], _colOrder = [];
        private Dictionary<NodeId, Dyadic> _trackOff = [];
    }
}
