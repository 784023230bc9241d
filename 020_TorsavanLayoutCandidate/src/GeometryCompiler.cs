/*
 * Turns a layout candidate into two systems of difference constraints, one for X and one for Y,
 * plus a route-length objective, or refuses it with a reason. The candidate's parts are its ranks,
 * orders, edge words, label carriers, track gaps and stated separations. Compile, CompileFolded
 * and CompileProposal all lead to Core, which pays the budget, rejects null input and runs one Run
 * object. Run.Go first validates every choice against the request, filling lookup tables in a
 * fixed order that later steps rely on, and then emits rows of the form To − From ≥ Weight. A pair
 * table over every object pair decides which relation governs each pair. Validation failures and
 * budget stops both come back as refused outcomes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
namespace Torsavan.Layout.Candidate;

public static class GeometryCompiler
{
/// <summary>
/// The objective name a proposal envelope must carry. CompileProposal compares it ordinally, and
/// any other string is refused before anything is compiled.
/// </summary>
public const string Objective = "route-length/1";

/// <summary>
/// The pool's two Y edges form one pair of variables shared by every lane, so all lanes span the
/// same vertical extent and each header is placed against one of these two edges.
/// </summary>
private static readonly VarKey PoolStart = new(Axis.Y, VarRole.PoolStart, null);
private static readonly VarKey PoolEnd = new(Axis.Y, VarRole.PoolEnd, null);

/// <summary>
/// Upper bound on the number of unordered object pairs, 2^24 = 16,777,216. BuildPairs checks
/// n(n−1)/2 against it twice: once on an estimate and once on the real object list. For example,
/// 5,793 objects give 16,776,528 pairs and pass, while 5,794 give 16,782,321 and are refused.
/// </summary>
public const long PairTableCapacity = 1L << 24;

/// <summary>
/// Carries a refusal reason out of any depth of a Run. Core catches it and builds a refused outcome
/// from the reason and the detail message, so validation code can simply throw.
/// </summary>
internal sealed class RefusalException(CompileRefusal reason, string detail) : Exception(detail)
{
    public CompileRefusal Reason { get; } = reason;
}

/// <summary>
/// Compiles with no fold plan, so nodes are placed in plain rank rows. A missing controls list is
/// treated as empty.
/// </summary>
public static CompileOutcome Compile(AdmittedSizes sizes, Candidate candidate,
    IReadOnlyList<ControlRestriction>? controls = null, StageBudget? budget = null)
    => Core(sizes, candidate, null, false, controls, budget);

/// <summary>
/// The folded flag makes Core refuse a null plan rather than quietly compiling unfolded. A plan
/// with a single band still compiles as the unfolded candidate.
/// </summary>
public static CompileOutcome CompileFolded(AdmittedSizes sizes, Candidate candidate,
    FoldPlan plan, IReadOnlyList<ControlRestriction>? controls = null,
    StageBudget? budget = null)
    => Core(sizes, candidate, plan, true, controls, budget);

/// <summary>Compiles a signed proposal (<c>geometry-candidate/1</c>). A
/// reproduction proposal carries a prepared candidate whose fold choice is
/// the check's business, so its fold plan may be null; a structural
/// proposal must be compiled against its pinned plan and its evidence.</summary>
public static CompileOutcome CompileProposal(ProposalEnvelope envelope,
    StageBudget? budget = null)
{
    if (envelope is null) return CompileOutcome.Refuse(
        CompileRefusal.NullInput, "a null proposal");
    if (!string.Equals(envelope.Objective, Objective, StringComparison.Ordinal))
        return CompileOutcome.Refuse(CompileRefusal.ObjectiveVersionMismatch,
            "the proposal is bound to the objective '" + envelope.Objective +
            "'; this compiler compiles " + Objective);
    // A reproduction proposal is compiled without its envelope, so Run.Structural stays false. No
    // commitments, return evidence, lane frames or metric restrictions are read. Either family
    // folds only when a plan of two or more bands is present.
    if (envelope.Family == ProposalFamilies.Reproduction)
        return Core(envelope.Sizes, envelope.Candidate, envelope.FoldPlan,
            envelope.FoldPlan is not null, envelope.Controls, budget);
    // Every other family passes the envelope, which makes the run structural. A commitment becomes
    // mandatory for every edge, every node pair needs exactly one stated separation, and the
    // proposal's metric restrictions are emitted.
    return Core(envelope.Sizes, envelope.Candidate, envelope.FoldPlan,
        envelope.FoldPlan is not null, envelope.Controls, budget, envelope);
}

/// <summary>
/// Shorthand for the non-proposal paths; the null proposal keeps the run outside the structural
/// family.
/// </summary>
private static CompileOutcome Core(AdmittedSizes sizes, Candidate candidate,
    FoldPlan? plan, bool folded, IReadOnlyList<ControlRestriction>? controls,
    StageBudget? budget)
    => Core(sizes, candidate, plan, folded, controls, budget, null);

/// <summary>
/// Validates the plain inputs, builds one Run and converts its result. Nulls must be refused before
/// the Run is constructed, because Run's field initialisers read candidate.Request straight away.
/// </summary>
private static CompileOutcome Core(AdmittedSizes sizes, Candidate candidate,
    FoldPlan? plan, bool folded, IReadOnlyList<ControlRestriction>? controls,
    StageBudget? budget, ProposalEnvelope? proposal)
{
    // No budget means an unlimited one, so every later Step, Charge and Poll call can rely on a
    // budget object being present.
    var b = budget ?? StageBudget.Unlimited();
    try
    {
        // Compilation pays ahead of every phase, so a budget that cannot
        // buy the first polling window of any larger loop stops here,
        // before the input is even scanned for nulls.
        b.Enter(StagePhase.Compilation);
        // These four size maps are read unconditionally later, in ReadSizes,
        // CheckNeighbouringPlaces and EmitLaneInInner, so a null map is refused here instead.
        if (sizes is null || candidate is null
            || sizes.Nodes is null || sizes.Labels is null
            || sizes.HeaderThickness is null || sizes.HeaderMinimumCross is null)
            return CompileOutcome.Refuse(CompileRefusal.NullInput, "a null input");
        if (folded && plan is null)
            return CompileOutcome.Refuse(CompileRefusal.NullInput, "a null fold plan");
        // Every caller-supplied element pays one step before the compiler
        // reads it.
        if (controls is not null)
            for (var c = 0; c < controls.Count; c++)
            {
                b.Step();
                if (controls[c] is null) return CompileOutcome.Refuse(
                    CompileRefusal.NullInput, "a null control restriction");
            }
        // A fresh Run per call keeps every intermediate table private to this compilation.
        // Proposal is set through the initializer, so Structural is fixed before Go starts.
        var result = new Run(sizes, candidate, controls ?? [], b, plan)
        { Proposal = proposal }.Go();
        return CompileOutcome.Ok(result);
    }
    catch (RefusalException r)
    {
        return CompileOutcome.Refuse(r.Reason, r.Message);
    }
    catch (StageBudget.StopException stop)
    {
        // A budget stop in any phase becomes an Interrupted refusal whose detail names the phase
        // and the stop. The caller never receives a partially built result.
        return CompileOutcome.Refuse(CompileRefusal.Interrupted,
            stop.Phase + " " + stop.Stop);
    }
}

/// <summary>Agreement (<c>edge-candidate/1</c>): with (from, to), the word
/// must have exactly these signs. Returns the crossing orientation;
/// degenerate when they coincide.</summary>
public static RelativeOrder OrderOf(DomainRequest request, EdgeSpec edge)
{
    // A negative lane index, which marks an unknown lane elsewhere in this code, makes the
    // crossing sign degenerate below.
    var from = request.LaneIndex(request.Node(edge.From).Lane);
    var to = request.LaneIndex(request.Node(edge.To).Lane);
    // The track is always 1 here. Examples: lane 0 to lane 2 gives (1, 1), two nodes in lane 1
    // give (0, 1), and lane 3 to lane 1 gives (−1, 1).
    return new RelativeOrder(from < 0 || to < 0 ? 0 : Math.Sign(to - from), 1);
}

/// <summary>The <c>structural-edge/1</c> orientation: the committed relation
/// names the depth sense. <c>SameRow</c> is the zero track sense, <c>Return</c>
/// and <c>SinkArrival</c> the negative one, <c>Around</c> degenerate.</summary>
public static RelativeOrder OrderOf(DomainRequest request, EdgeSpec edge,
    EdgeRelation relation, int fromOrder, int toOrder)
{
    var from = request.LaneIndex(request.Node(edge.From).Lane);
    var to = request.LaneIndex(request.Node(edge.To).Lane);
    // Within one lane a SameRow edge takes its sign from the order positions: position 4 to
    // position 1 gives −1. Every other relation keeps the lane crossing sign, which is zero within
    // a lane.
    var crossing = from < 0 || to < 0 ? 0 : Math.Sign(to - from);
    var order = relation == EdgeRelation.SameRow && crossing == 0
        ? Math.Sign(toOrder - fromOrder) : crossing;
    // Any relation not named here, Forward included, takes track 1.
    var track = relation switch
    {
        EdgeRelation.SameRow => 0,
        EdgeRelation.Return or EdgeRelation.SinkArrival => -1,
        EdgeRelation.Around => 0,
        _ => 1,
    };
    return new RelativeOrder(order, track);
}

/// <summary>
/// Holds one compilation's state. Go runs its checks in a fixed order because each fills tables
/// that the next one reads. The emit methods then append rows to _out, which Finish splits by axis
/// and numbers.
/// </summary>
private sealed class Run(AdmittedSizes sizes, Candidate c,
    IReadOnlyList<ControlRestriction> controls, StageBudget b,
    FoldPlan? plan)
{
    private readonly AdmittedSizes _sizes = sizes;
    private readonly Candidate _c = c;
    /// <summary>
    /// Read at construction, which is why Core must refuse a null candidate before building the
    /// run.
    /// </summary>
    private readonly DomainRequest _req = c.Request;
    private readonly IReadOnlyList<ControlRestriction> _controls = controls;
    /// <summary>
    /// The plan-frame inner rectangle, set by ReadSizes. Extent's default case and the unlaned
    /// sub-column edges read it, so nothing that reads it may run before ReadSizes.
    /// </summary>
    private Rect<Plan> _inner;
    private readonly StageBudget _b = b;
    /// <summary>
    /// The plan as passed, or null for an unfolded compile. CheckPlan validates it and copies it to
    /// _fold only when it has two or more bands.
    /// </summary>
    private readonly FoldPlan? _plan = plan;
    /// <summary>The fold plan compiled, set only for a plan of more than
    /// one band.</summary>
    private FoldPlan? _fold;
    /// <summary>Each node's frame and its direction, read from a lane-column
    /// or laned-fold record.</summary>
    private Dictionary<NodeId, (int, int)>? _lane;
    /// <summary>
    /// True only when the frames came from a laned-fold record. CheckLaneEdge allows a SinkArrival
    /// commitment only under those frames.
    /// </summary>
    private bool _lanedFoldFrames;
    /// <summary>The structural proposal this run compiles, or null for a
    /// prepared candidate. Only a structural proposal turns a family's arm on.</summary>
    public ProposalEnvelope? Proposal { get; init; }
    private bool Structural => Proposal is not null;
    /// <summary>Whether the proposal's checker lets an edge with return
    /// evidence be committed as <c>SameRow</c>.</summary>
    private bool SameRowReturns => Proposal is { } sp
        && (string.Equals(sp.Checker, "link-compact-lanes/4", StringComparison.Ordinal)
            || string.Equals(sp.Checker, "link-compact-lanes/4+structural/1",
                StringComparison.Ordinal));
    /// <summary>
    /// The rank of each node from the arrangement. CheckArrangement fills it and requires an entry
    /// for every request node before any edge is checked.
    /// </summary>
    private readonly Dictionary<NodeId, int> _rank = [];
    /// <summary>
    /// Each node's index within its (rank, lane) order list. It gives same-row order signs and
    /// decides left and right for nodes of the same rank.
    /// </summary>
    private readonly Dictionary<NodeId, int> _orderIndex = [];
    /// <summary>
    /// One edge choice per edge id, filled by CheckEdges. Most later steps index it without a
    /// guard, relying on every request edge having exactly one choice.
    /// </summary>
    private readonly Dictionary<EdgeId, EdgeChoice> _edge = [];
    private readonly Dictionary<EdgeId, LabelChoice> _label = [];
    /// <summary>
    /// Each segment's gap name and its position in that gap's order. CheckGaps requires every
    /// segment of every word to appear here exactly once, and EmitTrackOrder compares the
    /// positions.
    /// </summary>
    private readonly Dictionary<SegmentRef, (string Name, int Position)> _gap = [];
    /// <summary>
    /// Half width and half height of each node in the plan frame, filled by ReadSizes.
    /// </summary>
    private readonly Dictionary<NodeId, (Dyadic X, Dyadic Y)> _nodeHalf = [];
    private readonly Dictionary<EdgeId, (Dyadic X, Dyadic Y)> _labelHalf = [];
    private readonly Dictionary<LaneId, Dyadic> _header = [];
    /// <summary>
    /// The emitted rows, each meaning To − From ≥ Weight on its axis. A null variable end stands
    /// for a fixed zero, because Ge has already folded the constants into the weight.
    /// </summary>
    private readonly List<(Axis Axis, VarKey From, VarKey To, Dyadic Weight, Provenance Reason)> _out = [];
    /// <summary>
    /// A dense row index for each distinct rank, used for unfolded candidates. Folded candidates
    /// use _foldRow, keyed by (band, rank), instead.
    /// </summary>
    private readonly Dictionary<int, int> _rowIndex = [];
    /// <summary>The committed relation of each edge, read from a structural
    /// proposal.</summary>
    private readonly Dictionary<EdgeId, EdgeCommitment> _commit = [];
    /// <summary>
    /// _position[band] is that band's place in the plan's band order. CheckPlan sets it only for
    /// plans of two or more bands.
    /// </summary>
    private int[] _position = [];
    private readonly Dictionary<(int Band, int Rank), int> _foldRow = [];

    /// <summary>
    /// Returns the exception rather than throwing it, so call sites write throw Refuse(...) and the
    /// compiler's flow analysis knows each such branch ends.
    /// </summary>
    private static RefusalException Refuse(CompileRefusal r, string d) => new(r, d);

    public CompiledCandidate Go()
    {
        // CheckPlan must come first, because CheckArrangement, CheckEdges and the order
        // derivations all call BandOf, which reads _fold.
        if (_plan is not null) CheckPlan(_plan);
        CheckArrangement();
        // Commitments are read before lane frames and edges because CheckLaneEdge and CheckEdges
        // look up _commit for every edge.
        if (Structural) CheckProposal();
        // The two frame records are exclusive: each one sets _lane, so reading both would leave
        // only the second.
        if (_c.LanedFold is not null && _c.LaneColumns is not null)
            throw Refuse(CompileRefusal.LaneColumnsMalformed,
                "the candidate carries both a laned-fold and a lane-serpentine record");
        if (_c.LanedFold is { } lanedFold) CheckLaneFrames(lanedFold);
        if (_c.LaneColumns is { } laneColumns) CheckLaneFrames(laneColumns);
        // CheckEdges needs _rank and _orderIndex from CheckArrangement. It fills _edge, which the
        // place, label, gap and tree checks all index.
        CheckEdges();
        if (_c.DepartureLength != Convention.DepartureDefault
            && _c.DepartureLength != Convention.DepartureTight)
            throw Refuse(CompileRefusal.UnsupportedDepartureLength,
                "departure length " + _c.DepartureLength + " is neither 14 nor 8");
        // The place checks include the comb-tree checks, which look edges up in _edge, so they
        // must follow CheckEdges.
        CheckPlaces();
        CheckLabels();
        CheckGaps();
        CheckReferences();
        // Sizes are read only after every reference has been validated. BuildPairs and every later
        // step read the half extents and the inner rectangle set here.
        ReadSizes();
        CheckNeighbouringPlaces();
        // The pair table fixes a relation for every object pair and Emit turns it into rows. Row,
        // restriction and atom output follow. Finish then builds each axis from the one shared row
        // list.
        var pairs = BuildPairs();
        CheckLabelStarts();
        Emit(pairs);
        EmitRows();
        if (Structural) EmitRestrictions();
        var atoms = Atoms();
        return new CompiledCandidate(_c, Finish(Axis.X, atoms), Finish(Axis.Y, atoms),
            pairs, atoms, _sizes, _fold);
    }

    /// <summary>
    /// Validates a fold plan: a positive band count, a defined form, a band order that is a
    /// permutation, every request node in exactly one in-range band, and no empty band. For
    /// example, the order [2, 0, 1] yields order[2] = 0, order[0] = 1 and order[1] = 2, while [0,
    /// 0, 1] is refused because order[0] is already set.
    /// </summary>
    private void CheckPlan(FoldPlan plan)
    {
        var bands = plan.BandCount;
        if (bands < 1) throw Refuse(CompileRefusal.FoldPlanMalformed,
            "the plan has " + Inv.S(bands) + " bands");
        if (!Enum.IsDefined(plan.Form)) throw Refuse(CompileRefusal.FoldPlanMalformed,
            "the plan's form is not defined");
        if (plan.BandOrder.Length != bands)
            throw Refuse(CompileRefusal.FoldPlanMalformed,
                "the band order lists " + Inv.S(plan.BandOrder.Length)
                + " bands, not " + Inv.S(bands));
        var order = new int[bands];
        // −1 marks a band not yet placed, which is how a second occurrence of the same band is
        // detected.
        Array.Fill(order, -1);
        for (var p = 0; p < bands; p++)
        {
            _b.Step();
            var band = plan.BandOrder[p];
            if (band < 0 || band >= bands || order[band] >= 0)
                throw Refuse(CompileRefusal.FoldPlanMalformed,
                    "the band order is not a permutation of the bands");
            order[band] = p;
        }
        var filled = new bool[bands];
        foreach (var node in _req.Nodes)
        {
            _b.Step();
            if (!plan.Bands.TryGetValue(node.Id, out var band))
                throw Refuse(CompileRefusal.FoldPlanMalformed,
                    "node " + node.Id.Value + " has no band");
            if (band < 0 || band >= bands) throw Refuse(
                CompileRefusal.FoldPlanMalformed,
                "node " + node.Id.Value + " is in band " + Inv.S(band)
                    + ", outside the plan");
            filled[band] = true;
        }
        // Every request node was found in the plan above. Given distinct request ids, an equal
        // count leaves no room for an extra key, so a larger count means the plan names something
        // outside the request.
        if (plan.Bands.Count != _req.Nodes.Length)
            throw Refuse(CompileRefusal.FoldPlanMalformed,
                "the plan names a node outside the request");
        for (var band = 0; band < bands; band++)
            if (!filled[band])
                throw Refuse(CompileRefusal.FoldPlanMalformed,
                    "band " + Inv.S(band) + " is empty");
        // A one-band plan is the unfolded candidate and compiles as one.
        if (bands == 1) return;
        // _fold and _position are set together, and only here. BandOf and _position are reached
        // only on paths where _fold is set.
        _fold = plan;
        _position = order;
    }

    /// <summary>
    /// Valid only after CheckPlan has set _fold, which also guarantees that every request node has
    /// a band.
    /// </summary>
    private int BandOf(NodeId n) => _fold!.Bands[n];

    /// <summary>The folded candidate's own sign as (from, to): across lanes
    /// the lane order, within one lane the bands' positions; the track
    /// follows the band's sense within a band and is degenerate across
    /// bands.</summary>
    private RelativeOrder FoldedOrder(EdgeSpec edge)
    {
        var fromBand = BandOf(edge.From);
        var toBand = BandOf(edge.To);
        var fromLane = _req.LaneIndex(_req.Node(edge.From).Lane);
        var toLane = _req.LaneIndex(_req.Node(edge.To).Lane);
        // Within a reversed band the track is −1. Between bands it is 0, because the fold, not a
        // band's sense, places the two ends.
        var track = fromBand == toBand
            ? (_fold!.IsReversed(fromBand) ? -1 : 1) : 0;
        // Within a band a return runs against the band's sense; a same-row
        // or around edge has none.
        if (Structural && fromBand == toBand
            && _commit[edge.Id].Relation != EdgeRelation.Forward)
        {
            // _commit has an entry for every request edge here, because CheckProposal refused any
            // edge without a commitment.
            var relation = _commit[edge.Id].Relation;
            track = relation is EdgeRelation.SameRow or EdgeRelation.Around
                ? 0 : -track;
        }
        // Across lanes the lane order wins. Within a lane the bands' display positions decide:
        // positions 2 then 0 give −1, and two nodes of one band in one lane give 0.
        return new RelativeOrder(fromLane != toLane
            ? Math.Sign(toLane - fromLane)
            : Math.Sign(_position[toBand] - _position[fromBand]), track);
    }

    /// <summary>Reads a candidate's laned-fold record as node frames: every
    /// node of the request belongs to exactly one band, listed at its own
    /// position with a direction of +1 or -1.</summary>
    private void CheckLaneFrames(LanedFoldChoice record)
    {
        // Frame records are read only for structural proposals; a prepared candidate carrying one
        // is refused rather than ignored.
        if (!Structural) throw Refuse(CompileRefusal.LaneColumnsMalformed,
            "a lane-column record on a candidate outside the structural family");
        if (!record.Complete) throw Refuse(
            CompileRefusal.LaneColumnsMalformed,
            "the laned-fold record holds a missing list or entry");
        // The map is created through InputSized.Map with the budget and the node count. Each
        // listed node then costs one budget step in the loop below.
        var frames = InputSized.Map<NodeId, (int, int)>(_b, _req.Nodes.Length,
            "compiler.laneFrames", NodeId.Ordinal);
        for (var c = 0; c < record.Bands.Length; c++)
        {
            var band = record.Bands[c];
            // Bands must appear in index order, so a band's list position is also the frame number
            // that CheckLaneEdge compares.
            if (band.Index != c) throw Refuse(CompileRefusal.LaneColumnsMalformed,
                "band " + Inv.S(band.Index) + " is listed at position " + Inv.S(c));
            if (band.Sign != 1 && band.Sign != -1)
                throw Refuse(CompileRefusal.LaneColumnsMalformed,
                    "band " + Inv.S(c) + " has sign " + Inv.S(band.Sign));
            foreach (var id in band.Nodes)
            {
                _b.Step();
                if (_req.Node(id) is null) throw Refuse(
                    CompileRefusal.LaneColumnsMalformed, "band " + Inv.S(c)
                        + " names unknown node " + id.Value);
                // TryAdd fails on a node's second listing, whether it is in another band or
                // repeated in the same one.
                if (!frames.TryAdd(id, (c, band.Sign))) throw Refuse(
                    CompileRefusal.LaneColumnsMalformed,
                    "node " + id.Value + " is in two bands");
            }
        }
        // Unlike the lane-column record, this record puts no lane restriction on a band's nodes,
        // so a band may span lanes.
        foreach (var node in _req.Nodes)
            if (!frames.ContainsKey(node.Id)) throw Refuse(
                CompileRefusal.LaneColumnsMalformed,
                "node " + node.Id.Value + " is in no band");
        _lane = frames;
        _lanedFoldFrames = true;
    }

    /// <summary>Reads a candidate's lane-column record as node frames. The
    /// compiler re-derives what the record means rather than trusting it:
    /// every node of the request belongs to exactly one column of its own
    /// lane, and nothing the record names is a node of another lane or of
    /// neither.</summary>
    private void CheckLaneFrames(LaneColumnsChoice record)
    {
        if (!Structural) throw Refuse(CompileRefusal.LaneColumnsMalformed,
            "a lane-column record on a candidate outside the structural family");
        if (!record.Complete) throw Refuse(
            CompileRefusal.LaneColumnsMalformed,
            "the lane-serpentine record holds a missing list or entry");
        var frames = InputSized.Map<NodeId, (int, int)>(_b, _req.Nodes.Length,
            "compiler.laneColumnFrames", NodeId.Ordinal);
        // Column numbers are positions in the whole record, not within one lane, so two columns of
        // different lanes never share a frame number.
        for (var c = 0; c < record.Columns.Length; c++)
        {
            var column = record.Columns[c];
            if (column.Sign != 1 && column.Sign != -1)
                throw Refuse(CompileRefusal.LaneColumnsMalformed,
                    "column " + Inv.S(c) + " has sign " + Inv.S(column.Sign));
            foreach (var id in column.Members)
            {
                _b.Step();
                var node = _req.Node(id) ?? throw Refuse(
                    CompileRefusal.LaneColumnsMalformed, "column " + Inv.S(c)
                        + " names unknown node " + id.Value);
                if (!Equals(node.Lane, column.Lane)) throw Refuse(
                    CompileRefusal.LaneColumnsMalformed, "column " + Inv.S(c)
                        + " of lane " + column.Lane.Value
                        + " holds node " + id.Value + " of another lane");
                if (!frames.TryAdd(id, (c, column.Sign))) throw Refuse(
                    CompileRefusal.LaneColumnsMalformed,
                    "node " + id.Value + " is in two columns");
            }
        }
        foreach (var node in _req.Nodes)
            if (!frames.ContainsKey(node.Id)) throw Refuse(
                CompileRefusal.LaneColumnsMalformed,
                "node " + node.Id.Value + " is in no column");
        // _lanedFoldFrames stays false here, so CheckLaneEdge refuses every SinkArrival commitment
        // under column frames.
        _lane = frames;
    }

    /// <summary>A forward edge between frames must join two ranks, a
    /// <c>SinkArrival</c> stays in its band against its direction and a
    /// return is confined to its own frame against its direction; inside one
    /// frame a forward edge advances in the frame's direction.</summary>
    private void CheckLaneEdge(EdgeSpec spec, EdgeRelation relation)
    {
        var (fromFrame, direction) = _lane![spec.From];
        var (toFrame, _) = _lane[spec.To];
        // Only the sign is used: positive when the target's rank is higher, negative when lower,
        // zero on the same rank. Multiplied by the frame direction of ±1, it tells whether the
        // edge moves with or against the frame.
        var rankCross = _rank[spec.To].CompareTo(_rank[spec.From]);
        // An around relation carries no frame rule.
        if (relation == EdgeRelation.Around) return;
        if (relation == EdgeRelation.SameRow)
        {
            if (rankCross != 0) throw Refuse(CompileRefusal.RankOrderViolated,
                "edge " + spec.Id.Value
                + " is committed to one row but joins two ranks");
            return;
        }
        if (relation == EdgeRelation.SinkArrival)
        {
            if (!_lanedFoldFrames) throw Refuse(
                CompileRefusal.LaneColumnOrderViolated,
                "edge " + spec.Id.Value
                + " is committed as a SinkArrival under a lane-column record");
            if (fromFrame != toFrame) throw Refuse(
                CompileRefusal.LaneColumnOrderViolated,
                "the SinkArrival " + spec.Id.Value + " leaves its band "
                + Inv.S(fromFrame) + " for band " + Inv.S(toFrame));
            // Example: with direction +1 and a lower target rank, the product is negative and the
            // edge is accepted. A target on the same rank gives 0 and is refused, as is any move
            // with the direction.
            if (rankCross * direction >= 0) throw Refuse(
                CompileRefusal.LaneColumnOrderViolated,
                "the SinkArrival " + spec.Id.Value
                + " does not travel against its band's direction "
                + (direction > 0 ? "+" : "-"));
            // HasExit scans every request edge, so a true sink here means the target has no
            // outgoing edge anywhere in the request.
            if (HasExit(_req, spec.To)) throw Refuse(
                CompileRefusal.RankOrderViolated,
                "edge " + spec.Id.Value + " is committed as a SinkArrival into "
                + spec.To.Value + ", which is not a true sink");
            return;
        }
        // SameRow and Around have already returned. Across frames, Return is refused outright; any
        // other relation is refused only when it joins a single rank.
        if (fromFrame != toFrame)
        {
            if (relation == EdgeRelation.Return) throw Refuse(
                CompileRefusal.LaneColumnOrderViolated,
                "the return " + spec.Id.Value + " leaves its frame "
                + Inv.S(fromFrame) + " for frame " + Inv.S(toFrame));
            if (rankCross == 0) throw Refuse(
                CompileRefusal.LaneColumnOrderViolated,
                "the forward edge " + spec.Id.Value + " between frames joins one rank"
                    + " and is not committed to one row");
            return;
        }
        // Example: a frame with direction −1 needs a forward edge to a lower rank. Rank 5 to rank
        // 3 gives (−1)(−1) = 1 > 0 and passes, while rank 3 to rank 5 is refused.
        if (relation == EdgeRelation.Forward && rankCross * direction <= 0)
            throw Refuse(CompileRefusal.LaneColumnOrderViolated,
                "edge " + spec.Id.Value + " does not advance in its frame's"
                + " direction " + (direction > 0 ? "+" : "-"));
        // Within a frame a Return must move against the direction. Equal ranks are refused for
        // both Forward and Return.
        if (relation == EdgeRelation.Return && rankCross * direction >= 0)
            throw Refuse(CompileRefusal.LaneColumnOrderViolated,
                "the return " + spec.Id.Value + " does not travel against its"
                + " frame's direction " + (direction > 0 ? "+" : "-"));
    }

    /// <summary>The order an edge's committed relation carries: the lane
    /// order across lanes (the order position for a same-row edge within one
    /// lane), and a track from the ranks across frames or the frame's
    /// direction within one.</summary>
    private RelativeOrder LaneOrder(EdgeSpec spec, EdgeRelation relation)
    {
        var (fromFrame, direction) = _lane![spec.From];
        var (toFrame, _) = _lane[spec.To];
        var fromLane = _req.LaneIndex(_req.Node(spec.From).Lane);
        var toLane = _req.LaneIndex(_req.Node(spec.To).Lane);
        var laneOrder = fromLane >= 0 && toLane >= 0
            ? Math.Sign(toLane - fromLane) : 0;
        // A same-row or around edge has no track sense.
        var track = relation is EdgeRelation.SameRow or EdgeRelation.Around ? 0
            : fromFrame != toFrame ? Math.Sign(_rank[spec.To] - _rank[spec.From])
            : relation is EdgeRelation.Return or EdgeRelation.SinkArrival
                ? -direction : direction;
        // Across lanes the lane sign decides. Within a lane only a SameRow edge takes a sign, from
        // its order positions; every other relation is degenerate (0).
        return new RelativeOrder(laneOrder != 0 ? laneOrder
            : relation == EdgeRelation.SameRow
                ? Math.Sign(_orderIndex[spec.To] - _orderIndex[spec.From]) : 0,
            track);
    }

    /// <summary>
    /// Fills _rank and _orderIndex from the arrangement. Every request node needs exactly one rank
    /// and exactly one order position that matches its rank and lane. The method then numbers the
    /// layout rows: (band, rank) pairs when folded, distinct ranks otherwise.
    /// </summary>
    private void CheckArrangement()
    {
        var arrangement = _c.Arrangement
            ?? throw Refuse(CompileRefusal.MissingChoice, "the candidate has no arrangement");
        foreach (var (id, rank) in arrangement.Ranks)
        {
            _b.Step();
            if (_req.Node(id) is null) throw Refuse(
                CompileRefusal.UnknownObject, "rank for unknown node " + id.Value);
            if (!_rank.TryAdd(id, rank)) throw Refuse(
                CompileRefusal.DuplicateChoice, "node " + id.Value + " has two ranks");
        }
        foreach (var node in _req.Nodes)
            if (!_rank.ContainsKey(node.Id)) throw Refuse(
                CompileRefusal.MissingChoice, "node " + node.Id.Value + " has no rank");
        // At most one order list is allowed per (rank, lane). In an unlaned request every list's
        // lane key is null.
        var seen = new HashSet<(int Rank, LaneId? Lane)>();
        foreach (var order in arrangement.Orders)
        {
            // A named lane must exist. A list that names no lane is accepted only when the request
            // has no lanes.
            if (order.Lane is not null && _req.LaneIndex(order.Lane) < 0)
                throw Refuse(CompileRefusal.UnknownObject,
                    "order for unknown lane " + order.Lane.Value);
            if (order.Lane is null && _req.Lanes.Length > 0)
                throw Refuse(CompileRefusal.ArrangementInconsistent,
                    "an order names no lane in a laned request");
            if (!seen.Add((order.Rank, order.Lane))) throw Refuse(
                CompileRefusal.DuplicateChoice, "two orders for rank " + Inv.S(order.Rank)
                + " and one lane");
            for (var i = 0; i < order.Order.Length; i++)
            {
                var id = order.Order[i];
                var node = _req.Node(id) ?? throw Refuse(
                    CompileRefusal.UnknownObject, "order lists unknown node " + id.Value);
                // Every node already has a rank from the loop above. A list may hold only nodes of
                // its own rank and lane.
                if (_rank[id] != order.Rank || !Equals(node.Lane, order.Lane))
                    throw Refuse(CompileRefusal.ArrangementInconsistent,
                        "node " + id.Value + " is ordered outside its rank and lane");
                // The index within its list becomes the node's order position, so positions
                // restart at 0 in every (rank, lane) list.
                if (!_orderIndex.TryAdd(id, i)) throw Refuse(
                    CompileRefusal.DuplicateChoice, "node " + id.Value + " is ordered twice");
            }
        }
        foreach (var node in _req.Nodes)
            if (!_orderIndex.ContainsKey(node.Id))
                throw Refuse(CompileRefusal.MissingChoice,
                    "node " + node.Id.Value + " has no order position");
        if (_fold is not null)
        {
            // Within a rank the arrangement reads band by band.
            foreach (var order in arrangement.Orders)
                for (var i = 1; i < order.Order.Length; i++)
                    if (BandOf(order.Order[i]) < BandOf(order.Order[i - 1]))
                        throw Refuse(CompileRefusal.ArrangementInconsistent,
                            "node " + order.Order[i].Value + " of band " + Inv.S(BandOf(order.Order[i]))
                            + " is ordered after a node of band " + Inv.S(BandOf(order.Order[i - 1])));
            // Rows are numbered over the distinct (band, rank) pairs, sorted by band and then by
            // rank. For example, pairs (0,1), (0,3) and (1,0) become rows 0, 1 and 2.
            foreach (var band in _rank.Select(kv => (Band: BandOf(kv.Key), kv.Value))
                .Distinct().OrderBy(k => k, Comparer<(int Band, int Rank)>.Create(
                    (p, q) => p.Band != q.Band
                        ? p.Band.CompareTo(q.Band) : p.Rank.CompareTo(q.Rank))))
                _foldRow[band] = _foldRow.Count;
            // Folded candidates return here with _rowIndex left empty; EmitRows and RowVariables
            // read _foldRow instead.
            return;
        }
        // Distinct ranks become dense row indices in ascending order: ranks {2, 5, 9} map to rows
        // 0, 1 and 2. Gaps between rank numbers therefore leave no empty rows.
        foreach (var rank in _rank.Values.Distinct()
            .OrderBy(v => v, Comparer<int>.Create((p, q) => p.CompareTo(q))))
            _rowIndex[rank] = _rowIndex.Count;
    }

    /// <summary>
    /// A linear scan over every request edge. It is used only for the true-sink rule on SinkArrival
    /// edges.
    /// </summary>
    private static bool HasExit(DomainRequest req, NodeId n)
    {
        foreach (var e in req.Edges) if (e.From.Equals(n)) return true;
        return false;
    }

    /// <summary>
    /// The first pass validates each edge choice and fills _edge. The second pass checks each
    /// request edge against its committed relation (through ranks, frames or bands), its authored
    /// sides, the route catalogue, the arrangement's sign and any straight commitment.
    /// </summary>
    private void CheckEdges()
    {
        foreach (var choice in _c.Edges)
        {
            _b.Step();
            if (_req.Edge(choice.Edge) is null) throw Refuse(
                CompileRefusal.UnknownObject, "choice for unknown edge " + choice.Edge.Value);
            if (!_edge.TryAdd(choice.Edge, choice)) throw Refuse(
                CompileRefusal.DuplicateChoice, "edge " + choice.Edge.Value + " has two choices");
            // Word is checked for null before anything reads it; every later step indexes
            // Word.Steps and Word.Segments freely.
            if (choice.Word is null) throw Refuse(
                CompileRefusal.MissingChoice, "edge " + choice.Edge.Value + " has no word");
            // Undefined place values are refused here, before they can reach the frame map or the
            // route catalogue.
            if (!Enum.IsDefined(choice.From) || !Enum.IsDefined(choice.To))
                throw Refuse(CompileRefusal.UnknownObject,
                    "edge " + choice.Edge.Value + " names an undefined place");
        }
        foreach (var spec in _req.Edges)
        {
            if (!_edge.TryGetValue(spec.Id, out var choice))
                throw Refuse(CompileRefusal.MissingChoice,
                    "edge " + spec.Id.Value + " has no places and word");
            // A non-structural candidate treats every edge as Forward, so the edge must rise in
            // rank unless it crosses bands.
            var relation = Structural ? _commit[spec.Id].Relation : EdgeRelation.Forward;
            // Lane frames take precedence. The plain rank rules apply when there is no fold or
            // when both ends share a band; otherwise the band rule below applies.
            if (_lane is not null) CheckLaneEdge(spec, relation);
            else if (_fold is null || BandOf(spec.From) == BandOf(spec.To))
            {
                // Example: rank 3 to rank 5 gives +1, which is allowed as Forward. Rank 5 to rank
                // 3 gives −1, allowed only as Return or SinkArrival. Equal ranks are allowed only
                // as SameRow. Around is not checked here.
                var cross = _rank[spec.To].CompareTo(_rank[spec.From]);
                // A relation names the order: a forward edge ascends, the
                // non-forward ones each keep their written direction along it.
                if (relation == EdgeRelation.Forward && cross <= 0)
                    throw Refuse(CompileRefusal.RankOrderViolated,
                        "edge " + spec.Id.Value + " does not go to a higher rank");
                if (relation == EdgeRelation.SameRow && cross != 0)
                    throw Refuse(CompileRefusal.RankOrderViolated,
                        "edge " + spec.Id.Value
                        + " is committed to one row but joins two ranks");
                if (relation == EdgeRelation.Return && cross >= 0)
                    throw Refuse(CompileRefusal.RankOrderViolated,
                        "edge " + spec.Id.Value
                        + " is committed as a return but does not go to a lower rank");
                if (relation == EdgeRelation.SinkArrival && cross >= 0)
                    throw Refuse(CompileRefusal.RankOrderViolated,
                        "edge " + spec.Id.Value
                        + " is committed as a SinkArrival but does not go to a lower rank");
                // The reverse entry is allowed only into a true sink of the flow.
                if (relation == EdgeRelation.SinkArrival && HasExit(_req, spec.To))
                    throw Refuse(CompileRefusal.RankOrderViolated,
                        "edge " + spec.Id.Value + " is committed as a SinkArrival into "
                        + spec.To.Value + ", which is not a true sink");
            }
            // Across bands only a return may go back to an earlier band.
            else if (BandOf(spec.To) < BandOf(spec.From)
                && relation != EdgeRelation.Return) throw Refuse(
                CompileRefusal.BandOrderViolated,
                "edge " + spec.Id.Value + " goes from band " + Inv.S(BandOf(spec.From))
                + " back to band " + Inv.S(BandOf(spec.To)));
            // An authored side on the request edge must match the chosen place exactly; an unset
            // side leaves the choice free.
            if (spec.FromSide is { } from && from != choice.From)
                throw Refuse(CompileRefusal.AuthoredSideOverridden,
                    "edge " + spec.Id.Value + " leaves " + choice.From
                    + " but its authored fromSide is " + from);
            if (spec.ToSide is { } to && to != choice.To)
                throw Refuse(CompileRefusal.AuthoredSideOverridden,
                    "edge " + spec.Id.Value + " enters " + choice.To
                    + " but its authored toSide is " + to);
            // The word must belong to the catalogue for this request's frame map and this pair of
            // places.
            if (!RouteCatalogue.For(_req.Map, choice.From, choice.To).Contains(choice.Word))
                throw Refuse(CompileRefusal.WordNotInCatalogue,
                    "edge " + spec.Id.Value + " word " + choice.Word.Text
                    + " is not in the catalogue for " + choice.From + " to " + choice.To);
            // The order comes from the fold's own sign first, then from lane frames, then from the
            // structural relation, and otherwise from the plain lane crossing.
            var order = _fold is not null ? FoldedOrder(spec)
                : _lane is not null ? LaneOrder(spec, relation)
                : Structural ? OrderOf(_req, spec, relation,
                    _orderIndex[spec.From], _orderIndex[spec.To])
                : OrderOf(_req, spec);
            if (!WordFilter.Agrees(choice.Word, order))
                throw Refuse(CompileRefusal.SignDisagreement,
                    "edge " + spec.Id.Value + " word " + choice.Word.Text
                    + " disagrees with the arrangement's relative order");
            // An edge committed straight along its whole length rides a
            // one-segment word.
            if (Structural && _commit[spec.Id].WholeEdgeStraight
                && choice.Word.Segments != 1) throw Refuse(
                CompileRefusal.StraightCommitmentBroken,
                "edge " + spec.Id.Value + " is committed straight along its whole"
                + " length, but its word " + choice.Word.Text + " has "
                + Inv.S(choice.Word.Segments) + " segments");
        }
    }

    private void CheckPlaces()
    {
        // structural-comb-trees/1: the trees are evidence about already chosen
        // shapes. They add invariants over the choices made, never
        // enumeration axes.
        if (!_c.Trees.IsEmpty) CheckTrees();
        // Maps each (node, place) to the latest edge endpoint using it, so that a second user is
        // detected. Entry records whether that endpoint arrives at the place.
        var used = new Dictionary<(NodeId Node, PhysicalPlace Place), (EdgeId Edge, bool Entry)>();
        var outgoing = new Dictionary<NodeId, int>();
        var sharedInk = _req.Capability == AdmissionCapability.SharedInk;
        foreach (var choice in _c.Edges)
        {
            _b.Step();
            var spec = _req.Edge(choice.Edge);
            // Counts the edge choices leaving each node, in choice order. Unless the request is
            // admitted for shared ink, the fifth choice from one node is refused with a count of
            // 5.
            var count = outgoing.GetValueOrDefault(spec.From) + 1;
            outgoing[spec.From] = count;
            // A request admitted for shared ink has no outgoing limit.
            if (count >= 5 && !sharedInk) throw Refuse(
                CompileRefusal.OutgoingCapacityExceeded,
                "node " + spec.From.Value + " has five or more outgoing edges");
            // Each choice contributes its exit at the source node and its entry at the target
            // node.
            foreach (var (node, place, entry) in new[]
            {
                (spec.From, choice.From, false), (spec.To, choice.To, true),
            })
            {
                if (used.TryGetValue((node, place), out var other))
                {
                    // A shared place is allowed only when both edges belong to one comb tree at
                    // exactly this node and place. Otherwise the refusal names both edges.
                    if (SharesAnchor(other.Edge, choice.Edge, node, place)) continue;
                    throw Refuse(CompileRefusal.PlaceShared,
                        "edges " + other.Edge.Value + " (" + (other.Entry ? "entry" : "exit")
                        + ") and " + choice.Edge.Value + " (" + (entry ? "entry" : "exit")
                        + ") share " + place + " of node " + node.Value);
                }
                // When sharing is allowed this overwrites the earlier occupant, so a third edge at
                // the same place is compared with the most recent one.
                used[(node, place)] = (choice.Edge, entry);
            }
        }
    }

    /// <summary>Whether two edges leave (or enter) one anchor together under
    /// a certified comb tree of the same place (<c>structural-comb-trees/1</c>).
    /// Every proposal without trees sees this refused exactly as before.</summary>
    private bool SharesAnchor(EdgeId a, EdgeId b, NodeId node, PhysicalPlace place)
    {
        // A linear scan over every tree and its member lists, repeated for each shared place met.
        foreach (var tree in _c.Trees)
            if (tree.Node.Equals(node) && tree.Place == place
                && tree.Members.Contains(a) && tree.Members.Contains(b))
                return true;
        return false;
    }

    /// <summary>The tree invariants: a capability that admits shared ink, one
    /// tree per place, at least two members, each member a tree member once
    /// (a bundle twice), a natural return only in a join, and every member
    /// leaving or entering at the tree's place.</summary>
    private void CheckTrees()
    {
        if (_req.Capability != AdmissionCapability.SharedInk) throw Refuse(
            CompileRefusal.TreeOutsideCapability,
            "comb trees need a request admitted under "
            + AdmissionCapabilities.NameOf(AdmissionCapability.SharedInk));
        // placed enforces one tree per (node, place), and memberEdges catches an edge joining a
        // second tree. Without a structural analysis the returns set below is empty, so no member
        // is then restricted to joins.
        var placed = new HashSet<(NodeId, PhysicalPlace)>();
        var memberEdges = new HashSet<EdgeId>();
        // A natural return may be a member of a join only (return-join/1).
        var returns = _req.Analysis?.Returns
            .Select(r => r.Edge).ToHashSet() ?? [];
        foreach (var t in _c.Trees)
        {
            _b.Step();
            if (_req.Node(t.Node) is null) throw Refuse(CompileRefusal.UnknownObject,
                "tree " + t.Id + " names an unknown node");
            if (!placed.Add((t.Node, t.Place))) throw Refuse(CompileRefusal.TreeMalformed,
                "two trees at " + t.Place + " of " + t.Node.Value);
            if (t.Members.Length < 2) throw Refuse(CompileRefusal.TreeMalformed,
                "tree " + t.Id + " has fewer than two members");
            foreach (var m in t.Members)
            {
                _b.Step();
                // A bundle twins one edge on exactly two trees (a fork at the
                // source, a join at the sink); every other edge joins one tree.
                if (!memberEdges.Add(m) && !BundleTwice(m)) throw Refuse(
                    CompileRefusal.TreeMalformed,
                    "edge " + m.Value + " is a member twice");
                if (returns.Contains(m) && !t.Join) throw Refuse(
                    CompileRefusal.TreeMalformed,
                    "natural return " + m.Value
                    + " is a member of a join only (return-join/1)");
                var spec = _req.Edge(m);
                // The member must be both a request edge and a chosen edge. The chosen places
                // found here are checked just below.
                if (spec is null || !_edge.TryGetValue(m, out var ce))
                    throw Refuse(CompileRefusal.UnknownObject,
                        "tree " + t.Id + " names an unknown edge");
                // A join's members must enter the tree's node at the tree's place; a fork's
                // members must leave it there.
                if (!(t.Join ? spec.To.Equals(t.Node) && ce.To == t.Place
                    : spec.From.Equals(t.Node) && ce.From == t.Place))
                    throw Refuse(CompileRefusal.TreeMalformed,
                        "member " + m.Value + " of " + t.Id + " does not "
                        + (t.Join ? "enter" : "leave") + " at its place");
            }
        }
    }

    /// <summary>Whether an edge twins a fork and join bundle: every tree it
    /// belongs to is a bundle, and it is a member of exactly one fork and
    /// exactly one join (structural-comb-trees/1).</summary>
    private bool BundleTwice(EdgeId m)
    {
        // Counts memberships across all trees, including trees CheckTrees has not yet visited. An
        // edge in one bundle fork and one bundle join gives counts of 1 and 1 and is accepted. A
        // third tree raises one count to 2 and is refused, and any non-bundle membership returns
        // false at once.
        var forkMemberships = 0;
        var joinMemberships = 0;
        foreach (var candidate in _c.Trees)
        {
            if (!candidate.Members.Contains(m)) continue;
            if (!candidate.Bundle) return false;
            if (candidate.Join) joinMemberships++; else forkMemberships++;
        }
        return forkMemberships == 1 && joinMemberships == 1;
    }

    private void CheckNeighbouringPlaces()
    {
        // Two places that are grid-adjacent are a hazard unless their marks
        // stay apart along one of the two axes; an entry is checked at its
        // arrow half base, an exit at its half stroke.
        var byNode = new Dictionary<NodeId, List<(PhysicalPlace Place, bool Entry, EdgeId Edge)>>();
        // Collects every endpoint per node, in edge-choice order: exits at sources, entries at
        // targets.
        foreach (var choice in _c.Edges)
        {
            var spec = _req.Edge(choice.Edge);
            foreach (var (node, place, entry) in new[]
            {
                (spec.From, choice.From, false), (spec.To, choice.To, true),
            })
            {
                if (!byNode.TryGetValue(node, out var list))
                    byNode[node] = list = [];
                list.Add((place, entry, choice.Edge));
            }
        }
        // Nodes are visited in ordinal id order, so when several nodes fail, the same refusal is
        // reported on every run.
        foreach (var pair in byNode.OrderBy(kv => kv.Key, NodeId.Ordinal))
        {
            var places = pair.Value;
            for (var i = 0; i < places.Count; i++)
            for (var j = i + 1; j < places.Count; j++)
            {
                var p = places[i];
                var q = places[j];
                // Every pair of endpoints on a node is compared, so the cost is quadratic in the
                // node's endpoints. Only pairs that Convention.Adjacent calls adjacent are tested
                // further.
                if (!Convention.Adjacent(p.Place, q.Place)) continue;
                var size = _sizes.Nodes[pair.Key];
                var halves = (X: Half(size.Width), Y: Half(size.Height));
                static Dyadic Ink(bool entry) => entry
                    ? Convention.ArrowHalfBase
                    : Convention.HalfStroke;
                // When p sits on Top or Bottom it is the outer place; otherwise q is. The outer
                // mark's ink is taken from the half width, and the inner mark's ink from the half
                // height.
                var (outer, inner) = p.Place is PhysicalPlace.Top
                    or PhysicalPlace.Bottom
                    ? (p, q) : (q, p);
                var gap = Sub(halves.Y, Ink(inner.Entry));
                var gapLefRight = Sub(halves.X, Ink(outer.Entry));
                // Clearance along one axis is enough: the pair passes when either remainder
                // reaches Convention.RouteInk.
                if (gap >= Convention.RouteInk
                    || gapLefRight >= Convention.RouteInk) continue;
                throw Refuse(CompileRefusal.NeighbouringPlaceClearance,
                    "node " + pair.Key.Value + ": " + p.Edge.Value + " at "
                    + p.Place + " and " + q.Edge.Value + " at " + q.Place + " are "
                    + gapLefRight + " and " + gap + " apart, below 8");
            }
        }
    }

    /// <summary>
    /// Each labelled edge needs exactly one label choice, and unlabelled edges may have none. The
    /// carrier must be a segment of the edge's word, reached through _edge, which CheckEdges has
    /// filled for every request edge. The side must be −1 or +1.
    /// </summary>
    private void CheckLabels()
    {
        foreach (var choice in _c.Labels)
        {
            _b.Step();
            var spec = _req.Edge(choice.Edge);
            if (spec is null || !spec.HasLabel) throw Refuse(CompileRefusal.UnknownObject,
                "label choice for edge " + choice.Edge.Value + ", which has no label");
            if (!_label.TryAdd(choice.Edge, choice)) throw Refuse(
                CompileRefusal.DuplicateChoice, "label of " + choice.Edge.Value + " has two choices");
            var segments = _edge[choice.Edge].Word.Segments;
            // Example: a three-segment word accepts carriers 0, 1 and 2; carrier 3 or −1 is
            // refused.
            if (choice.Carrier < 0 || choice.Carrier >= segments)
                throw Refuse(CompileRefusal.UnknownObject,
                    "label of " + choice.Edge.Value + " names carrier segment " + Inv.S(choice.Carrier));
            if (choice.Side != -1 && choice.Side != 1) throw Refuse(
                CompileRefusal.MissingChoice, "label of " + choice.Edge.Value + " has no side");
            // Only a zero across offset is accepted, so EmitCarrier places every label centre on
            // its carrier's track.
            if (!choice.Across.IsZero) throw Refuse(CompileRefusal.LabelAcrossNotZero,
                "label of " + choice.Edge.Value + " is " + choice.Across + " off its carrier");
        }
        foreach (var spec in _req.Edges)
            if (spec.HasLabel && !_label.ContainsKey(spec.Id))
                throw Refuse(CompileRefusal.MissingChoice,
                    "label of " + spec.Id.Value + " has no carrier");
    }

    /// <summary>
    /// Every segment of every chosen word must sit in exactly one named gap whose track axis
    /// matches the segment's. Its index in that gap's order becomes the position EmitTrackOrder
    /// compares.
    /// </summary>
    private void CheckGaps()
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var gap in _c.Gaps)
        {
            _b.Step();
            if (!names.Add(gap.Name)) throw Refuse(CompileRefusal.DuplicateChoice,
                "two gaps named " + gap.Name);
            for (var i = 0; i < gap.Order.Length; i++)
            {
                _b.Step();
                var segment = gap.Order[i];
                // The segment must name a chosen edge and an index below that word's segment
                // count.
                if (!_edge.TryGetValue(segment.Edge, out var choice) || segment.K >= choice.Word.Segments)
                    throw Refuse(CompileRefusal.UnknownObject,
                        "gap " + gap.Name + " lists unknown segment "
                        + segment.Edge.Value + "#" + Inv.S(segment.K));
                if (choice.Word.Steps[segment.K].TrackAxis != gap.TrackAxis)
                    throw Refuse(CompileRefusal.IncompleteTrackOrder,
                        "gap " + gap.Name + " lists " + segment.Edge.Value + "#"
                        + Inv.S(segment.K) + ", whose track is on the other axis");
                // A second listing of the same segment, in this gap or in another, is refused.
                if (!_gap.TryAdd(segment, (gap.Name, i))) throw Refuse(
                    CompileRefusal.IncompleteTrackOrder,
                    "segment " + segment.Edge.Value + "#" + Inv.S(segment.K)
                    + " is in two track orders");
            }
        }
        // A segment left out of every gap would have no track-order relation, so it is refused.
        foreach (var edge in _c.Edges)
            for (var k = 0; k < edge.Word.Segments; k++)
                if (!_gap.ContainsKey(Refs.Segment(edge.Edge, k)))
                    throw Refuse(CompileRefusal.IncompleteTrackOrder,
                        "segment " + edge.Edge.Value + "#" + Inv.S(k) + " is in no track order");
    }

    private void CheckReferences()
    {
        // Undefined axis values in separations, windows or controls are refused before any of them
        // selects an axis for a constraint.
        if (_c.Separations.Any(x => !Enum.IsDefined(x.Axis))
            || _c.Windows.Any(x => !Enum.IsDefined(x.Axis))
            || _controls.Any(x => !Enum.IsDefined(x.Axis)))
            throw Refuse(CompileRefusal.UnknownObject,
                "a choice names an undefined axis");
        foreach (var window in _c.Windows)
            if (_req.Node(window.A) is null || _req.Node(window.B) is null)
                throw Refuse(CompileRefusal.UnknownObject, "alignment window names an unknown node");
        foreach (var control in _controls)
            if (_req.Node(control.Node) is null)
                throw Refuse(CompileRefusal.UnknownObject, "control restriction names an unknown node");
    }

    /// <summary>
    /// Builds the pair table: every unordered pair of pair-universe objects, in list order, with
    /// the relation that governs it. Stated separations and crossing permissions are matched
    /// against each pair, which must receive exactly what its row kind allows. Budget is charged up
    /// front for the objects and for every pair.
    /// </summary>
    private ImmutableArray<PairEntry> BuildPairs()
    {
        _b.Phase = StagePhase.PairTable;
        // A pre-count of the universe, made before PairUniverse.Objects builds the list. It adds
        // nodes, segments, labels, three per lane and one more, so that an oversized table is
        // refused before any object exists.
        var universe = (long)_req.Nodes.Length
            + _c.Edges.Sum(e => (long)e.Word.Segments)
            + _req.Edges.Count(e => e.HasLabel)
            + 3L * _req.Lanes.Length + 1L;
        if (universe * (universe - 1) / 2 > PairTableCapacity) throw Refuse(
            CompileRefusal.CapacityExceeded,
            "the pair table would hold " + Inv.S(universe * (universe - 1) / 2)
            + " pairs, above " + Inv.S(PairTableCapacity));
        // The objects are charged before the first of them is built.
        var beforeTable = _b.Spent;
        // Charging the estimate first means a budget too small for the objects stops here, before
        // the objects are built.
        _b.Charge(universe);
        _b.Record("compiler.pairObjects", universe, beforeTable);
        var objects = PairUniverse.Objects(_c);
        var objSet = new HashSet<ObjRef>(objects);
        // Separations are keyed by their (A, B) order as written, but the loop looks them up only
        // in universe order. A separation written in reverse is therefore never matched and is
        // refused at the end as outside the universe.
        var stated = new Dictionary<(ObjRef A, ObjRef B), List<SeparationChoice>>();
        foreach (var s in _c.Separations)
        {
            _b.Step();
            if (!objSet.Contains(s.A) || !objSet.Contains(s.B) || s.A.Equals(s.B))
                throw Refuse(CompileRefusal.UnknownObject,
                    "separation names an unknown object: " + s.A + ", " + s.B);
            if (!stated.TryGetValue((s.A, s.B), out var list)) stated[(s.A, s.B)] = list = [];
            list.Add(s);
        }
        var cross = new HashSet<(ObjRef A, ObjRef B)>();
        foreach (var c in _c.Crossings)
        {
            _b.Step();
            var a = new ObjRef(ObjKind.Segment, c.A);
            var b = new ObjRef(ObjKind.Segment, c.B);
            // A crossing permission names two distinct known segments, and each ordered pair may
            // be permitted only once.
            if (!objSet.Contains(a) || !objSet.Contains(b) || a.Equals(b))
                throw Refuse(CompileRefusal.UnknownObject, "crossing permission names an unknown segment");
            if (!cross.Add((a, b)))
                throw Refuse(CompileRefusal.PairRelationDuplicated,
                    "crossing permitted twice for " + a + ", " + b);
        }
        // PairUniverse.Row receives every segment's gap name so it can classify segment pairs by
        // gap.
        var gapNames = _gap.ToDictionary(kv => kv.Key, kv => kv.Value.Name);
        // Recomputed from the real object list, which may differ from the estimate above, and
        // checked against the same capacity.
        var pairCount = (long)objects.Length * (objects.Length - 1) / 2;
        if (pairCount > PairTableCapacity) throw Refuse(CompileRefusal.CapacityExceeded,
            "the pair table would hold " + Inv.S(pairCount)
            + " pairs, above " + Inv.S(PairTableCapacity));
        // objects.Length is bounded by the 2^24 pair guard above, so the
        // endpoint-counting loop below can never reach 2^31 iterations.
        var beforePairs = _b.Spent;
        _b.Charge(pairCount);
        _b.Record("compiler.pairTable", pairCount, beforePairs);
        // The capacity is the exact pair count, and every iteration adds exactly one entry or
        // refuses. MoveToImmutable at the end therefore finds the builder full, as it requires.
        var pairs = ImmutableArray.CreateBuilder<PairEntry>(
            (int)Math.Min(pairCount, int.MaxValue));
        long counted = 0;
        for (var i = 0; i < objects.Length; i++)
        for (var j = i + 1; j < objects.Length; j++)
        {
            // Polls the budget once every 256 pairs, whenever the low eight bits of the counter
            // are zero.
            if ((++counted & 0xFF) == 0) _b.Poll();
            var a = objects[i];
            var b = objects[j];
            var row = PairUniverse.Row(_c, a, b, gapNames);
            var declarations = stated.TryGetValue((a, b), out var decl) ? decl.Count : 0;
            var crossing = cross.Contains((a, b));
            if (Structural && row == PairRow.NodeNode)
            {
                // structural-edge/1: every node pair carries exactly one
                // stated separation, facing either way. Crossing permission
                // is a segment fact; there is no node-node relation to uphold.
                if (declarations != 1 || crossing) throw Refuse(
                    declarations == 0 ? CompileRefusal.PairRelationMissing
                        : CompileRefusal.PairRelationDuplicated,
                    "node pair " + a + ", " + b + " needs exactly one stated"
                    + " separation under the structural family, has "
                    + Inv.S(declarations + (crossing ? 1 : 0)));
                // decl is non-null here because exactly one declaration was found.
                pairs.Add(new PairEntry(a, b, row, RelationKind.Separation, decl![0]));
                continue;
            }
            // Rows that need no stated choice take a fixed relation. Rows that need one must get
            // exactly one separation or one crossing permission.
            var needs = PairRows.NeedsSeparationChoice(row);
            if (!needs)
            {
                if (declarations > 0 || crossing) throw Refuse(
                    CompileRefusal.PairRelationIneligible,
                    "pair " + a + ", " + b + " (" + row + ") takes no stated relation");
                // Nodes of two bands are ordered by the fold, not by a
                // relation of their own.
                var relation = _fold is not null && row == PairRow.NodeNode
                    && BandOf((NodeId)a.Id) != BandOf((NodeId)b.Id)
                    ? RelationKind.Implied : PairUniverse.FixedRelation(row);
                pairs.Add(new PairEntry(a, b, row, relation, null));
                continue;
            }
            // Crossing permission is valid only on perpendicular segment pairs, and the row kind
            // is what decides that.
            if (crossing && row != PairRow.SegmentSegmentPerpendicular)
                throw Refuse(CompileRefusal.PairRelationIneligible,
                    "crossing permitted for " + a + ", " + b
                    + ", which are not perpendicular segments of different routes");
            // Example: one separation and no crossing gives a total of 1 and a Separation entry. A
            // separation plus a crossing permission gives 2 and is refused as duplicated.
            var total = declarations + (crossing ? 1 : 0);
            if (total == 0) throw Refuse(CompileRefusal.PairRelationMissing,
                "pair " + a + ", " + b + " (" + row + ") has no relation");
            if (total > 1) throw Refuse(CompileRefusal.PairRelationDuplicated,
                "pair " + a + ", " + b + " (" + row + ") has " + Inv.S(total) + " relations");
            pairs.Add(crossing
                ? new PairEntry(a, b, row, RelationKind.CrossingPermitted, null)
                : new PairEntry(a, b, row, RelationKind.Separation, decl![0]));
        }
        // A stated separation that no pair entry consumed is refused. This scans the whole table
        // once for each stated key.
        foreach (var key in stated.Keys)
            if (!pairs.Any(e => e.A.Equals(key.A) && e.B.Equals(key.B)))
                throw Refuse(CompileRefusal.UnknownObject,
                    "separation for a pair outside the universe");
        // The phase goes back to Compilation, so budget spent by later steps is attributed to it.
        _b.Phase = StagePhase.Compilation;
        return pairs.MoveToImmutable();
    }

    /// <summary>
    /// Maps admitted node and label sizes through the request's frame map into plan-frame half
    /// extents, reads each headed lane's thickness, and maps the inner rectangle. Every node,
    /// labelled edge and headed lane must have a size; any other entries in the maps are ignored.
    /// </summary>
    private void ReadSizes()
    {
        var map = _req.Map;
        foreach (var node in _req.Nodes)
        {
            if (!_sizes.Nodes.TryGetValue(node.Id, out var size)) throw Refuse(
                CompileRefusal.MissingSize, "node " + node.Id.Value);
            var plan = map.ToPlan(size);
            // Half refuses a size it cannot halve within the Dyadic range, so every half extent is
            // exact.
            _nodeHalf[node.Id] = (Half(plan.Width), Half(plan.Height));
        }
        foreach (var spec in _req.Edges.Where(e => e.HasLabel))
        {
            if (!_sizes.Labels.TryGetValue(spec.Id, out var size)) throw Refuse(
                CompileRefusal.MissingSize, "label " + spec.Id.Value);
            var plan = map.ToPlan(size);
            _labelHalf[spec.Id] = (Half(plan.Width), Half(plan.Height));
        }
        foreach (var lane in _req.Lanes.Where(l => l.HasHeader))
        {
            if (!_sizes.HeaderThickness.TryGetValue(lane.Id, out var thickness))
                throw Refuse(CompileRefusal.MissingSize, "header of " + lane.Id.Value);
            // The thickness is stored as admitted; unlike node and label sizes, it does not pass
            // through the map.
            _header[lane.Id] = thickness;
        }
        _inner = map.ToPlan(_sizes.Inner);
    }

    /// <summary>The origin stands at half the label's own extent along the
    /// carrier plus a clearance: on the first segment the departure length
    /// where the profile has clearances at d, else the box clearance; past
    /// the first corner the route clearance.</summary>
    private void CheckLabelStarts()
    {
        foreach (var choice in _c.Labels)
        {
            var step = _edge[choice.Edge].Word.Steps[choice.Carrier];
            // The carrier's travel axis decides whether the label's half width or half height
            // applies.
            var extent = step.Axis == Axis.X ? _labelHalf[choice.Edge].X : _labelHalf[choice.Edge].Y;
            // Example: a label 40 long on its carrier has a half extent of 20. On a later carrier
            // its Along offset must therefore reach 20 plus LabelToRoute. On the first carrier the
            // profile chooses between the departure length and LabelToBox.
            var clearance = choice.Carrier == 0
                ? ConventionProfiles.HasClearancesAtD(_c.Profile)
                    ? _c.DepartureLength : Convention.LabelToBox
                : Convention.LabelToRoute;
            var minimum = Add(extent, clearance);
            if (choice.Along < minimum) throw Refuse(CompileRefusal.LabelOffsetTooShort,
                "label of " + choice.Edge.Value + " offset " + choice.Along
                + " is below half its length plus " + clearance);
        }
    }

    /// <summary>
    /// Exact halving by scaling with 2^−1. A failure becomes a DomainExceeded refusal rather than a
    /// rounded value.
    /// </summary>
    private static Dyadic Half(Dyadic d)
    {
        var h = default(Dyadic);
        if (!d.TryScaleByPowerOfTwo(-1, out h))
            throw Refuse(CompileRefusal.DomainExceeded, "half of " + d);
        return h;
    }

    /// <summary>
    /// A sum that TryAdd cannot represent is refused as DomainExceeded.
    /// </summary>
    private static Dyadic Add(Dyadic a, Dyadic b)
    {
        var r = default(Dyadic);
        return Dyadic.TryAdd(a, b, out r) ? r
            : throw Refuse(CompileRefusal.DomainExceeded, a + " + " + b);
    }

    /// <summary>
    /// Subtraction as the addition of a negation, sharing Add's refusal.
    /// </summary>
    private static Dyadic Sub(Dyadic a, Dyadic b) => Add(a, -b);

    // ----------------------------------------------------------- variables

    private static Expr Plus(Expr e, Dyadic d) => new(e.Var, Add(e.Const, d));

    /// <summary>
    /// An Expr is an optional variable plus a constant offset. Const has no variable, V has no
    /// offset, and Plus shifts the offset using checked addition.
    /// </summary>
    private static Expr Const(Dyadic d) => new(null, d);

    private static Expr V(VarKey k) => new(k, Dyadic.Zero);

    /// <summary>
    /// A node's centre on one axis. Its extent, its place points and its output box are all built
    /// from this key.
    /// </summary>
    private static VarKey NodeVar(NodeId n, Axis a) => new(a, VarRole.NodeCentre, n);

    /// <summary>The map's reading of a place; the default side where it has
    /// none.</summary>
    private static Side PlanSide(FrameMap map, PhysicalPlace p)
    {
        PlaceMap.ToPlan(map, p).TryGetValue(out var side);
        return side;
    }

    /// <summary>
    /// Indexes _nodeHalf, so it is valid only after ReadSizes.
    /// </summary>
    private Dyadic HalfOf(NodeId n, Axis a) => a == Axis.X ? _nodeHalf[n].X : _nodeHalf[n].Y;

    /// <summary>The plan offset of a mark placed at <paramref name="s"/> from
    /// the node centre, along <paramref name="a"/>: half the outline along
    /// the side's own axis, zero along the other.</summary>
    private Dyadic PlaceOffset(NodeId n, Side s, Axis a)
        => s switch
        {
            Side.Left when a == Axis.X => -HalfOf(n, Axis.X),
            Side.Right when a == Axis.X => HalfOf(n, Axis.X),
            Side.Top when a == Axis.Y => -HalfOf(n, Axis.Y),
            Side.Bottom when a == Axis.Y => HalfOf(n, Axis.Y),
            _ => Dyadic.Zero,
        };

    /// <summary>The coordinate a mark placed at <paramref name="p"/> meets
    /// along <paramref name="a"/>: the node centre shifted by the place's
    /// offset.</summary>
    private Expr PlacePoint(NodeId n, PhysicalPlace p, Axis a)
        => Plus(V(NodeVar(n, a)), PlaceOffset(n, PlanSide(_req.Map, p), a));

    /// <summary>
    /// A segment's track is the one coordinate the segment holds constant. It is keyed on its track
    /// axis, so a word's tracks split between the X and Y systems.
    /// </summary>
    private static VarKey TrackVar(EdgeId e, int k, Step st)
        => new(st.TrackAxis, VarRole.Track, Refs.Segment(e, k));

    private Expr Track(EdgeId e, int k) => V(TrackVar(e, k, _edge[e].Word.Steps[k]));

    /// <summary>
    /// Along the segment's travel axis, the first segment starts at the source's place point and
    /// every later one at the previous segment's track.
    /// </summary>
    private Expr Start(EdgeId e, int k)
    {
        var choice = _edge[e];
        if (k != 0) return Track(e, k - 1);
        return PlacePoint(_req.Edge(e).From, choice.From, choice.Word.Steps[0].Axis);
    }

    /// <summary>
    /// The mirror of Start: the last segment ends at the target's place point, and every other
    /// segment at the next segment's track.
    /// </summary>
    private Expr End(EdgeId e, int k)
    {
        var choice = _edge[e];
        var last = choice.Word.Segments - 1;
        if (k != last) return Track(e, k + 1);
        return PlacePoint(_req.Edge(e).To, choice.To, choice.Word.Steps[last].Axis);
    }

    /// <summary>
    /// Boundary i is the lower X edge of lane i and the upper X edge of lane i − 1, so a request
    /// with L lanes uses boundaries 0 to L.
    /// </summary>
    private static VarKey Boundary(int i) => new(Axis.X, VarRole.LaneBoundary, Refs.Boundary(i));

    /// <summary>
    /// The edge shared by a headed lane's header and its body.
    /// </summary>
    private static VarKey HeaderVar(LaneId l) => new(Axis.Y, VarRole.HeaderEdge, Refs.Header(l));

    /// <summary>
    /// The label's centre; Extent adds the label's half size around it.
    /// </summary>
    private static VarKey LabelVar(EdgeId e, Axis a) => new(a, VarRole.LabelAnchor, Refs.Label(e));

    /// <summary>
    /// Gives an object's low and high coordinate on one axis; every separation and containment rule
    /// is built from these. Node and label boxes are centre ± half size. A segment collapses to its
    /// track on its track axis. Lane objects span boundary and pool variables. Any other kind is
    /// the constant inner rectangle.
    /// </summary>
    private (Expr Min, Expr Max) Extent(ObjRef o, Axis a)
    {
        switch (o.Kind)
        {
            case ObjKind.Node:
            {
                var n = (NodeId)o.Id;
                var centre = V(NodeVar(n, a));
                var half = HalfOf(n, a);
                return (Plus(centre, -half), Plus(centre, half));
            }
            case ObjKind.Segment:
            {
                var segment = (SegmentRef)o.Id;
                var step = _edge[segment.Edge].Word.Steps[segment.K];
                if (a == step.TrackAxis)
                {
                    var track = Track(segment.Edge, segment.K);
                    return (track, track);
                }
                var from = Start(segment.Edge, segment.K);
                var to = End(segment.Edge, segment.K);
                // Along its travel axis a segment runs from start to end when its sign is positive
                // and the other way otherwise, so Min is always the lower end.
                return step.Sign > 0 ? (from, to) : (to, from);
            }
            case ObjKind.Label:
            {
                var id = ((LabelRef)o.Id).Edge;
                var center = V(LabelVar(id, a));
                var half = a == Axis.X ? _labelHalf[id].X : _labelHalf[id].Y;
                return (Plus(center, -half), Plus(center, half));
            }
            case ObjKind.Lane or ObjKind.LaneBody or ObjKind.Header:
            {
                var lane = o.Kind == ObjKind.Header ? ((HeaderRef)o.Id).Lane : (LaneId)o.Id;
                var index = _req.LaneIndex(lane);
                // On X every lane object, header included, spans the lane's two boundaries.
                if (a == Axis.X) return (V(Boundary(index)), V(Boundary(index + 1)));
                var hasHeader = _req.Lanes[index].HasHeader;
                // Under shared ink with headers at the flow end the header
                // sits after the lane's node rows: the lane wraps both
                // members and the body touches the header.
                if (hasHeader && _req.Capability == AdmissionCapability.SharedInk
                    && _req.HeadersAtFlowEnd) return o.Kind switch
                {
                    ObjKind.Lane => (V(PoolStart), V(PoolEnd)),
                    ObjKind.LaneBody => (V(PoolStart), V(HeaderVar(lane))),
                    _ => (V(HeaderVar(lane)), V(PoolEnd)),
                };
                // With headers at the start, the header runs from PoolStart to the header edge and
                // the body from that edge to PoolEnd. A lane without a header has a body that
                // spans the whole pool.
                return o.Kind switch
                {
                    ObjKind.Lane => (V(PoolStart), V(PoolEnd)),
                    ObjKind.LaneBody => (hasHeader ? V(HeaderVar(lane)) : V(PoolStart), V(PoolEnd)),
                    _ => (V(PoolStart), V(HeaderVar(lane))),
                };
            }
            default:
                return a == Axis.X
                    ? (Const(_inner.MinX), Const(_inner.MaxX))
                    : (Const(_inner.MinY), Const(_inner.MaxY));
        }
    }

    /// <summary>
    /// Emits hi ≥ lo + w as one row meaning To − From ≥ Weight: the variables become To and From,
    /// and both constants move into the weight. Example: hi = x + 5, lo = y + 2 and w = 10 give x −
    /// y ≥ 10 − 5 + 2 = 7. Each row costs one budget step.
    /// </summary>
    private void Ge(Axis a, Expr hi, Expr lo, Dyadic w, Provenance p)
    {
        _b.Step();
        _out.Add((a, lo.Var, hi.Var, Add(Sub(w, hi.Const), lo.Const), p));
    }

    /// <summary>
    /// Equality as two opposite zero-weight rows, which holds the two expressions equal constants
    /// included.
    /// </summary>
    private void Eq(Axis a, Expr x, Expr y, Provenance p)
    {
        Ge(a, x, y, Dyadic.Zero, p);
        Ge(a, y, x, Dyadic.Zero, p);
    }

    /// <summary>
    /// The provenance records the relation's name, the rule and the objects involved.
    /// </summary>
    private static Provenance P(RelationKind r, ConstraintRule rule, params ObjRef[] objects)
        => new(r.ToString(), rule, objects.ToArray().ToImmutableArray());

    // --------------------------------------------------------- constraints

    private void Emit(ImmutableArray<PairEntry> pairs)
    {
        // Dispatches each entry by row kind. A switch takes the first matching case, so each
        // guarded case must stay above its unguarded form; for example, the structural NodeNode
        // case precedes the rank-based one.
        foreach (var p in pairs) switch (p.Row)
        {
            case PairRow.NodeNode when Structural:
                // structural-edge/1: the stated direction is read off the pair
                // order, not inferred from ranks.
                EmitStatedNodes(p, p.Separation!);
                break;
            case PairRow.NodeNode:
                EmitNodeNode(p);
                break;
            case PairRow.NodeSegmentIncident:
                EmitIncidence(p);
                break;
            case PairRow.SegmentSegmentSameGap:
                EmitTrackOrder(p);
                break;
            case PairRow.SegmentLabelCarrier:
                EmitCarrier(p);
                break;
            // A node of a folded candidate is held in its sub-column.
            case PairRow.NodeOwnBody when _fold is not null:
                EmitNodeInSubColumn(p, Convention.NodeToLane);
                break;
            case PairRow.NodeOwnBody:
                EmitNodeInBody(p);
                break;
            case PairRow.NodeInnerNoLanes when _fold is not null:
                EmitNodeInSubColumn(p, Dyadic.Zero);
                break;
            // Unfolded nodes of an unlaned request only need to stay within the inner rectangle.
            case PairRow.NodeInnerNoLanes:
                EmitInside(p, p.A, Dyadic.Zero);
                break;
            case PairRow.SegmentInner:
                EmitSegmentInInner(p);
                break;
            case PairRow.LabelInner:
                EmitInside(p, p.A, Dyadic.Zero);
                break;
            case PairRow.LaneOwnHeader:
                EmitHeaderInLane(p);
                break;
            case PairRow.LaneInner:
                EmitLaneInInner(p);
                break;
            default:
            {
                // The shared stated separation: symmetric by one emission
                // (Implied rows carry none).
                if (p.Relation == RelationKind.Separation
                    && p.Separation is { } shared) EmitStated(p, shared);
                break;
            }
        }
        // Each interior segment, neither first nor last, must be at least
        // Convention.InteriorSegment long in its direction of travel. First and last segments get
        // their minimums from EmitIncidence.
        foreach (var choice in _c.Edges)
            for (var i = 1; i < choice.Word.Segments - 1; i++)
            {
                var step = choice.Word.Steps[i];
                var handle = ObjRef.Segment(choice.Edge, i);
                var reason = new Provenance("SegmentLength",
                    ConstraintRule.InteriorSegmentLength, ImmutableArray.Create(handle));
                if (step.Sign > 0)
                    Ge(step.Axis, End(choice.Edge, i), Start(choice.Edge, i),
                        Convention.InteriorSegment, reason);
                else
                    Ge(step.Axis, Start(choice.Edge, i), End(choice.Edge, i),
                        Convention.InteriorSegment, reason);
            }
        // An alignment window keeps two centres within Convention.AlignmentWindow of each other,
        // through a − b ≥ −W and b − a ≥ −W.
        foreach (var window in _c.Windows)
        {
            var reason = new Provenance("R4Window", ConstraintRule.AlignmentWindow,
                ImmutableArray.Create(ObjRef.Node(window.A), ObjRef.Node(window.B)));
            var a = V(NodeVar(window.A, window.Axis));
            var b = V(NodeVar(window.B, window.Axis));
            Ge(window.Axis, a, b, -Convention.AlignmentWindow, reason);
            Ge(window.Axis, b, a, -Convention.AlignmentWindow, reason);
        }
        // A control restriction fixes a node centre on one axis to a constant.
        foreach (var control in _controls)
        {
            var reason = new Provenance("ControlRestriction", ConstraintRule.ControlRestriction,
                ImmutableArray.Create(ObjRef.Node(control.Node)));
            Eq(control.Axis, V(NodeVar(control.Node, control.Axis)),
                Const(control.Value), reason);
        }
        // The folded frame: each row's sub-columns sit in order between the
        // lane edges, at least a channel apart.
        if (_fold is not null) EmitSubColumns();
        // Tree spacing rows are emitted only when the candidate carries trees.
        if (!_c.Trees.IsEmpty) EmitTrees();
    }

    /// <summary>Each tree is a chain of spacing inequalities along its shift
    /// axis, measured outward from the shared anchor: a family tree's rides
    /// meet at one junction LT from the anchor (its straight member 19
    /// beyond), a plain tree's runs differ by 19 with the nearest LT from
    /// the anchor, a bus keeps every stem LT from the anchor, and a
    /// multiway tree has chains of its own.</summary>
    private void EmitTrees()
    {
        var lastSegment = Convention.LastSegment(_sizes.Rung);
        // generous depends only on whether the departure length is the default: 15 if it is, 9 for
        // any other accepted length. Stacked runs are spaced 19 apart.
        var generous = Dyadic.FromInteger(
            _c.DepartureLength == Convention.DepartureDefault ? 15L : 9L);
        // The junction keeps no less than the last segment of the rung.
        var junctionLt = lastSegment > generous ? lastSegment : generous;
        var junctionSpacing = Dyadic.FromInteger(19);
        foreach (var t in _c.Trees)
        {
            // The first member's anchor segment sets the axis for the whole tree.
            var first = _edge[t.Members[0]];
            var step = first.Word.Steps[t.AnchorSegment(first)];
            var axis = step.Axis;
            // outward is +1 when the place maps to Right or Bottom, where coordinates grow away
            // from the node, and −1 for any other side.
            var outward = PlanSide(_req.Map, t.Place) is Side.Right or Side.Bottom ? 1 : -1;
            var anchor = PlacePoint(t.Node, t.Place, axis);
            // The anchor-shared end of a member's anchor segment.
            Expr Sh(EdgeId m) => t.Join
                ? Start(m, t.AnchorSegment(_edge[m]))
                : End(m, t.AnchorSegment(_edge[m]));
            // Stack emits longer ≥ shorter + w when outward is +1 and shorter ≥ longer + w when it
            // is −1, so longer always reaches w further from the anchor. Example: outward −1 with
            // w = 19 gives shorter − longer ≥ 19.
            void Stack(Expr longer, Expr shorter, Dyadic w, string why)
            {
                var reason = new Provenance(why, ConstraintRule.TreeSpacing,
                    ImmutableArray.Create(ObjRef.Node(t.Node)));
                if (outward > 0) Ge(axis, longer, shorter, w, reason);
                else Ge(axis, shorter, longer, w, reason);
            }
            if (t.Family is not null)
            {
                // The rides are every member except the straight one. Stacking in both directions
                // with weight zero makes each ride's shared end equal to the first ride's.
                var ride = t.Members
                    .Where(m => !m.Equals(t.Straight)).ToList();
                // Every ride meets the first at one junction.
                for (var i = 1; i < ride.Count; i++)
                {
                    Stack(Sh(ride[i]), Sh(ride[0]), Dyadic.Zero, "one junction");
                    Stack(Sh(ride[0]), Sh(ride[i]), Dyadic.Zero, "one junction");
                }
                // The first ride's shared end, and therefore every ride's, stays at least LT
                // outward from the anchor.
                Stack(Sh(ride[0]), anchor, junctionLt, "the junction keeps LT from the anchor");
                if (t.Straight is { } straight)
                    Stack(Sh(straight), Sh(ride[0]), junctionSpacing,
                        "the straight member runs 19 beyond the junction");
                continue;
            }
            if (t.Multiway)
            {
                EmitMultiwayTree(t, anchor, outward, axis, junctionLt, junctionSpacing);
                continue;
            }
            // A plain tree orders its members. On a fork each next member's shared end lies 19
            // further out than the previous one; on a join, 19 nearer.
            if (!t.Bus && !t.ProcessFork)
                for (var i = 0; i + 1 < t.Members.Length; i++)
                {
                    var here = Sh(t.Members[i]);
                    var next = Sh(t.Members[i + 1]);
                    if (t.Join) Stack(here, next, junctionSpacing, "join runs decrease by 19");
                    else Stack(next, here, junctionSpacing, "fork runs increase by 19");
                }
            // Bus and process-fork trees skip the stacking above and instead hold every member's
            // shared end at least LT out from the anchor.
            if (t.Bus || t.ProcessFork)
            {
                foreach (var m in t.Members)
                    Stack(Sh(m), anchor, junctionLt, "a bus stem keeps LT");
                continue;
            }
            // LT runs from the anchor out to the nearest stacked segment:
            // the first on a fork, the last on a join.
            var nearest = t.Join ? t.Members[^1] : t.Members[0];
            Stack(Sh(nearest), anchor, junctionLt, "the nearest junction keeps LT");
        }
    }

    /// <summary>
    /// Separates two nodes of one band, or of an unfolded candidate. Different ranks stack
    /// vertically by the profile's rank gap; equal ranks sit side by side by the in-layer gap.
    /// </summary>
    private void EmitNodeNode(PairEntry p)
    {
        var a = (NodeId)p.A.Id;
        var b = (NodeId)p.B.Id;
        // Nodes of two bands are placed by the fold.
        if (_fold is not null && BandOf(a) != BandOf(b)) return;
        if (_rank[a] != _rank[b])
        {
            // In an unreversed band the lower rank takes the smaller Y, and a reversed band swaps
            // this. Example: ranks 1 and 4, unreversed: (1 < 4) == false is false, so A is upper
            // and B must start at least the rank gap past A's far edge.
            var reversed = _fold is not null && _fold.IsReversed(BandOf(a));
            var (upper, lower) = (_rank[a] < _rank[b]) == reversed
                ? (p.B, p.A) : (p.A, p.B);
            Ge(Axis.Y, Extent(lower, Axis.Y).Min, Extent(upper, Axis.Y).Max,
                ConventionProfiles.RankGap(_c.Profile, _c.DepartureLength),
                P(RelationKind.Separation, ConstraintRule.NodeRankGap, p.A, p.B));
            return;
        }
        // On the same rank the tuple (lane index, order position) decides left and right. For
        // example, (0, 2) against (0, 1) puts B on the left; a lower lane index always wins first.
        var aPlace = (_req.LaneIndex(_req.Node(a).Lane), _orderIndex[a]);
        var bPlace = (_req.LaneIndex(_req.Node(b).Lane), _orderIndex[b]);
        var (left, right) = aPlace.CompareTo(bPlace) >= 0 ? (p.B, p.A) : (p.A, p.B);
        Ge(Axis.X, Extent(right, Axis.X).Min, Extent(left, Axis.X).Max,
            Convention.InLayerGap,
            P(RelationKind.Separation, ConstraintRule.NodeInLayerGap, p.A, p.B));
    }

    /// <summary>
    /// Structural node pairs follow their stated separation regardless of ranks: the second-named
    /// object's near edge lies at least the in-layer gap past the first's far edge, on the stated
    /// axis.
    /// </summary>
    private void EmitStatedNodes(PairEntry p, SeparationChoice s)
    {
        var (first, second) = s.ABeforeB ? (p.A, p.B) : (p.B, p.A);
        Ge(s.Axis, Extent(second, s.Axis).Min, Extent(first, s.Axis).Max,
            Convention.InLayerGap,
            P(RelationKind.Separation, ConstraintRule.StatedNodeSeparation, p.A, p.B));
    }

    /// <summary>Reads a structural proposal's commitments, return evidence
    /// and hard inputs against the request.</summary>
    private void CheckProposal()
    {
        var proposal = Proposal!;
        // Return evidence is checked against the request's analysis, so a structural proposal
        // needs an analysis even when it has no returns.
        var analysis = _req.Analysis ?? throw Refuse(CompileRefusal.ReturnEvidenceMismatch,
            "the request carries no structural analysis");
        foreach (var commitment in proposal.Commitments)
        {
            _b.Step();
            if (_req.Edge(commitment.Edge) is null) throw Refuse(
                CompileRefusal.CommitmentMissing,
                "commitment for unknown edge " + commitment.Edge.Value);
            if (!Enum.IsDefined(commitment.Relation)) throw Refuse(
                CompileRefusal.CommitmentMissing,
                "edge " + commitment.Edge.Value + " names an undefined relation");
            // _commit must cover every request edge exactly once, because CheckEdges, FoldedOrder
            // and the lane checks index it without a guard.
            if (!_commit.TryAdd(commitment.Edge, commitment)) throw Refuse(
                CompileRefusal.CommitmentMissing,
                "edge " + commitment.Edge.Value + " has two commitments");
        }
        foreach (var spec in _req.Edges)
            if (!_commit.ContainsKey(spec.Id)) throw Refuse(
                CompileRefusal.CommitmentMissing,
                "edge " + spec.Id.Value + " has no commitment");
        var evidence = new Dictionary<EdgeId, ReturnEvidence>();
        foreach (var r in proposal.Returns)
        {
            _b.Step();
            // Each evidence record must match a natural return of the analysis and name the same
            // header. It must also belong to an edge committed as Return, or as SameRow when
            // SameRowReturns allows that.
            if (!evidence.TryAdd(r.Edge, r)) throw Refuse(
                CompileRefusal.ReturnEvidenceMismatch,
                "edge " + r.Edge.Value + " has two return records");
            var natural = analysis.Returns.FirstOrDefault(x => x.Edge.Equals(r.Edge))
                ?? throw Refuse(CompileRefusal.ReturnEvidenceMismatch,
                    "edge " + r.Edge.Value + " is not a natural return of the request");
            if (!natural.Header.Equals(r.Header)) throw Refuse(
                CompileRefusal.ReturnEvidenceMismatch,
                "edge " + r.Edge.Value + " returns to " + natural.Header.Value
                + ", not " + r.Header.Value);
            if (_commit.TryGetValue(r.Edge, out var committed)
                && committed.Relation != EdgeRelation.Return
                && (committed.Relation != EdgeRelation.SameRow || !SameRowReturns))
                throw Refuse(CompileRefusal.ReturnEvidenceMismatch,
                    "edge " + r.Edge.Value + " has return evidence but is committed "
                    + committed.Relation);
        }
        // The converse: every Return commitment must have a return record.
        foreach (var committed in _commit.Values)
            if (committed.Relation == EdgeRelation.Return && !evidence.ContainsKey(committed.Edge))
                throw Refuse(CompileRefusal.ReturnEvidenceMismatch,
                    "edge " + committed.Edge.Value + " is committed as a return without evidence");
        foreach (var pin in proposal.HardInputs.Pins)
        {
            _b.Step();
            if (_req.Node(pin.Node) is null) throw Refuse(CompileRefusal.UnknownObject,
                "pin on unknown node " + pin.Node.Value);
            // Pins are given in the slide frame and compared in the plan frame, after mapping
            // through the request's map.
            var planned = _req.Map.ToPlan(new Pt<Slide>(pin.CentreX, pin.CentreY));
            // A pin is honoured only by control restrictions holding the exact planned value on
            // each axis. For example, a pin mapped to (120, 40) needs an X control of 120 and a Y
            // control of 40 on that node.
            foreach (var (axis, value) in new[] { (Axis.X, planned.X), (Axis.Y, planned.Y) })
                if (!_controls.Any(c => c.Node.Equals(pin.Node) && c.Axis == axis && c.Value == value))
                    throw Refuse(CompileRefusal.HardInputNotHonoured,
                        "node " + pin.Node.Value + " is pinned at plan " + axis + " " + value
                        + ", and the proposal does not hold it there");
        }
        // Any obstacle refuses the proposal; the message names only the first one.
        if (proposal.HardInputs.Obstacles.Length > 0)
            throw Refuse(CompileRefusal.HardInputNotHonoured,
                "obstacle " + proposal.HardInputs.Obstacles[0].Id
                + ": this compiler has no relation for a foreign obstacle");
    }

    /// <summary>
    /// Turns a metric term into an expression on one axis, refusing any term that does not exist on
    /// that axis in this candidate.
    /// </summary>
    private Expr Term(MetricTerm t, Axis axis)
    {
        switch (t.Kind)
        {
            case MetricTermKind.Origin:
                return Const(Dyadic.Zero);
            case MetricTermKind.NodeCentre:
                if (t.Node is null || _req.Node(t.Node) is null)
                    throw Refuse(CompileRefusal.UnknownObject,
                        "metric term names an unknown node");
                return V(NodeVar(t.Node, axis));
            case MetricTermKind.LaneBoundary:
                // Boundaries run from 0 to the lane count, so index L is the far edge of the last
                // lane. An unlaned request has no boundaries.
                if (axis != Axis.X || t.Index < 0 || t.Index > _req.Lanes.Length
                    || _req.Lanes.Length == 0)
                    throw Refuse(CompileRefusal.UnknownObject,
                        "metric term names lane boundary " + Inv.S(t.Index) + " on " + axis);
                return V(Boundary(t.Index));
            case MetricTermKind.PoolStart:
            case MetricTermKind.PoolEnd:
                if (axis != Axis.Y || _req.Lanes.Length == 0)
                    throw Refuse(CompileRefusal.UnknownObject,
                        "metric term names a pool edge on " + axis + " or without lanes");
                return V(t.Kind == MetricTermKind.PoolStart ? PoolStart : PoolEnd);
            case MetricTermKind.Track:
                if (t.Edge is null || !_edge.TryGetValue(t.Edge, out var choice)
                    || t.Index < 0 || t.Index >= choice.Word.Segments
                    || choice.Word.Steps[t.Index].TrackAxis != axis)
                    throw Refuse(CompileRefusal.UnknownObject,
                        "metric term names no track of this candidate on " + axis);
                return Track(t.Edge, t.Index);
            default:
                throw Refuse(CompileRefusal.UnknownObject, "metric term of an undefined kind");
        }
    }

    /// <summary>
    /// Each restriction holds target = reference + offset exactly on its axis, with a provenance
    /// that names the restriction.
    /// </summary>
    private void EmitRestrictions()
    {
        foreach (var restriction in Proposal!.Restrictions)
        {
            if (!Enum.IsDefined(restriction.Axis)) throw Refuse(CompileRefusal.UnknownObject,
                "metric restriction " + restriction.Name + " names an undefined axis");
            var target = Term(restriction.Target, restriction.Axis);
            var reference = Term(restriction.Reference, restriction.Axis);
            Eq(restriction.Axis, target, Plus(reference, restriction.Offset),
                new Provenance("MetricRestriction:" + restriction.Name,
                    ConstraintRule.MetricRestriction, ImmutableArray<ObjRef>.Empty));
        }
    }

    /// <summary>
    /// Ties a route end to its node: the segment's track equals the place point on the track axis,
    /// and the segment must run a minimum length. A is read as the node and B as the segment.
    /// </summary>
    private void EmitIncidence(PairEntry p)
    {
        var node = (NodeId)p.A.Id;
        var segment = (SegmentRef)p.B.Id;
        var choice = _edge[segment.Edge];
        var spec = _req.Edge(segment.Edge);
        var segments = choice.Word.Segments;
        var step = choice.Word.Steps[segment.K];
        // Only segment 0 leaving the node counts as a departure. A one-segment edge therefore
        // meets its source as a departure and its target as an arrival.
        var departure = segment.K == 0 && spec.From.Equals(node);
        var place = departure ? choice.From : choice.To;
        // An arrival on a one-segment word is tagged StraightEquality, because that single track
        // meets both ends.
        var rule = !departure && segments == 1
            ? ConstraintRule.StraightEquality : ConstraintRule.IncidencePoint;
        Eq(step.TrackAxis, Track(segment.Edge, segment.K),
            PlacePoint(node, place, step.TrackAxis),
            P(RelationKind.Incidence, rule, p.A, p.B));
        var kind = _req.Node(node).Kind;
        // A departure that turns keeps the first-segment minimum for the node's kind. A straight
        // departure has no minimum unless the profile has clearances at D, and then it needs the
        // departure length plus the arrow length. An arrival keeps the rung's last-segment length.
        var minimum = departure
            ? segments > 1 ? Convention.FirstSegmentBeforeTurn(kind) : Dyadic.Zero
            : Convention.LastSegment(_sizes.Rung);
        if (departure && segments == 1 && ConventionProfiles.HasClearancesAtD(_c.Profile))
            minimum = Add(_c.DepartureLength, Convention.ArrowLength);
        var reason = P(RelationKind.Incidence, ConstraintRule.IncidenceNonEntry, p.A, p.B);
        var start = Start(segment.Edge, segment.K);
        var end = End(segment.Edge, segment.K);
        if (step.Sign > 0) Ge(step.Axis, end, start, minimum, reason);
        else Ge(step.Axis, start, end, minimum, reason);
        // A turning departure also keeps the candidate's departure length. Both rows bound the
        // same difference, so the larger minimum governs.
        if (departure && segments > 1)
        {
            var departureReason = P(RelationKind.Incidence, ConstraintRule.DepartureLength, p.A, p.B);
            if (step.Sign > 0) Ge(step.Axis, end, start, _c.DepartureLength, departureReason);
            else Ge(step.Axis, start, end, _c.DepartureLength, departureReason);
        }
    }

    /// <summary>
    /// Segments in one gap keep their listed order: the later-listed track lies at least
    /// RouteToRoute beyond the earlier one. Example: positions 3 for A and 1 for B put B first,
    /// giving track(A) − track(B) ≥ RouteToRoute.
    /// </summary>
    private void EmitTrackOrder(PairEntry p)
    {
        var a = (SegmentRef)p.A.Id;
        var b = (SegmentRef)p.B.Id;
        // CheckGaps matched each segment's track axis to its gap's, so A's axis serves for both
        // segments.
        var axis = _edge[a.Edge].Word.Steps[a.K].TrackAxis;
        var (first, second) = _gap[a].Position >= _gap[b].Position ? (b, a) : (a, b);
        Ge(axis, Track(second.Edge, second.K), Track(first.Edge, first.K),
            Convention.RouteToRoute,
            P(RelationKind.Separation, ConstraintRule.TrackOrder, p.A, p.B));
    }

    /// <summary>
    /// The clearance comes from Convention.StatedClearance for the two objects and the axis. A
    /// missing clearance throws InvalidOperationException, which is not one of the exceptions Core
    /// turns into a refusal.
    /// </summary>
    private void EmitStated(PairEntry p, SeparationChoice s)
    {
        var clearance = Convention.StatedClearance(_c, p.A, p.B, s.Axis)
            ?? throw new InvalidOperationException("no clearance for " + p.Row);
        var (first, second) = s.ABeforeB ? (p.A, p.B) : (p.B, p.A);
        Ge(s.Axis, Extent(second, s.Axis).Min, Extent(first, s.Axis).Max, clearance,
            P(RelationKind.Separation, ConstraintRule.StatedSeparation, p.A, p.B));
    }

    /// <summary>
    /// Pins a label to its carrier segment: its centre lies Along from the segment's start in the
    /// travel direction and on the track across it. On the last segment the label must then stop
    /// short of the route's end; on any other segment, the segment must be long enough to hold it.
    /// </summary>
    private void EmitCarrier(PairEntry p)
    {
        var segment = (SegmentRef)p.A.Id;
        var label = _label[segment.Edge];
        var step = _edge[segment.Edge].Word.Steps[segment.K];
        var start = Start(segment.Edge, segment.K);
        var end = End(segment.Edge, segment.K);
        // Along is measured in the travel direction, so a negative step subtracts it. With a start
        // at 100 and Along 30, the centre is at 130 on a positive step and at 70 on a negative
        // one.
        var along = step.Sign > 0 ? label.Along : -label.Along;
        Eq(step.Axis, V(LabelVar(segment.Edge, step.Axis)), Plus(start, along),
            P(RelationKind.Carrier, ConstraintRule.CarrierAlong, p.A, p.B));
        // Across is zero after CheckLabels, so this holds the label centre on the track whichever
        // side is chosen.
        var across = label.Side > 0 ? label.Across : -label.Across;
        Eq(step.TrackAxis, V(LabelVar(segment.Edge, step.TrackAxis)),
            Plus(Track(segment.Edge, segment.K), across),
            P(RelationKind.Carrier, ConstraintRule.CarrierAcross, p.A, p.B));
        var half = step.Axis == Axis.X ? _labelHalf[segment.Edge].X : _labelHalf[segment.Edge].Y;
        var centre = V(LabelVar(segment.Edge, step.Axis));
        // On the last segment the label's far edge must stop at least LabelTerminalZone before the
        // route's end.
        if (segment.K == _edge[segment.Edge].Word.Segments - 1)
        {
            var zone = P(RelationKind.Carrier, ConstraintRule.TerminalZone, p.A, p.B);
            if (step.Sign > 0) Ge(step.Axis, end, Plus(centre, half), Convention.LabelTerminalZone, zone);
            else Ge(step.Axis, Plus(centre, -half), end, Convention.LabelTerminalZone, zone);
            return;
        }
        // On any other segment, the segment must be at least Along + half + LabelToRoute long, so
        // the label and its clearance fit within it.
        var holds = Add(Add(label.Along, half), Convention.LabelToRoute);
        var reason = P(RelationKind.Carrier, ConstraintRule.CarrierHolds, p.A, p.B);
        if (step.Sign > 0) Ge(step.Axis, end, start, holds, reason);
        else Ge(step.Axis, start, end, holds, reason);
    }

    /// <summary>
    /// Keeps a node inside its lane body, at least NodeToLane clear of every body edge, on both
    /// axes.
    /// </summary>
    private void EmitNodeInBody(PairEntry p)
    {
        var reason = P(RelationKind.Containment, ConstraintRule.ContainmentEdge, p.A, p.B);
        foreach (var axis in new[] { Axis.X, Axis.Y })
        {
            var (min, max) = Extent(p.A, axis);
            var (bodyMin, bodyMax) = Extent(p.B, axis);
            Ge(axis, min, bodyMin, Convention.NodeToLane, reason);
            Ge(axis, bodyMax, max, Convention.NodeToLane, reason);
        }
    }

    /// <summary>
    /// Numbers sub-column edges as (lane · bands + position) · 2 + side. With 3 bands, lane 1,
    /// position 2 and side 1, that gives (3 + 2) · 2 + 1 = 11. The SubColumnBoundary role separates
    /// these keys from lane boundaries that share a number.
    /// </summary>
    private VarKey SubVar(int lane, int position, int side)
        => new(Axis.X, VarRole.SubColumnBoundary,
            Refs.Boundary((lane * _fold!.BandCount + position) * 2 + side));

    private bool Laned => _req.Lanes.Length > 0;

    /// <summary>
    /// Without lanes, the outermost sub-column edges are the inner rectangle's constant edges
    /// rather than variables.
    /// </summary>
    private Expr SubLo(int lane, int position)
        => Laned || position != 0 ? V(SubVar(lane, position, 0)) : Const(_inner.MinX);

    private Expr SubHi(int lane, int position)
        => Laned || position != _fold!.BandCount - 1
            ? V(SubVar(lane, position, 1)) : Const(_inner.MaxX);

    /// <summary>The gap between neighbouring sub-columns: the in-layer gap
    /// less both insets, never negative.</summary>
    private Dyadic Channel(Dyadic inset)
    {
        // Example: with a zero inset the channel is the whole in-layer gap, and once twice the
        // inset reaches the gap the channel is zero.
        var width = Sub(Convention.InLayerGap, Add(inset, inset));
        return width.Sign <= 0 ? Dyadic.Zero : width;
    }

    /// <summary>
    /// Holds a folded node inside its band's sub-column on X and inside its container on Y, both by
    /// the inset. An unlaned request uses lane 0.
    /// </summary>
    private void EmitNodeInSubColumn(PairEntry p, Dyadic inset)
    {
        var node = (NodeId)p.A.Id;
        var lane = Laned ? _req.LaneIndex(_req.Node(node).Lane) : 0;
        var position = _position[BandOf(node)];
        var (minX, maxX) = Extent(p.A, Axis.X);
        var column = P(RelationKind.Containment, ConstraintRule.SubColumnContainment, p.A, p.B);
        Ge(Axis.X, minX, SubLo(lane, position), inset, column);
        Ge(Axis.X, SubHi(lane, position), maxX, inset, column);
        var edge = P(RelationKind.Containment, ConstraintRule.ContainmentEdge, p.A, p.B);
        var (minY, maxY) = Extent(p.A, Axis.Y);
        // p.B's extent gives the container's range on Y.
        var (outerMinY, outerMaxY) = Extent(p.B, Axis.Y);
        Ge(Axis.Y, minY, outerMinY, inset, edge);
        Ge(Axis.Y, outerMaxY, maxY, inset, edge);
    }

    /// <summary>
    /// For each lane, or once when there are no lanes, the sub-columns fill the lane in band order.
    /// The first starts at or after the lane's low boundary and the last ends at or before its high
    /// one. Each has non-negative width, and neighbours are at least a channel apart.
    /// </summary>
    private void EmitSubColumns()
    {
        var bands = _fold!.BandCount;
        // Laned requests use the NodeToLane inset that NodeOwnBody rows pass to
        // EmitNodeInSubColumn; unlaned requests use zero, as NodeInnerNoLanes rows do. A positive
        // channel plus both insets therefore equals the in-layer gap.
        var inset = Laned ? Convention.NodeToLane : Dyadic.Zero;
        var channel = Channel(inset);
        var lanes = Laned ? _req.Lanes.Length : 1;
        for (var lane = 0; lane < lanes; lane++)
        {
            var owner = Laned ? ObjRef.Lane(_req.Lanes[lane].Id) : ObjRef.Inner;
            var order = P(RelationKind.Containment, ConstraintRule.SubColumnOrder, owner);
            var width = P(RelationKind.Containment, ConstraintRule.SubColumnWidth, owner);
            if (Laned)
            {
                Ge(Axis.X, SubLo(lane, 0), V(Boundary(lane)), Dyadic.Zero, order);
                Ge(Axis.X, V(Boundary(lane + 1)), SubHi(lane, bands - 1), Dyadic.Zero, order);
            }
            for (var position = 0; position < bands; position++)
            {
                Ge(Axis.X, SubHi(lane, position), SubLo(lane, position), Dyadic.Zero, width);
                if (position + 1 < bands)
                    Ge(Axis.X, SubLo(lane, position + 1), SubHi(lane, position), channel, order);
            }
        }
    }

    /// <summary>
    /// Declares only the edges that are variables, skipping the constant outer edges of an unlaned
    /// fold.
    /// </summary>
    private IEnumerable<VarKey> SubColumnVariables()
    {
        var bands = _fold!.BandCount;
        var lanes = Laned ? _req.Lanes.Length : 1;
        for (var lane = 0; lane < lanes; lane++)
        for (var position = 0; position < bands; position++)
        {
            if (SubLo(lane, position).Var is { } lo) yield return lo;
            if (SubHi(lane, position).Var is { } hi) yield return hi;
        }
    }

    /// <summary>
    /// Keeps the given object inside the inner rectangle by the clearance on both axes; p supplies
    /// only the provenance.
    /// </summary>
    private void EmitInside(PairEntry p, ObjRef inner, Dyadic clearance)
    {
        var reason = P(RelationKind.Containment, ConstraintRule.ContainmentEdge, p.A, p.B);
        foreach (var axis in new[] { Axis.X, Axis.Y })
        {
            var (min, max) = Extent(inner, axis);
            var (boundMin, boundMax) = Extent(ObjRef.Inner, axis);
            Ge(axis, min, boundMin, clearance, reason);
            Ge(axis, boundMax, max, clearance, reason);
        }
    }

    /// <summary>
    /// Only the track is contained: it stays half a stroke inside the inner rectangle on its track
    /// axis. The travel extent is left to the segment's end points.
    /// </summary>
    private void EmitSegmentInInner(PairEntry p)
    {
        var segment = (SegmentRef)p.A.Id;
        var axis = _edge[segment.Edge].Word.Steps[segment.K].TrackAxis;
        var reason = P(RelationKind.Containment, ConstraintRule.ContainmentEdge, p.A, p.B);
        var track = Track(segment.Edge, segment.K);
        var (min, max) = Extent(ObjRef.Inner, axis);
        Ge(axis, track, min, Convention.HalfStroke, reason);
        Ge(axis, max, track, Convention.HalfStroke, reason);
    }

    /// <summary>
    /// Under shared ink with headers at the flow end, the header edge sits its thickness before
    /// PoolEnd and must not pass PoolStart. Otherwise it sits its thickness past PoolStart and must
    /// not pass PoolEnd.
    /// </summary>
    private void EmitHeaderInLane(PairEntry p)
    {
        var lane = (LaneId)p.A.Id;
        if (_req.Capability == AdmissionCapability.SharedInk && _req.HeadersAtFlowEnd)
        {
            Eq(Axis.Y, V(HeaderVar(lane)), Plus(V(PoolEnd), -_header[lane]),
                P(RelationKind.Containment, ConstraintRule.HeaderThickness, p.A, p.B));
            Ge(Axis.Y, V(HeaderVar(lane)), V(PoolStart), Dyadic.Zero,
                P(RelationKind.Containment, ConstraintRule.ContainmentEdge, p.A, p.B));
            return;
        }
        Eq(Axis.Y, V(HeaderVar(lane)), Plus(V(PoolStart), _header[lane]),
            P(RelationKind.Containment, ConstraintRule.HeaderThickness, p.A, p.B));
        Ge(Axis.Y, V(PoolEnd), V(HeaderVar(lane)), Dyadic.Zero,
            P(RelationKind.Containment, ConstraintRule.ContainmentEdge, p.A, p.B));
    }

    /// <summary>
    /// Keeps a lane within the inner rectangle on both axes and gives it non-negative width. A
    /// headed lane with a recorded minimum cross extent must be at least that wide.
    /// </summary>
    private void EmitLaneInInner(PairEntry p)
    {
        var reason = P(RelationKind.Containment, ConstraintRule.ContainmentEdge, p.A, p.B);
        foreach (var axis in new[] { Axis.X, Axis.Y })
        {
            var (min, max) = Extent(p.A, axis);
            var (innerMin, innerMax) = Extent(ObjRef.Inner, axis);
            Ge(axis, min, innerMin, Dyadic.Zero, reason);
            Ge(axis, innerMax, max, Dyadic.Zero, reason);
        }
        var (left, right) = Extent(p.A, Axis.X);
        Ge(Axis.X, right, left, Dyadic.Zero,
            P(RelationKind.Containment, ConstraintRule.LaneWidth, p.A, p.B));
        var lane = (LaneId)p.A.Id;
        if (_sizes.HeaderMinimumCross.TryGetValue(lane, out var cross)
            && _req.Lanes[_req.LaneIndex(lane)].HasHeader)
            Ge(Axis.X, right, left, cross,
                P(RelationKind.Containment, ConstraintRule.HeaderCrossExtent, p.A, p.B));
    }

    /// <summary>
    /// Ties every node's Y centre to a row variable, so all nodes of one row share one centre line.
    /// The rows are per rank when unfolded and per (band, rank) when folded.
    /// </summary>
    private void EmitRows()
    {
        foreach (var node in _req.Nodes)
        {
            var row = _fold is null
                ? _rowIndex[_rank[node.Id]]
                : _foldRow[(BandOf(node.Id), _rank[node.Id])];
            Eq(Axis.Y, V(NodeVar(node.Id, Axis.Y)), V(RowVar(row)),
                new Provenance("Row", ConstraintRule.RowCentre,
                    ImmutableArray.Create(ObjRef.Node(node.Id))));
        }
    }

    /// <summary>
    /// Row keys reuse the boundary numbering, under the Row role.
    /// </summary>
    private static VarKey RowVar(int index) => new(Axis.Y, VarRole.Row, Refs.Boundary(index));

    /// <summary>The atoms of the output record in their written order, each
    /// bound to the variable that sets it or to none.</summary>
    private ImmutableArray<AtomRef> Atoms()
    {
        var atoms = ImmutableArray.CreateBuilder<AtomRef>();
        // K adds a constant atom with no variable; C binds an atom to the variable that sets it.
        void K(string what) => atoms.Add(new AtomRef(what, null));
        void C(string what, VarKey variable) => atoms.Add(new AtomRef(what, variable));
        K("node count");
        foreach (var node in _req.Nodes)
        {
            K("node id " + node.Id.Value);
            // Both edges of a node box bind to its centre, since the size is fixed and the centre
            // alone moves them.
            C("node " + node.Id.Value + " MinX", NodeVar(node.Id, Axis.X));
            C("node " + node.Id.Value + " MinY", NodeVar(node.Id, Axis.Y));
            C("node " + node.Id.Value + " MaxX", NodeVar(node.Id, Axis.X));
            C("node " + node.Id.Value + " MaxY", NodeVar(node.Id, Axis.Y));
            K("node font");
            K("node line count");
        }
        K("route count");
        foreach (var choice in _c.Edges)
        {
            var id = choice.Edge.Value;
            K("route id " + id);
            K("route fromSide");
            K("route toSide");
            K("route point count");
            var spec = _req.Edge(choice.Edge);
            var segments = choice.Word.Segments;
            // A route's first and last points bind to the node centres. Corner m binds to the
            // tracks of segments m − 1 and m, one per axis.
            C("route " + id + " P0.X", NodeVar(spec.From, Axis.X));
            C("route " + id + " P0.Y", NodeVar(spec.From, Axis.Y));
            for (var m = 1; m < segments; m++)
            {
                var before = TrackVar(choice.Edge, m - 1, choice.Word.Steps[m - 1]);
                var after = TrackVar(choice.Edge, m, choice.Word.Steps[m]);
                // Of the two neighbouring tracks, the one keyed on X gives the corner's X and the
                // other gives its Y.
                var x = before.Axis == Axis.X ? before : after;
                var y = before.Axis == Axis.Y ? before : after;
                C("route " + id + " P" + m + ".X", x);
                C("route " + id + " P" + m + ".Y", y);
            }
            C("route " + id + " P" + segments + ".X", NodeVar(spec.To, Axis.X));
            C("route " + id + " P" + segments + ".Y", NodeVar(spec.To, Axis.Y));
        }
        K("label count");
        foreach (var spec in _req.Edges.Where(e => e.HasLabel))
        {
            K("label id " + spec.Id.Value);
            C("label " + spec.Id.Value + " MinX", LabelVar(spec.Id, Axis.X));
            C("label " + spec.Id.Value + " MinY", LabelVar(spec.Id, Axis.Y));
            C("label " + spec.Id.Value + " MaxX", LabelVar(spec.Id, Axis.X));
            C("label " + spec.Id.Value + " MaxY", LabelVar(spec.Id, Axis.Y));
            K("label font");
        }
        K("lane count");
        // Lanes are written in ordinal id order, while their boundaries follow request order
        // through LaneIndex.
        foreach (var lane in _req.Lanes.OrderBy(l => l.Id, LaneId.Ordinal))
        {
            var index = _req.LaneIndex(lane.Id);
            K("lane id " + lane.Id.Value);
            C("lane " + lane.Id.Value + " MinX", Boundary(index));
            C("lane " + lane.Id.Value + " MinY", PoolStart);
            C("lane " + lane.Id.Value + " MaxX", Boundary(index + 1));
            C("lane " + lane.Id.Value + " MaxY", PoolEnd);
            K("lane header flag");
            if (lane.HasHeader)
            {
                var atEnd = _req.Capability == AdmissionCapability.SharedInk
                    && _req.HeadersAtFlowEnd;
                C("header " + lane.Id.Value + " MinX", Boundary(index));
                // At the flow end a header spans from its edge to PoolEnd; otherwise it spans from
                // PoolStart to its edge, as EmitHeaderInLane places it.
                C("header " + lane.Id.Value + " MinY", atEnd ? HeaderVar(lane.Id) : PoolStart);
                C("header " + lane.Id.Value + " MaxX", Boundary(index + 1));
                C("header " + lane.Id.Value + " MaxY", atEnd ? PoolEnd : HeaderVar(lane.Id));
            }
            K("lane header font flag");
            if (lane.HasHeader) K("lane header font");
        }
        return atoms.ToImmutable();
    }

    /// <summary>One axis of the compiled candidate: its variables (atom
    /// order first, then the rest sorted), the route-length objective's
    /// coefficients and constant, and its numbered constraints.</summary>
    private CompiledAxis Finish(Axis axis, ImmutableArray<AtomRef> atoms)
    {
        var rows = _out.Where(o => o.Axis == axis).ToList();
        var coef = new Dictionary<VarKey, long>();
        var constant = Dyadic.Zero;
        // Route length: each segment on this axis adds sign · (end − start). The end's variable
        // gains the sign, the start's loses it, and the constant parts collect into one constant.
        // Example: a positive step from x + 3 to y + 10 adds +1 to y, −1 to x and 7 to the
        // constant.
        foreach (var choice in _c.Edges)
            for (var k = 0; k < choice.Word.Segments; k++)
            {
                var step = choice.Word.Steps[k];
                if (step.Axis != axis) continue;
                var end = End(choice.Edge, k);
                var start = Start(choice.Edge, k);
                if (end.Var is { } to) coef[to] = coef.GetValueOrDefault(to) + step.Sign;
                if (start.Var is { } from) coef[from] = coef.GetValueOrDefault(from) - step.Sign;
                var length = Sub(end.Const, start.Const);
                constant = Add(constant, step.Sign > 0 ? length : -length);
            }
        // The declared set covers every variable the candidate defines, uses in a row or uses in
        // the objective, so none is dropped from the order.
        var declared = new HashSet<VarKey>(DeclaredVariables(axis).Concat(RowVariables(axis)));
        foreach (var row in rows)
        {
            if (row.From is { } from) declared.Add(from);
            if (row.To is { } to) declared.Add(to);
        }
        foreach (var key in coef.Keys) declared.Add(key);
        var order = new List<VarKey>();
        var seen = new HashSet<VarKey>();
        // Variables bound by output atoms come first, in atom order; the rest follow sorted by
        // VarKey.
        foreach (var atom in atoms)
            if (atom.Variable is { } variable && variable.Axis == axis
                && declared.Contains(variable) && seen.Add(variable))
                order.Add(variable);
        order.AddRange(declared.Where(v => !seen.Contains(v))
            .OrderBy(v => v, Comparer<VarKey>.Create((p, q) => p.CompareTo(q))));
        // A constraint id is the axis letter plus the row's index among this axis's rows in four
        // digits, so the third X row is x0002. Changing the emission order renumbers the rows.
        var constraints = rows.Select((o, i) => new CompiledConstraint(
                (axis == Axis.X ? "x" : "y") + i.ToString("D4", CultureInfo.InvariantCulture),
                o.From, o.To, o.Weight, o.Reason))
            .ToImmutableArray();
        // Coefficients line up with the variable order, and a variable absent from the objective
        // gets 0.
        return new CompiledAxis(axis, order.ToImmutableArray(),
            order.Select(v => coef.GetValueOrDefault(v)).ToImmutableArray(),
            constant, constraints);
    }

    /// <summary>
    /// Lists every variable the candidate defines on one axis: node centres, tracks on this axis,
    /// and label centres. For a fold on X it adds the sub-column edges. A laned request also has
    /// boundaries 0 to L on X, and pool and header edges on Y.
    /// </summary>
    private IEnumerable<VarKey> DeclaredVariables(Axis axis)
    {
        foreach (var node in _req.Nodes) yield return NodeVar(node.Id, axis);
        foreach (var choice in _c.Edges)
            for (var k = 0; k < choice.Word.Segments; k++)
                if (choice.Word.Steps[k].TrackAxis == axis)
                    yield return TrackVar(choice.Edge, k, choice.Word.Steps[k]);
        foreach (var spec in _req.Edges.Where(e => e.HasLabel))
            yield return LabelVar(spec.Id, axis);
        if (_fold is not null && axis == Axis.X)
            foreach (var variable in SubColumnVariables()) yield return variable;
        if (_req.Lanes.Length == 0) yield break;
        if (axis == Axis.X)
        {
            for (var i = 0; i <= _req.Lanes.Length; i++) yield return Boundary(i);
            yield break;
        }
        yield return PoolStart;
        yield return PoolEnd;
        foreach (var lane in _req.Lanes.Where(l => l.HasHeader))
            yield return HeaderVar(lane.Id);
    }

    /// <summary>
    /// Row variables exist only on Y, one per index of whichever row numbering is active.
    /// </summary>
    private IEnumerable<VarKey> RowVariables(Axis axis)
    {
        if (axis != Axis.Y) yield break;
        if (_fold is not null)
            foreach (var row in _foldRow.Values) yield return RowVar(row);
        else
            foreach (var row in _rowIndex.Values) yield return RowVar(row);
    }

    /// <summary>A multiway tree: every member that turns runs its first
    /// segment LT outward from the anchor; on each side, the members that
    /// continue past a second segment stack their second segments 19 apart,
    /// while the last member turning to that side stays free.</summary>
    private void EmitMultiwayTree(TreeChoice t, Expr anchor, int outward,
        Axis axis, Dyadic lt, Dyadic spacing)
    {
        var reason = new Provenance("multiway-split/1",
            ConstraintRule.TreeSpacing, ImmutableArray.Create(ObjRef.Node(t.Node)));
        foreach (var m in t.Members)
        {
            _b.Step();
            // A member with a single segment never turns and takes no LT row.
            if (_edge[m].Word.Segments < 2) continue;
            if (outward > 0) Ge(axis, End(m, 0), anchor, lt, reason);
            else Ge(axis, anchor, End(m, 0), lt, reason);
        }
        // Each side, −1 and then +1, is handled separately, chosen by the sign of the second step.
        foreach (var innerSign in new[] { -1, 1 })
        {
            EdgeId? prior = null;
            EdgeId? innerAnchor = null;
            // innerAnchor is the last member, in member order, whose second step turns to this
            // side; it is excluded from the stacking below.
            foreach (var m in t.Members)
                if (_edge[m].Word.Segments >= 2
                    && _edge[m].Word.Steps[1].Sign == innerSign)
                    innerAnchor = m;
            // The first stacked member starts from its own turn; each next
            // one stands 19 beyond the previous.
            foreach (var m in t.Members)
            {
                _b.Step();
                // A member with fewer than three segments does not continue past its second
                // segment and is not stacked.
                if (_edge[m].Word.Segments < 3) continue;
                var step = _edge[m].Word.Steps[1];
                if (step.Sign != innerSign || m.Equals(innerAnchor)) continue;
                var axis2 = step.Axis;
                // The first stacked member measures from its own turn. Each later one measures
                // from the previous stacked member's second-segment end, 19 further in the side's
                // direction.
                var prevEnd = prior is null ? Start(m, 1) : End(prior, 1);
                if (innerSign > 0)
                    Ge(axis2, End(m, 1), prevEnd, spacing, reason);
                else
                    Ge(axis2, prevEnd, End(m, 1), spacing, reason);
                prior = m;
            }
        }
    }
}
}
