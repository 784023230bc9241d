using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Immutable;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// loose-banded-layout/2's placement proposer over the analysed loose scene.  The
/// structural fields stay immutable and are shared with every bound state; the drawing —
/// the attachments, the band order, the plans, extents and boxes, and the natural-order
/// rows — is held per bound key.
/// </summary>
public sealed partial class LooseTwoScene
{
    private LooseTwoScene(
        LooseTwoAnalysis analysis,
        ImmutableArray<int> bands,
        FrameMap map,
        ImmutableDictionary<NodeId, (ShapeKind, Size<Slide>, Dyadic, long?)> nodes,
        ImmutableDictionary<EdgeId, (EdgeSpec Spec, Size<Slide>? Intrinsic, Dyadic? Length)> edges,
        Rect<Slide> pool, Dyadic before, Dyadic after, Rect<Slide> residual,
        ImmutableArray<NodeSpec> sized, ImmutableArray<LooseTwoComponent> attached,
        ImmutableArray<ImmutableArray<int>> peers,
        ImmutableDictionary<NodeId, (Dyadic, Dyadic)> neighbours,
        ImmutableArray<int> unattachedBefore, ImmutableArray<int> unattachedAfter,
        long attachedMembers, long attachedLinks, string key,
        ImmutableArray<ImmutableArray<NodeId>> groups, OrdinalVector firstOrder, int groupDigits,
        ImmutableArray<int> hintGaps, ImmutableArray<int> gapRuns,
        ImmutableDictionary<EdgeId, ParallelGroup> parallel,
        Dyadic outerBefore, Dyadic outerAfter)
    {
        // The structural fields are fixed here once per analysis and are never reassigned; binding
        // builds a new object instead.
        _parallel = parallel;
        _outerBefore = outerBefore;
        _outerAfter = outerAfter;
        Analysis = analysis;
        Bands = bands;
        Map = map;
        Nodes = nodes;
        Edges = edges;
        Pool = pool;
        BeforeThickness = before;
        AfterThickness = after;
        Residual = residual;
        SizedNodes = sized;
        Attached = attached;
        _peers = peers;
        Neighbours = neighbours;
        _unattachedBefore = unattachedBefore;
        _unattachedAfter = unattachedAfter;
        _attachedMembers = attachedMembers;
        _attachedLinks = attachedLinks;
        Key = key;
        _groups = groups;
        FirstOrder = firstOrder;
        GroupDigits = groupDigits;
        _hintGap = hintGaps;
        GapRuns = gapRuns;
        // An unbound scene starts with empty vectors and arrays. OrderRank then returns -1 and
        // GapOf returns 0 for unattached components, because both test for empty before indexing.
        Attachments = new OrdinalVector([]);
        BandOrder = new OrdinalVector([]);
        OrderRows = [];
        _rank = [];
        _gapOf = [];
        Plans = [];
        Extents = [];
        Boxes = [];
        _byPosition = [];
        _offsets = [];
        _extent = [];
    }

    /// <summary>The analysis the drawing belongs to.</summary>
    public LooseTwoAnalysis Analysis { get; }

    /// <summary>
    /// The rank of every used component under the chosen natural order, or <c>-1</c>
    /// when no order is bound.
    /// </summary>
    public int OrderRank(int component) =>
        _rank.IsDefaultOrEmpty ? -1 : _rank[component];

    /// <summary>One key's drawing plan — the field object is not modified.</summary>
    private LooseTwoScene(
        LooseTwoScene from, OrdinalVector vector, Dyadic d, ImmutableArray<LooseTwoPlan> plans,
        ImmutableArray<LooseTwoPlan> byPosition,
        ImmutableArray<ImmutableArray<Dyadic>> offsets, ImmutableArray<(Dyadic, Dyadic)> extent,
        ImmutableArray<(NodeId Node, Dyadic Position, Dyadic Size,
            ImmutableArray<NodeId> Slot)> extents,
        ImmutableArray<(NodeId Node, int Component, NodeId Track, Dyadic XLow,
            Dyadic XHigh, Dyadic ChromLow, Dyadic ChromHigh)> boxes,
        HashSet<(NodeId Node, Side Side)> reserved,
        Dictionary<NodeId, (int Offset, int Length)> ends,
        OrdinalVector order, ImmutableArray<(NodeId, NodeId, Dyadic)> rows,
        ImmutableArray<int> rank, ImmutableArray<int> gapOf)
    {
        // The structural fields are copied by reference from the unbound scene, so every bound
        // state shares them and binding never alters the source object.
        _parallel = from._parallel;
        _outerBefore = from._outerBefore;
        _outerAfter = from._outerAfter;
        Analysis = from.Analysis;
        Bands = from.Bands;
        Map = from.Map;
        Nodes = from.Nodes;
        Edges = from.Edges;
        Pool = from.Pool;
        BeforeThickness = from.BeforeThickness;
        AfterThickness = from.AfterThickness;
        Residual = from.Residual;
        SizedNodes = from.SizedNodes;
        Attached = from.Attached;
        _peers = from._peers;
        Neighbours = from.Neighbours;
        _unattachedBefore = from._unattachedBefore;
        _unattachedAfter = from._unattachedAfter;
        _attachedMembers = from._attachedMembers;
        _attachedLinks = from._attachedLinks;
        Key = from.Key;
        _groups = from._groups;
        FirstOrder = from.FirstOrder;
        GroupDigits = from.GroupDigits;
        _hintGap = from._hintGap;
        GapRuns = from.GapRuns;
        // Everything from here on belongs to one bound key and replaces the empty values the
        // unbound constructor set.
        Attachments = vector;
        BandOrder = order;
        OrderRows = rows;
        _rank = rank;
        _gapOf = gapOf;
        // IsBound is set only by this constructor. An unbound scene keeps it false, leaves BoundD
        // null, and leaves _reserved and _ends unset.
        IsBound = true;
        BoundD = d;
        Plans = plans;
        Extents = extents;
        Boxes = boxes;
        _byPosition = byPosition;
        _offsets = offsets;
        _extent = extent;
        _reserved = reserved;
        _ends = ends;
    }

    /// <summary>
    /// The chosen first gap of every used component under the chosen order, <c>0</c> when
    /// none is chosen, or <c>-1</c> for an attached component, which it places nowhere.
    /// </summary>
    public int GapOf(int component) =>
        !Analysis.Components[component].Attached
            ? (_gapOf.IsDefaultOrEmpty || _gapOf[component] < 0 ? 0 : _gapOf[component])
            : -1;

    /// <summary>The band ranks of the scene.</summary>
    public ImmutableArray<int> Bands { get; }

    /// <summary>The frame map the scene is drawn in.</summary>
    public FrameMap Map { get; }

    /// <summary>Each analysed node's shape kind, size, extent and optional weight.</summary>
    public ImmutableDictionary<NodeId, (ShapeKind, Size<Slide>, Dyadic, long?)> Nodes { get; }

    /// <summary>Each analysed link's spec, intrinsic size and length.</summary>
    public ImmutableDictionary<EdgeId, (EdgeSpec Spec, Size<Slide>? Intrinsic, Dyadic? Length)> Edges { get; }

    /// <summary>The pool rectangle of the scene.</summary>
    public Rect<Slide> Pool { get; }

    private readonly ImmutableDictionary<EdgeId, ParallelGroup> _parallel;
    private readonly Dyadic _outerBefore;
    private readonly Dyadic _outerAfter;
    private readonly ImmutableArray<int> _unattachedBefore;
    private readonly ImmutableArray<int> _unattachedAfter;
    private readonly long _attachedMembers;
    private readonly long _attachedLinks;
    private readonly ImmutableArray<LooseTwoPlan> _byPosition;
    private readonly ImmutableArray<ImmutableArray<Dyadic>> _offsets;
    private readonly ImmutableArray<(Dyadic, Dyadic)> _extent;
    private readonly ImmutableArray<ImmutableArray<NodeId>> _groups;
    private readonly ImmutableArray<int> _rank;
    private readonly ImmutableArray<int> _hintGap;
    private readonly ImmutableArray<int> _gapOf;

    /// <summary>The per-key packed plans.</summary>
    public ImmutableArray<LooseTwoPlan> Plans { get; }

    /// <summary>The key's struts as packed extents.</summary>
    public ImmutableArray<(NodeId Node, Dyadic Position, Dyadic Size,
        ImmutableArray<NodeId> Slot)> Extents { get; }

    /// <summary>The bend boxes the key's struts occupy.</summary>
    public ImmutableArray<(NodeId Node, int Component, NodeId Track, Dyadic XLow,
        Dyadic XHigh, Dyadic ChromLow, Dyadic ChromHigh)> Boxes { get; }

    /// <summary>The key this drawing belongs to.</summary>
    public string Key { get; }

    /// <summary>The attachments of the bound drawing.</summary>
    public OrdinalVector Attachments { get; }

    /// <summary>The band order of the bound drawing.</summary>
    public OrdinalVector BandOrder { get; }

    /// <summary>The length of the first-component order.</summary>
    public int OrderLength => FirstOrder.Length;

    public int GroupDigits { get; }

    public ImmutableArray<int> GapRuns { get; }

    /// <summary>The first-component order.</summary>
    public OrdinalVector FirstOrder { get; }

    /// <summary>The natural-order rows of the bound drawing.</summary>
    public ImmutableArray<(NodeId, NodeId, Dyadic)> OrderRows { get; }

    /// <summary>Whether this scene is bound to a chosen gap.</summary>
    public bool IsBound { get; }

    /// <summary>The gap the scene is bound to, or <c>null</c> when unbound.</summary>
    public Dyadic? BoundD { get; }

    /// <summary>The analysed thicknesses of the scene between the rails.</summary>
    public Dyadic BeforeThickness { get; }

    /// <summary>The analysed thicknesses of the scene between the rails.</summary>
    public Dyadic AfterThickness { get; }

    /// <summary>The residual rectangle the strip is laid out in.</summary>
    public Rect<Slide> Residual { get; }

    /// <summary>The sized node specs.</summary>
    public ImmutableArray<NodeSpec> SizedNodes { get; }

    /// <summary>The attached components.</summary>
    public ImmutableArray<LooseTwoComponent> Attached { get; }

    /// <summary>Each node's neighbour extents.</summary>
    public ImmutableDictionary<NodeId, (Dyadic, Dyadic)> Neighbours { get; }

    private readonly ImmutableArray<ImmutableArray<int>> _peers;

    /// <summary>The reserved node faces of the bound drawing.</summary>
    private readonly HashSet<(NodeId Node, Side Side)> _reserved;

    /// <summary>Each attached node's first row and row count.</summary>
    private readonly Dictionary<NodeId, (int Offset, int Length)> _ends;

    /// <summary>The shape kind of a node.</summary>
    public ShapeKind KindOf(NodeId id) => Nodes[id].Item1;

    /// <summary>
    /// Refuses a scene in which two or more links of a component run between the same
    /// pair of nodes; <c>null</c> when there is none.
    /// </summary>
    public static string ParallelEntry(AdmittedContext context, LooseAnalysis loose, StageBudget b)
    {
        // Null arguments throw before any budget is charged.
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(loose);
        ArgumentNullException.ThrowIfNull(b);
        ScoringRequest request = context.Request;
        foreach (LooseComponent component in loose.Components)
        {
            // A component with fewer links than members is passed over uncharged; only components
            // with at least as many links as members have their link pairs checked.
            if (component.Links.Length < component.Members.Length)
            {
                continue;
            }

            // The charge of one plus the link count is taken before the pair set is sized, so a
            // budget stop raises before any work on this component.
            b.Charge(1L + component.Links.Length);
            HashSet<(NodeId, NodeId)> seen = InputSized.Set<(NodeId, NodeId)>(
                b, component.Links.Length, "looseParallel.entryPairs");
            foreach (EdgeId link in component.Links)
            {
                RequestEdge edge = request.Edges[link];
                // Pairs are kept in (From, To) order, so a link from A to B and one from B to A
                // are different pairs here and are not refused.
                if (!seen.Add((edge.From, edge.To)))
                {
                    // This returns on the first repeated pair in link order, so the message names
                    // only that pair, and later components are neither charged nor checked.
                    return "LooseParallelLinkNotConstructed: two or more links run from "
                        + edge.From.Value + " to " + edge.To.Value + "; "
                        + "loose-bands/1's placement refuses parallel band links on every drawing";
                }
            }
        }

        // Null means no checked component holds a repeated pair; callers treat a non-null string
        // as the refusal text.
        return null;
    }

    /// <summary>Analyses the context, reporting whether the budget stopped the analysis.</summary>
    public static LooseTwoAnalysis TryAnalyse(
        AdmittedContext context, StageBudget b, out bool interrupted) =>
        TryAnalyse(context, b, false, out interrupted);

    /// <summary>
    /// The parallel flag is passed through to the analysis unchanged; the shorter overload always
    /// passes false.
    /// </summary>
    public static LooseTwoAnalysis TryAnalyse(
        AdmittedContext context, StageBudget b, bool parallel, out bool interrupted)
    {
        // This is set before the try, so a normal return always reports false.
        interrupted = false;
        try
        {
            return Analyse(context, b, parallel);
        }
        catch (StageBudget.StopException)
        {
            // Only a budget stop is turned into a null result; any other exception still
            // propagates to the caller.
            interrupted = true;
            return null;
        }
    }

    /// <summary>
    /// This overload always analyses with the parallel flag false and does not catch a budget stop.
    /// </summary>
    public static LooseTwoAnalysis Analyse(AdmittedContext context, StageBudget b) =>
        Analyse(context, b, false);

    /// <summary>
    /// A refusal carries the name both as its code and as the prefix of its message, empty
    /// collections, a zero count and the work already spent.
    /// </summary>
    private static LooseTwoAnalysis Refused(string name, string detail, long spent) =>
        new(name, name + ": " + detail, [], [], [], [],
            [], System.Numerics.BigInteger.Zero, spent);

    /// <summary>Whether the map stacks along the x axis.</summary>
    private static bool StackingIsX(FrameMap map) =>
        map.Direction == FlowDirection.LeftRight || map.Direction == FlowDirection.RightLeft;

    /// <summary>The smallest <c>k</c> with <c>2^k &gt;= n</c>.</summary>
    private static int CeilLog2(int n) => n <= 1 ? 0 : 32 - System.Numerics.BitOperations.LeadingZeroCount((uint)(n - 1));

    /// <summary>The comparison-sort charge for <c>n</c> elements.</summary>
    private static long SortWork(int n) => (long)n * CeilLog2(n);
}
