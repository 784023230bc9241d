/*
 * Splits the canonical node order into k horizontal bands, one cut position per boundary, so that
 * each band's stacked height fits a body extent. Plan first marks each cut position: its
 * forward-edge turn count, the earliest source crossing it, and whether decisions, return spans,
 * three-way blocks or branch regions forbid it. It then finds the least k with a passing cut set,
 * trying the one-turn region-respecting family before the two-turn family. Compositions, which
 * needs Plan to have set KLow, enumerates and ranks cut sets for up to three k values and pairs
 * each with every join-form code. Segment and Feasible results are memoized and shared by both
 * passes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>The fold composition unit: for one adapted request, one
/// certified structure prepass and one profile, it decides the
/// region-respecting cut-set family, the least band count k_lo over its
/// one-turn cut sets and the two-turn exception, the body extent each band
/// must fit, and the ranked fold compositions offered from k_lo on.
/// Coordinates are dyadic rationals held exactly.</summary>
public sealed partial class FoldUnit
{
    public const string Serpentine = "serpentine"; public const string Staircase = "staircase"; public const string Newspaper = "newspaper";
    public const int CompositionCeiling = 96; public const int BandProposalCeiling = 96;
    private readonly AdaptedRequest _adapted; private readonly AdmittedContext _ctx; private readonly Dyadic _spacing;
    private readonly string _profile; private readonly DomainRequest _req;
    private readonly ImmutableArray<NodeId> _order;
    private readonly HashSet<EdgeId> _returns;
    private readonly List<EdgeSpec> _forward;
    private readonly ImmutableSortedDictionary<NodeId, NodeId> _ipdom;
    private readonly ImmutableArray<ThreeWayBlock> _blocks;
    private readonly Prepass4 _prepass;
    private readonly int _nodeCount;
    private Dyadic _body;
    private BandView _original;
    private readonly Dictionary<NodeId, int> _pos = new();
    /// <summary>
    /// Memo of Segment, keyed by the half-open node range [p, q) of one band; it does not depend on
    /// the family, so it serves every search.
    /// </summary>
    private readonly Dictionary<(int, int), (bool Fits, Dyadic Need)> _segments = new();
    /// <summary>
    /// Memo of Feasible, keyed by (family, start index, bands still to place).
    /// </summary>
    private readonly Dictionary<(int, int, int), bool> _feasible = new();
    /// <summary>
    /// These four arrays are indexed by cut position q, meaning a cut between canonical indices q -
    /// 1 and q; index 0 is never read as a cut.
    /// </summary>
    private bool[] _legal = Array.Empty<bool>();
    private bool[] _region = Array.Empty<bool>();
    private int[] _turns = Array.Empty<int>();
    private int[] _minFrom = Array.Empty<int>();
    /// <summary>
    /// Stays -1 until Plan finds a passing family; 0 is the region-respecting one-turn family and 1
    /// the two-turn exception.
    /// </summary>
    private int _family = -1;
    public string Summary { get; private set; } = "";
    private readonly Dictionary<string, BandStream> _streams = new(StringComparer.Ordinal);
    public bool EntrySide { get; init; } = true;

    public FoldUnit(AdaptedRequest adapted, AdmittedContext context, Prepass4 prepass, Dyadic d, string profile)
    {
        ArgumentNullException.ThrowIfNull(adapted);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(prepass);
        ArgumentNullException.ThrowIfNull(profile);
        _adapted = adapted;
        _ctx = context;
        _spacing = d;
        _profile = profile;
        _req = adapted.Request;
        _order = prepass.CanonicalOrder;
        _nodeCount = _order.Length;
        for (int i = 0; i < _nodeCount; i++)
        {
            // Maps each node to its canonical index, which every cut position and segment bound is
            // measured in.
            _pos[_order[i]] = i;
        }
        // Forward edges are the request edges that the prepass did not mark as returns; only these
        // drive layering and turn counts.
        _returns = prepass.Returns.Select(r => r.Edge).ToHashSet();
        _forward = _req.Edges.Where(e => !_returns.Contains(e.Id)).ToList();
        _ipdom = prepass.Postdominators;
        _blocks = prepass.Blocks;
        _prepass = prepass;
    }

    /// <summary>
    /// Null when there are fewer than two nodes, when neither family passes at any k, or when the
    /// budget stopped Plan before a k was found.
    /// </summary>
    public int? KLow { get; private set; }

    /// <summary>Two-turn traversal exception marker.</summary>
    public bool TwoTurnException => _family == 1;

    /// <summary>
    /// Set only when Plan cannot offer any k; it then holds the refusal reason built by Classify or
    /// the fewer-than-two-nodes message.
    /// </summary>
    public string Limit { get; private set; }

    public FoldStepEnd Plan(StageBudget b)
    {
        ArgumentNullException.ThrowIfNull(b);
        try
        {
            b.Enter(StagePhase.FoldPrepass);
            // When the budget throws StopException part way, whatever arrays, caches and
            // properties were already set stay as they are.
            PlanCore(b);
            return FoldStepEnd.Done;
        }
        catch (StageBudget.StopException)
        {
            return FoldStepEnd.Interrupted;
        }
    }

    private void PlanCore(StageBudget b)
    {
        FrameMap map = _req.Map;
        var inner = map.ToPlan(_adapted.Sizes.Inner);
        // Takes the thickest header among lanes that have one; with no header lanes the default
        // Zero is the only element, so the aggregate is Zero.
        Dyadic header = _req.Lanes
            .Where(l => l.HasHeader)
            .Select(l => _adapted.Sizes.HeaderThickness[l.Id])
            .DefaultIfEmpty(Zero)
            .Aggregate((p, q) => p >= q ? p : q);
        // The usable body height is the inner frame height less the thickest header and one
        // NodeGap; every band's extent is compared against it.
        _body = Sub(Sub(Sub(inner.MaxY, inner.MinY), header), NodeGap);
        if (_nodeCount < 2)
        {
            Limit = "BranchRegionExceedsBand: fewer than two nodes, so no cut exists";
            return;
        }

        _legal = new bool[_nodeCount];
        _region = new bool[_nodeCount];
        _turns = new int[_nodeCount];
        _minFrom = new int[_nodeCount];
        // Every real cut starts legal, region-respecting, with no turns, and with _minFrom at
        // _nodeCount, meaning no crossing edge yet.
        for (int q = 1; q < _nodeCount; q++)
        {
            _legal[q] = true;
            _region[q] = true;
            _minFrom[q] = _nodeCount;
        }

        foreach (EdgeSpec edge in _forward)
        {
            b.Step();
            int from = _pos[edge.From];
            int to = _pos[edge.To];
            bool fromDecision = _req.Node(edge.From).Kind == ShapeKind.Decision;
            // A forward edge from index f to index t crosses the cuts f+1 through t; for example,
            // 2 to 5 crosses 3, 4 and 5, while an edge with t <= f crosses nothing.
            for (int q = from + 1; q <= to; q++)
            {
                b.Step();
                _turns[q]++;
                // Keeps the earliest source index of any edge crossing q, so later checks can
                // require that no crossing edge starts before the current band.
                if (from < _minFrom[q])
                {
                    _minFrom[q] = from;
                }
                if (fromDecision)
                {
                    // A cut crossed by an edge leaving a decision would split the decision from a
                    // branch target, so it is never legal.
                    _legal[q] = false;
                }
            }
        }

        foreach (EdgeSpec ret in _req.Edges.Where(e => _returns.Contains(e.Id)))
        {
            // Return edges are measured in either direction, so every cut strictly inside their
            // span becomes illegal.
            int low = Math.Min(_pos[ret.From], _pos[ret.To]);
            int high = Math.Max(_pos[ret.From], _pos[ret.To]);
            for (int q = low + 1; q <= high; q++)
            {
                b.Step();
                _legal[q] = false;
            }
        }

        foreach (ThreeWayBlock block in _blocks)
        {
            // A block from Low to High forbids the cuts Low+1 through High; the bound check stops
            // at the last real cut.
            for (int q = block.Low + 1; q <= block.High && q < _nodeCount; q++)
            {
                b.Step();
                _legal[q] = false;
            }
        }

        foreach (NodeSpec decision in _req.Nodes.Where(n => n.Kind == ShapeKind.Decision))
        {
            int end;
            // The decision's region ends at its postdominator when the prepass gives one that is a
            // known node.
            if (_ipdom.TryGetValue(decision.Id, out NodeId join) && join is not null && _pos.ContainsKey(join))
            {
                end = _pos[join];
            }
            else
            {
                // Without a usable postdominator, a breadth-first walk over forward edges takes
                // the region to the farthest reachable canonical index.
                end = _pos[decision.Id];
                var seen = new HashSet<NodeId> { decision.Id };
                var queue = new Queue<NodeId>([decision.Id]);
                while (queue.Count > 0)
                {
                    NodeId current = queue.Dequeue();
                    foreach (EdgeSpec edge in _forward)
                    {
                        b.Step();
                        if (edge.From.Equals(current) && seen.Add(edge.To))
                        {
                            queue.Enqueue(edge.To);
                            end = Math.Max(end, _pos[edge.To]);
                        }
                    }
                }
            }
            // Cuts inside the region, including the one just before the end node, break the
            // region-respecting family only; they stay legal for the two-turn family.
            for (int q = _pos[decision.Id] + 1; q <= end && q < _nodeCount; q++)
            {
                b.Step();
                _region[q] = false;
            }
        }

        var refusals = new List<string>();
        // Family 0 is tried at every k before family 1, so the two-turn exception is used only
        // when no one-turn region-respecting set passes at any k; a single band is never tried.
        foreach (int family in new[] { 0, 1 })
        {
            for (int k = 2; k <= _nodeCount; k++)
            {
                b.Step();
                if (Feasible(family, 0, k, b))
                {
                    _family = family;
                    KLow = k;
                    break;
                }
            }
            if (KLow.HasValue)
            {
                break;
            }
        }

        if (KLow is not int kLow)
        {
            Limit = Classify(b);
            Summary = Limit;
            return;
        }

        // Each k below k_lo gets a reason from a greedy walk, so the summary explains why fewer
        // bands were not offered.
        for (int k = 2; k < kLow; k++)
        {
            refusals.Add("KNotOffered k " + Inv.S(k) + ": " + Refusing(k, b));
        }
        Summary = (_family == 0
                ? "family region-respecting, one turn per boundary"
                : "two-turn exception: no region-respecting one-turn cut set passes at any k, enumerated completely")
            + "; k_lo " + Inv.S(kLow)
            + "; body " + _body.ToFractionString()
            + (refusals.Count > 0 ? "; " + string.Join("; ", refusals) : "");
    }

    /// <summary>
    /// Family 2 is reached only from Classify, to test whether relaxing the turn cap to any
    /// positive count would pass.
    /// </summary>
    private bool InFamily(int family, int q) => family switch
    {
        0 => _legal[q] && _region[q] && _turns[q] == 1,
        1 => _legal[q] && _turns[q] is 1 or 2,
        _ => _legal[q] && _turns[q] >= 1,
    };

    /// <summary>
    /// Answers whether nodes p onward can form r bands, each fitting the body, with every cut in
    /// the family and not crossed by an edge starting before its band.
    /// </summary>
    private bool Feasible(int family, int p, int r, StageBudget b)
    {
        if (_feasible.TryGetValue((family, p, r), out bool cached))
        {
            return cached;
        }
        bool found = false;
        if (r == 1)
        {
            found = Segment(p, _nodeCount, b).Fits;
        }
        else
        {
            // The upper bound leaves at least one node for each of the r - 1 later bands; with 5
            // nodes, p = 0 and r = 3, q runs from 1 to 3.
            for (int q = p + 1; q <= _nodeCount - (r - 1) && !found; q++)
            {
                b.Step();
                // Requiring _minFrom[q] >= p means every edge crossing this cut starts inside the
                // band just closed, so no edge skips over a whole band.
                if (InFamily(family, q) && _minFrom[q] >= p && Segment(p, q, b).Fits && Feasible(family, q, r - 1, b))
                {
                    found = true;
                }
            }
        }
        _feasible[(family, p, r)] = found;
        return found;
    }

    /// <summary>
    /// Lays out the band [p, q) as a top-down layering over its internal forward edges in
    /// topological order and returns whether its lowest bottom edge fits the body, plus that
    /// height.
    /// </summary>
    private (bool Fits, Dyadic Need) Segment(int p, int q, StageBudget b)
    {
        if (_segments.TryGetValue((p, q), out var cached))
        {
            return cached;
        }
        FrameMap map = _req.Map;
        var members = new HashSet<NodeId>();
        for (int k = p; k < q; k++)
        {
            members.Add(_order[k]);
        }
        List<EdgeSpec> inside = _forward
            .Where(e => members.Contains(e.From) && members.Contains(e.To))
            .OrderBy(e => e.Id, EdgeId.Ordinal)
            .ToList();
        Dictionary<NodeId, Dyadic> half = members.ToDictionary(n => n, n => Half(map.ToPlan(_adapted.Sizes.Nodes[n]).Height));
        // Each node begins with its top edge at zero, so its center starts at half its height.
        Dictionary<NodeId, Dyadic> center = members.ToDictionary(n => n, n => half[n]);
        Dictionary<NodeId, int> indegree = members.ToDictionary(n => n, n => 0);
        foreach (EdgeSpec edge in inside)
        {
            b.Step();
            indegree[edge.To]++;
        }
        // Ready nodes are seeded in canonical order, which keeps the layering order the same for
        // the same input.
        var ready = new Queue<NodeId>(members.Where(n => indegree[n] == 0).OrderBy(n => _pos[n], IntOrder));
        Dyadic extent = Zero;
        // The vertical gap for an unlabeled strict edge is the larger of spacing plus Inset and
        // NodeGap.
        Dyadic gap = Max(new[] { Add(_spacing, Inset), NodeGap });
        Dyadic labelPad = Dyadic.FromInteger(28L);
        while (ready.Count > 0)
        {
            b.Step();
            NodeId node = ready.Dequeue();
            Dyadic bottom = Add(center[node], half[node]);
            if (bottom > extent)
            {
                extent = bottom;
            }
            foreach (EdgeSpec edge in inside.Where(e => e.From.Equals(node)))
            {
                b.Step();
                NodeId target = edge.To;
                if (Strict(edge, b))
                {
                    // A strict edge pushes its target below the source; for heights 40 and 60 with
                    // gap g, the source center is 20 and the target center becomes 20 + 20 + g +
                    // 30 = 70 + g, so its bottom is 100 + g.
                    Dyadic step = edge.HasLabel ? Add(map.ToPlan(_adapted.Sizes.Labels[edge.Id]).Height, labelPad) : gap;
                    Dyadic below = Add(Add(Add(center[node], half[node]), step), half[target]);
                    if (below > center[target])
                    {
                        center[target] = below;
                    }
                }
                else if (center[node] > center[target])
                {
                    center[target] = center[node];
                }
                if (--indegree[target] == 0)
                {
                    ready.Enqueue(target);
                }
            }
        }
        // Nodes that never reach indegree zero do not contribute to the extent.
        var result = (extent <= _body, extent);
        _segments[(p, q)] = result;
        return result;
    }

    /// <summary>
    /// An edge stacks vertically only when its source is not a decision, both ends share a lane,
    /// the source has exactly one forward out-edge, the target exactly one forward in-edge, and no
    /// return edge enters the target.
    /// </summary>
    private bool Strict(EdgeSpec e, StageBudget b)
    {
        if (_req.Node(e.From).Kind == ShapeKind.Decision || !object.Equals(_req.Node(e.From).Lane, _req.Node(e.To).Lane))
        {
            return false;
        }
        int outgoing = 0;
        int incoming = 0;
        foreach (EdgeSpec other in _forward)
        {
            b.Step();
            if (other.From.Equals(e.From))
            {
                outgoing++;
            }
            if (other.To.Equals(e.To))
            {
                incoming++;
            }
        }
        if (outgoing != 1 || incoming != 1)
        {
            return false;
        }
        foreach (EdgeSpec other in _req.Edges)
        {
            if (_returns.Contains(other.Id))
            {
                b.Step();
                if (other.To.Equals(e.To))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Walks greedily for k bands, each time taking the farthest cut whose band still fits, and
    /// reports the first band that cannot be closed or the last band's need against the body.
    /// </summary>
    private string Refusing(int k, StageBudget b)
    {
        int start = 0;
        for (int band = 0; band < k - 1; band++)
        {
            int cut = -1;
            for (int q = start + 1; q < _nodeCount; q++)
            {
                b.Step();
                if (InFamily(_family, q) && _minFrom[q] >= start && Segment(start, q, b).Fits)
                {
                    // The loop keeps overwriting cut, so it ends holding the largest qualifying q.
                    cut = q;
                }
            }
            if (cut < 0)
            {
                var rest = Segment(start, _nodeCount, b);
                return "band " + Inv.S(band) + " from " + _order[start].Value
                    + " has no admissible cut after it; to the end it needs " + rest.Need.ToFractionString()
                    + " against " + _body.ToFractionString();
            }
            start = cut;
        }
        var last = Segment(start, _nodeCount, b);
        return "band " + Inv.S(k - 1) + " from " + _order[start].Value + " needs " + last.Need.ToFractionString()
            + " against " + _body.ToFractionString();
    }

    private string Classify(StageBudget b)
    {
        // If some set passes once any positive turn count is allowed, the only obstacle is the
        // turn cap.
        for (int k = 2; k <= _nodeCount; k++)
        {
            b.Step();
            if (Feasible(2, 0, k, b))
            {
                return "TurnBundleOverCap: every passing cut set needs three or more turn edges at a boundary";
            }
        }
        int start = 0;
        // Otherwise the legal cuts with at least one turn split the order into pieces that cannot
        // be cut further; the first piece too tall is reported.
        for (int q = 1; q <= _nodeCount; q++)
        {
            if (q >= _nodeCount || _legal[q] && _turns[q] >= 1)
            {
                var piece = Segment(start, q, b);
                if (!piece.Fits)
                {
                    var block = new HashSet<NodeId>();
                    for (int i = start; i < q; i++)
                    {
                        block.Add(_order[i]);
                    }
                    // The piece is labeled a loop overflow when a return edge has both ends inside
                    // it.
                    bool hasLoop = _req.Edges.Any(e => _returns.Contains(e.Id) && block.Contains(e.From) && block.Contains(e.To));
                    return (hasLoop ? "LoopExceedsBand" : "BranchRegionExceedsBand")
                        + ": the nodes " + _order[start].Value + " to " + _order[q - 1].Value
                        + " cannot be cut apart and need " + piece.Need.ToFractionString()
                        + " against " + _body.ToFractionString();
                }
                start = q;
            }
        }
        return "BranchRegionExceedsBand: no legal cut set passes the band bound";
    }

    public (FoldStepEnd, List<FoldComposition>) Compositions(StageBudget b, int limit)
    {
        ArgumentNullException.ThrowIfNull(b);
        var compositions = new List<FoldComposition>();
        // Without a k_lo from Plan there is nothing to offer, and the empty list is returned as
        // Done.
        if (KLow is not int kLow)
        {
            return (FoldStepEnd.Done, compositions);
        }
        try
        {
            b.Enter(StagePhase.FoldPrepass);
            // At most three band counts are offered: k_lo, k_lo + 1 and k_lo + 2, capped at the
            // node count.
            for (int k = kLow; k <= Math.Min(kLow + 2, _nodeCount) && compositions.Count <= limit; k++)
            {
                var sets = new List<ImmutableArray<int>>();
                Enumerate(0, k, new List<int>(), sets, b);
                var ranked = sets.Select(s => (Cuts: s, Rank: Rank(s, b))).ToList();
                // Sets rank by fewer total turns, then lower tallest band, then smaller spread
                // between tallest and lowest, then by cuts compared position by position with the
                // later cut first.
                ranked.Sort((x, y) =>
                {
                    int c = x.Rank.Turns.CompareTo(y.Rank.Turns);
                    if (c != 0)
                    {
                        return c;
                    }
                    if ((c = x.Rank.Tallest.CompareTo(y.Rank.Tallest)) != 0)
                    {
                        return c;
                    }
                    if ((c = x.Rank.Spread.CompareTo(y.Rank.Spread)) != 0)
                    {
                        return c;
                    }
                    for (int i = 0; i < x.Cuts.Length; i++)
                    {
                        if ((c = y.Cuts[i].CompareTo(x.Cuts[i])) != 0)
                        {
                            return c;
                        }
                    }
                    return 0;
                });
                // Each of the k - 1 boundaries independently takes one of three join forms, so
                // there are 3^(k-1) codes per cut set.
                int forms = 1;
                for (int i = 1; i < k; i++)
                {
                    forms *= 3;
                }
                for (int set = 0; set < ranked.Count && compositions.Count <= limit; set++)
                {
                    for (int code = 0; code < forms && compositions.Count <= limit; code++)
                    {
                        b.Step();
                        var joins = new string[k - 1];
                        int rest = code;
                        // The code is read in base 3 with the last boundary as the least digit;
                        // for k = 3, code 5 gives FormOrder[1] then FormOrder[2].
                        for (int i = k - 2; i >= 0; i--)
                        {
                            joins[i] = FormOrder[rest % 3];
                            rest /= 3;
                        }
                        // The composition's index is its position in the list, and set is its rank
                        // within its k.
                        compositions.Add(new FoldComposition(compositions.Count, k, set, ranked[set].Cuts, ImmutableCollectionsMarshal.AsImmutableArray(joins)));
                    }
                }
            }
            return (FoldStepEnd.Done, compositions);
        }
        catch (StageBudget.StopException)
        {
            return (FoldStepEnd.Interrupted, compositions);
        }
    }

    /// <summary>
    /// Collects every cut set Feasible would accept, using one shared cuts list that is pushed and
    /// popped along the path and copied when a set completes.
    /// </summary>
    private void Enumerate(int p, int r, List<int> cuts, List<ImmutableArray<int>> sets, StageBudget b)
    {
        b.Step();
        if (r == 1)
        {
            if (Segment(p, _nodeCount, b).Fits)
            {
                sets.Add(ImmutableCollectionsMarshal.AsImmutableArray(cuts.ToArray()));
            }
            return;
        }
        for (int q = p + 1; q <= _nodeCount - (r - 1); q++)
        {
            b.Step();
            // Feasible on the remainder prunes branches that cannot finish, so each recursive call
            // adds at least one set.
            if (InFamily(_family, q) && _minFrom[q] >= p && Segment(p, q, b).Fits && Feasible(_family, q, r - 1, b))
            {
                cuts.Add(q);
                Enumerate(q, r - 1, cuts, sets, b);
                cuts.RemoveAt(cuts.Count - 1);
            }
        }
    }

    /// <summary>
    /// Total turns add the turn counts at each cut; spread is the tallest band need minus the
    /// lowest.
    /// </summary>
    private (int Turns, Dyadic Tallest, Dyadic Spread) Rank(ImmutableArray<int> cuts, StageBudget b)
    {
        int turns = cuts.Sum(q => _turns[q]);
        var needs = new List<Dyadic>();
        int start = 0;
        foreach (int end in cuts.Append(_nodeCount))
        {
            needs.Add(Segment(start, end, b).Need);
            start = end;
        }
        Dyadic tallest = needs.Aggregate((x, y) => x >= y ? x : y);
        Dyadic lowest = needs.Aggregate((x, y) => x <= y ? x : y);
        return (turns, tallest, Sub(tallest, lowest));
    }

    public string StreamCoverage
    {
        get
        {
            int built = 0;
            int refused = 0;
            string first = "";
            // Totals are summed over all streams, and the first non-empty FirstLocal met while
            // enumerating the streams is shown.
            foreach (BandStream stream in _streams.Values)
            {
                built += stream.Built;
                refused += stream.RefusedLocally;
                if (first.Length == 0 && stream.FirstLocal.Length > 0)
                {
                    first = stream.FirstLocal;
                }
            }
            return Inv.S(_streams.Count) + " band stream(s), " + Inv.S(built) + " band proposals built, "
                + Inv.S(refused) + " refused locally"
                + (first.Length > 0 ? " (first " + first + ")" : "")
                + (NearSideSkipped > 0 ? ", " + Inv.S(NearSideSkipped) + " band layout choice(s) not composed under FoldNearSide" : "");
        }
    }
}
