using System.Collections.Immutable;
using System.Numerics;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
namespace Torsavan.Layout.Candidate;

/// Builds a candidate from an admitted request, its admitted scoring context, and a
/// proposal slot: every forward edge is drawn from its authored start to its
/// authored end, straight when one working direction leaves both ends in the
/// clear and corner-turned otherwise; a back edge leaves its authored source from
/// the authored source side entirely in the clear, runs around the outside of
/// every node on its way, and enters its authored target on a side strictly
/// before that side on the target's own border, which no forward connection uses
/// there, so the arrow's axis-aligned final segment loses no ink to a
/// connection. The plan is byte-identical under reordering of equal-width rows,
/// columns, lanes, edges, and host declarations. Its one declared choice is the
/// outside corridor a back edge runs beside a row, between the row's line and the
/// nearer canvas edge of that side; the slot's indices, when it names one,
/// select which side a back edge runs beside and whether that corridor lies
/// above the line or below it, and an unnamed index is the fixture's own choice,
/// the corridor outside its own lane whenever those coincide. Any authored step
/// that leaves the cardinal four working directions — an end side the admitted
/// working frame does not offer, or a direction that, composed with the flow,
/// resolves to none of the four cardinal directions — refuses with
/// <c>NonCardinalUnsupported</c>.
public static partial class StructuralProducer
{
    private readonly record struct ChoiceTerm(int C, int J, int A);

    private static readonly ChoiceTerm[] DeclaredTerms = [new(1, 0, 1), new(2, 1, 1), new(1, 2, 1), new(2, 1, 2), new(2, 2, 2), new(1, 2, 3)];

    private static readonly ChoiceTerm[] SemanticTerms = [new(1, 0, 4), new(4, 1, 4), new(6, 2, 4), new(4, 3, 4), new(1, 4, 4), new(-2, 1, 3), new(-6, 2, 3), new(-6, 3, 3), new(-2, 4, 3), new(1, 2, 2), new(2, 3, 2), new(1, 4, 2)];

    private static readonly Comparer<Dyadic> DyadicOrder = Comparer<Dyadic>.Create((p, q) => p.CompareTo(q));

    private static readonly Dyadic Zero = Dyadic.Zero;

    private static readonly Dyadic HalfStroke = Dyadic.Create(new BigInteger(3), -2);

    /// Every behavioural constant is an integer multiple of <c>2^-44</c>, so
    /// interval arithmetic over them is exact.
    private static readonly Dyadic ProtectedArrival = Dyadic.FromInteger(14);
    private static readonly Dyadic NodePair = Dyadic.FromInteger(16);
    private static readonly Dyadic LaneInset = Dyadic.FromInteger(8);
    private static readonly Dyadic HeaderInset = Dyadic.FromInteger(8);
    private static readonly Dyadic LabelInk = Dyadic.FromInteger(4);
    private static readonly Dyadic HeaderTextPad = Dyadic.FromInteger(8);
    private static readonly Dyadic ArrowLength = Dyadic.FromInteger(8);
    private static readonly Dyadic ArrowHalfBase = Dyadic.FromInteger(3);

    private static readonly Comparer<int> IntOrder = Comparer<int>.Create((p, q) => p.CompareTo(q));

    private static readonly Side[] RoleSideOrder = [Side.Bottom, Side.Right, Side.Top, Side.Left];

    /// The four sites an end node offers an incoming connection, its four
    /// working sides, as the incoming vector's alphabet has it: back, right,
    /// left, flow.
    internal static readonly string[] IncomingSiteNames = ["back", "right", "left", "flow"];

    private sealed partial class Run
    {
        private List<IncomingParticipant>? _incoming;
        private Dictionary<NodeId, Dyadic>? _crossKey;
        private Dictionary<NodeId, (NodeId, NodeId)>? _bankMiddle;
        private HashSet<EdgeId>? _straightArrivals;
        private Dictionary<NodeId, (NodeId, int, Dyadic)>? _sideTargets;
        private Dictionary<NodeId, (int, int)>? _forkOrderKey;
        private Dictionary<NodeId, Dyadic>? _forkFloor;
        private Dictionary<NodeId, Dyadic>? _forkLabelHalf;
        private PlacementFamily _placementFamily;
        private long _placementIndex;
        private HashSet<EdgeId>? _pending;
        private List<(int, EdgeId, NodeId, int, List<NodeId>)>? _subColumns;
        private Dictionary<NodeId, int>? _columnOf;
        private HashSet<EdgeId>? _sinkArrivals;
        private List<SinkRowChoice>? _sinkRowRecords;
        private bool _countOnly;
        private bool _countedInSurvey;
        private bool _normalChoice;
        private bool _reachedSinks;
        private bool _outOfRange;
        private List<(NodeId, ImmutableArray<EdgeId>)>? _forkRoots;
        private Dictionary<EdgeId, int>? _forkRank;
        private HashSet<NodeId>? _forkTargets;
        private readonly AdaptedRequest _a;
        private readonly AdmittedContext _ctx;
        private readonly ProposalSlot _slot;
        private readonly StageBudget _b;
        private readonly SortedDictionary<string, string> _diag;
        private readonly DomainRequest _req;
        private readonly FrameMap _map;
        private readonly Dyadic _d;
        private int _lanes;
        private bool _laned;
        private Rect<Plan> _inner;
        private Dyadic _thickness;
        private readonly string _profile;
        /// <summary>
        /// The profile flags nest: every profile that sets _v4 also sets _v3, and every profile
        /// that sets _v3 also sets _v2. Code can therefore test the weakest flag it needs.
        /// </summary>
        private readonly bool _v2;
        private readonly bool _v3;
        private readonly bool _v4;
        private bool _flowEnd;
        private EdgePlan[] _forward = [];
        private bool _byIndex;
        private bool _indexed;
        private int _stamp;
        private bool _survey;
        private string? _surveyEnd;
        private NodeId? _ruleNode;
        private bool _returnsReached;
        private string? _conflictBeforeReturns;
        private const int BusMemberLimit = 16;
        /// One orthogonal T toward two ends already placed on the working frame's
        /// flow line on either side of the node, their up-down order free.
        private (NodeId outer, NodeId outer2)? _tee;
        /// A node that takes <c>second-shape</c>: its one inflow at its turned
        /// end and the three straight flows on one bus. <see langword="null"/>
        /// under every other profile.
        private NodeId? _secondShape;
        /// The fourth arrangement of <c>weighted-violation-arbitration/4</c> —
        /// two inflows, balanced or unbalanced, at one target — and its chain
        /// prepass: the target node a chain reserved and the pending edge it is
        /// computed for, per access site.
        private readonly Fourth? _4;
        /// The one position a non-end source <c>pull-start/1</c> reserved for a
        /// forward edge — the edge in the first clause puts this above any
        /// vertical write when both would pick the same one.
        private (NodeId node, int z)? _rolePick;
        /// Pass one's items, a two-branch node's roles, and pass two's offer.
        private List<Item>? _items;
        private bool _rolesTwo;
        private RoleOffer? _roleOffer;
        private HashSet<EdgeId>? _sideways;
        /// Structures 6-8's one monotone split — one plan per junction that
        /// takes one — and its offer: the size-balance hold stayed position-
        /// only, and <c>pull-start/1</c>'s facing steps stayed unavailable.
        private SplitOffer? _splitOffer;
        private FanInOffer? _fanInOffer;
        private Dictionary<EdgeId, TreeRole>? _treeRole;
        private List<(NodeId source, NodeId? target)>? _sameRow;
        private List<(NodeId source, NodeId target)>? _laterRow;
        private MultiwayChoice? _multiway;
        private Dictionary<NodeId, MultiwayDecisionPlan>? _multiwayParts;
        private Dictionary<EdgeId, (MultiwayStructure Structure, MultiwayMember Member)>? _multiwayRole;
        private HashSet<NodeId>? _multiwayTargets;
        private Dictionary<string, Term>? _multiwayBus;
        private Dictionary<NodeId, Dictionary<MultiwayVar, Dyadic>>? _multiwayCross;
        private const string MultiwayAuthoredFlowStartName = "MultiwayAuthoredFlowStart";
        private RegionTree? _regionTree;
        private List<RegionPosition>? _regionPositions;
        private bool[]? _regionRead;
        private Dictionary<EdgeId, int>? _regionSteps;
        private const string ReturnCorridorOutside = "ReturnCorridorOutside";
        private bool _regionStretch;
        private bool _regionAnchoring;
        public const string SpanBoundRule = "span-bound/1";
        private bool _regionSplitHeld;
        private bool[] _regionSeen = [];
        private List<(EdgePlan p, EdgeId sig)> _regionSideEntries = [];
        private bool[] _regionCause = [];
        /// Two arrivals whose peer stacks pivot on one straight fork: each takes
        /// a straight perpendicular entry past every vertical at its end node,
        /// while their slots at the fork hold the orders
        /// <see cref="_regionSplitHeld"/> proved mandatory around it.
        internal Dictionary<(NodeId, Side), EdgeId> HeldAtReturns = [];
        private bool _solved;
        private Dictionary<NodeId, (Side Place, EdgeId Edge)>? _mergeBuild;
        private List<IncomingGroup>? _mergeGroups;
        /// Turned read-at-target slots, this run only. The balanced merge takes none: its
        /// groups read straight in along their own axis, and the single-reader refusal
        /// rests on <see cref="MergedFromOneEnd"/>, which names structures the seven do not.
        private int _tailsTurned;
        /// The one edge <see cref="Arrangement.AroundEnd"/> orders, and whether an
        /// ordered edge's choice was read.
        private EdgeId _aroundEdge;
        private bool _aroundRead;
        /// The effective ordering's entries as construction chose and refused
        /// them — rank 1 and 2 (strict and 3D tie-bound orders), and additionally
        /// rank 0 from structure 7 on and rank 3 on v6, a separate count — for
        /// <see cref="ConstructProfile"/>'s channel. A vector no construction
        /// realises names <b>no</b> entry, so its candidate's report is the same
        /// <c>{taken: 0, conflicts: 0}</c> the other events give.
        private List<OrderingEntry>? _orderingTaken;
        private List<OrderingEntry>? _orderingConflicts;
        internal bool Arranged;

        /// <summary>
        /// A null set means no edge has been marked as a straight arrival yet, so every plan
        /// answers false.
        /// </summary>
        private bool StraightArrival(EdgePlan p)
            => _straightArrivals is not null && _straightArrivals.Contains(p.Spec.Id);

        private void TakeIncomingVector(OrdinalVector sites, OrdinalVector values)
        {
            // The offer is recomputed on every call, and its cost is charged to the stage budget
            // through the step callback.
            var offered = OfferedIncoming(_req, _returns, () => _b.Step()).Offered;

            // THE SHAPE, checked before anything reads a declaration: one value per
            // forward incoming edge of each target. Anything else — a longer or
            // shorter prefix, a coordinate with no site — is an argument the family
            // did not offer, so it refuses before touching state.
            var slots = 0;
            foreach (var o in offered) slots += o.Edges.Length;
            // The vector must hold exactly one site per forward incoming edge across all offered
            // targets. For example, targets with 2 and 3 forward incoming edges need a vector of
            // length 5. The check runs before any per-target work, and nothing on the run is
            // written until every group has passed, so a refusal leaves the run's state untouched.
            if (sites.Length != slots) throw new Failure("ArrangementOutOfRange",
                $"incoming vector {sites} for {slots} forward incoming edge(s) of " +
                $"{offered.Count} offered participant(s) of incoming-groups/2");

            var participants = new List<IncomingParticipant>();
            var i = 0;
            var siteAt = 0;
            foreach (var o in offered)
            {
                var forward = o.Edges;
                var chosen = new int[forward.Length];
                for (var k = 0; k < forward.Length; k++)
                {
                    // One budget step is charged per slot read, so a long vector runs out of
                    // budget rather than running unbounded.
                    _b.Step();
                    chosen[k] = sites[i++];
                    // Site values index IncomingSiteNames: 0 back, 1 right, 2 left, 3 flow.
                    // Anything outside 0..3 names no site and refuses here.
                    if (chosen[k] is < 0 or > 3) throw new Failure("ArrangementOutOfRange",
                        $"incoming vector {sites}: {forward[k].Value} has no site {Inv.S(chosen[k])}");
                }
                // The groups the site values form: a stable partition of the offer,
                // in slot order within a group.
                var groups = new List<IncomingGroup>();
                // Groups are formed in site order 0..3, and sites nobody chose are skipped. Within
                // a group, members keep their slot order, so the partition is stable. For example,
                // chosen [1,1,0] yields back {2} and then right {0,1}, so two groups.
                for (var s = 0; s < 4; s++)
                {
                    var indices = new List<int>();
                    for (var k = 0; k < forward.Length; k++)
                    {
                        _b.Step();
                        if (chosen[k] == s) indices.Add(k);
                    }

                    if (indices.Count == 0) continue;
                    groups.Add(new IncomingGroup
                    {
                        Target = o.Target,
                        Site = s,
                        Members = [.. indices.Select(k => _e[forward[k]])],
                    });
                }

                // The construction vector carries one value per nonempty group, not per edge.
                // siteAt therefore counts groups across all participants, in the same order the
                // value loop below walks them.
                siteAt += groups.Count;
                participants.Add(new IncomingParticipant(o.Target, forward, chosen, groups));
            }

            // This check runs only after every target's groups exist, because the expected length
            // depends on how the sites were grouped.
            if (values.Length != siteAt) throw new Failure("ArrangementOutOfRange",
                $"construction vector {values} for {siteAt} group(s) of incoming vector {sites}");

            // THE BUILDABLE SET. A back site takes its one arrival as a side bank or a
            // back bank; the servable bank constructions are two collinear arrivals in
            // either slot order and two turned arrivals in either slot order across the
            // pair, and which of them a value names follows from there. A side site
            // takes one arrival at the working end on the cardinal the vector names and
            // the end site's side begins one of the two contiguous runs; a flow site
            // takes one arrival the flow ray fills. Anything off that set is not built
            // here — the site never occurred in the tuned evidence — and refuses with
            // the candidate named, a refusal of this producer rather than of the request.
            var placed = 0;
            foreach (var participant in participants)
                foreach (var group in participant.Groups)
                {
                    _b.Step();
                    group.Value = values[placed++];
                    // A value must lie in [0, limit). The limit depends on both the site and the
                    // group size, so the same value can be legal for one group and out of range
                    // for another.
                    var limit = IncomingValueDomain(group.Site, group.Members.Count);
                    if (group.Value < 0 || group.Value >= limit) throw new Failure("ArrangementOutOfRange",
                        $"construction vector {values}: the {IncomingSiteNames[group.Site]} group of " +
                        $"{group.Members.Count} at {participant.Target.Value} has no value {Inv.S(group.Value)}");

                    // The tests apply in order, and the laned test wins. In a laned request, every
                    // singleton and every non-back group is refused whatever its value, so only a
                    // multi-member back group gets past. Otherwise the flow site is always
                    // refused, a side bank is refused at value 0, and a back bank is refused at
                    // any value other than 0.
                    var unbuilt = _laned && (group.Singleton || group.Site != 0)
                        ? "in a laned request only the bank of every arrival at the back site is built"
                        : group.Site == 3 ? "nothing is built at the flow site"
                        : !group.Singleton && group.Site != 0 && group.Value == 0
                        ? "a bank into a side, the earlier-row side tail, is not built"
                        : !group.Singleton && group.Site == 0 && group.Value != 0
                        ? "a collecting line along the flow into the back site through a collinear member is not built"
                        : null;
                    if (unbuilt is not null) throw new Failure("IncomingConstructionUnsupported",
                        $"incoming-groups/2 at {participant.Target.Value}: the {IncomingSiteNames[group.Site]} group " +
                        $"{string.Join(",", group.Members.Select(m => m.Spec.Id.Value))}; " +
                        $"{unbuilt}; a limit of this producer, not a claim that the request is infeasible");

                    // THE FIT CHECK: each member's authored start side has to fit the working
                    // side the group leaves it from, and its authored end side the side it
                    // enters; a member that does not is refused as this choice only, not as a
                    // claim that the authored request is infeasible.
                    AuthoredSidesFit(participant.Target, group);
                }

            // This is assigned only after every group has passed the range, buildability and
            // side-fit checks. A refusal anywhere above therefore leaves _incoming as it was.
            // OrderForkTargets reads _incoming, so it has to come after this line.
            _incoming = participants;
            // A fork-target INITIATOR branch claims the peer order, which the
            // generated spine must otherwise first-fit around before the fork is
            // planned: order it first, ahead of the spine's own ordering below.
            OrderForkTargets();
            Note("incoming-groups/2", $"incoming vector {sites}, construction vector {values}: " +
                 string.Join("; ", participants.Select(p => $"{p.Target.Value} " + string.Join(", ", p.Groups.Select(x =>
                     IncomingSiteNames[x.Site] + " " + x.Construction +
                     (x.Construction == "side-aligned" ? $" (collinear {x.Collinear.Spec.Id.Value})" : "") +
                     " " + string.Join(",", x.Members.Select(m => m.Spec.Id.Value)))))));
        }

        private void AuthoredSidesFit(NodeId target, IncomingGroup group)
        {
            foreach (var member in group.Members)
            {
                _b.Step();
                // Two kinds of member leave their source from the side opposite the entry side: a
                // side-site singleton with value 0, and the collinear member of a side bank. Every
                // other member, including every back-site member, leaves from the flow side.
                var start = group.Site is 1 or 2 && (group.Singleton ? group.Value == 0 : ReferenceEquals(member, group.Collinear))
                    ? Opposite(group.Place)
                    : Side.Bottom;
                // Both ends are tested against the authored request. A misfit at either end
                // refuses this choice alone, naming the start and end sides this group would use.
                if (!AuthoredSideFits(_req.Map, member.Spec.FromSide, start) || !AuthoredSideFits(_req.Map, member.Spec.ToSide, group.Place))
                    throw new Failure("IncomingAuthoredSideConflict",
                        $"incoming-groups/2 at {target.Value}: the {IncomingSiteNames[group.Site]} {group.Construction} " +
                        $"takes {member.Spec.Id.Value} from {start} of {member.Spec.From.Value} into {group.Place} of {target.Value} " +
                        $"in the planning frame, and the request authors its start at {member.Spec.FromSide?.ToString() ?? "no side"} " +
                        $"and its end at {member.Spec.ToSide?.ToString() ?? "no side"}; " +
                        "only this choice is refused, not a claim that the request is infeasible");
            }
        }

        private void OrderForkTargets()
        {
            foreach (var participant in _incoming!)
                foreach (var group in participant.Groups)
                {
                    _b.Step();
                    if (group.Singleton)
                    {
                        var member = group.Members[0];
                        if (group.Site is 1 or 2)
                            (_forkOrderKey ??= new()).TryAdd(member.Spec.From, (group.Site == 2 ? -1 : 1, 0));
                        // The label half is keyed by source and overwritten, so the last labelled
                        // group walked for a source wins. This differs from the order key, where
                        // the first one wins.
                        if (group.Value == 1 && member.Spec.HasLabel)
                            (_forkLabelHalf ??= new())[member.Spec.From] = Half(_label[member.Spec.Id].Item1);
                        continue;
                    }

                    // A back bank records no order key, only label halves. Its members' vertical
                    // order is not set here.
                    if (group.Site == 0)
                    {
                        foreach (var m in group.Members)
                        {
                            _b.Step();
                            if (m.Spec.HasLabel)
                                (_forkLabelHalf ??= new())[m.Spec.From] = Half(_label[m.Spec.Id].Item1);
                        }
                        continue;
                    }

                    // In a side bank, the non-collinear members get ranks 1, 2, ... in slot order,
                    // and the collinear member always takes the next rank after them. For example,
                    // a right bank of three whose collinear member sits in the middle keys as
                    // (0,1), (0,2) and then collinear (0,3). The same bank on the left keys as
                    // (0,-1), (0,-2), (0,-3).
                    var sign = group.Site == 1 ? 1 : -1;
                    var rank = 0;
                    var collinear = group.Collinear;
                    foreach (var m in group.Members)
                    {
                        _b.Step();
                        if (ReferenceEquals(m, collinear)) continue;
                        (_forkOrderKey ??= new()).TryAdd(m.Spec.From, (0, sign * ++rank));
                        if (m.Spec.HasLabel)
                            (_forkLabelHalf ??= new())[m.Spec.From] = Half(_label[m.Spec.Id].Item1);
                    }

                    (_forkOrderKey ??= new()).TryAdd(collinear.Spec.From, (0, sign * (rank + 1)));
                    (_forkFloor ??= new())[collinear.Spec.From] = Add(HW(collinear.Spec.From),
                        collinear.Spec.HasLabel ? Add(Add(_d, _label[collinear.Spec.Id].Item1), LabelToJunction) : LT);
                }
        }

        private void PlaceIncomingGroups()
        {
            if (_incoming is null) return;
            foreach (var participant in _incoming)
                foreach (var group in participant.Groups)
                {
                    // Groups taken by the merge build are placed by that path, so they are skipped
                    // here to avoid placing them twice.
                    if (_mergeGroups is not null && _mergeGroups.Contains(group)) continue;
                    At("incoming-groups/2", group.Target);
                    // Dispatch follows group shape: a multi-member back group is a bank, any other
                    // multi-member group is a side group, and every singleton is a direct arrival.
                    if (!group.Singleton && group.Site == 0) PlaceIncomingBank(group.Target, group.Members);
                    else if (!group.Singleton) PlaceIncomingSide(group);
                    else PlaceDirectArrival(group);
                }
        }

        private void NeedFree(NodeId n, Side s, string what)
        {
            _b.Step();
            // The refusal message tells the two causes apart: an edge already recorded in _ends
            // holding that side, or a side that is not free while no edge holds it, which is
            // reported as a fold-turn reservation.
            if (Free(n, s)) return;
            var held = _ends.TryGetValue((n, s), out var e);
            throw new Failure("IncomingSiteOccupied", $"incoming-groups/2 {what} needs {s} of {n.Value}, which " +
                (held ? $"{e.Value} holds" : "a fold turn reserves"));
        }
    }
}
