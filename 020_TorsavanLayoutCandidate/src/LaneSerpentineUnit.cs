/*
 * Enumerates lane-serpentine column plans and turns a chosen plan into a structural proposal. Each
 * lane's nodes are cut into columns by a backtracking grower that is memoized per lane, column
 * count and tier. The cuts are then ordered and given direction signs, and combined lane by lane
 * under an increasing against-flow allowance, band cap and total column count. Each lane prefix is
 * checked for side conflicts, positive cycles and span overflow, and the verdict is cached by its
 * walk key. Next must be called to pull plans, because it installs the budget that every
 * enumerator steps. Build then binds a plan, and any refusal or budget stop becomes the proposal's
 * outcome.
 */
namespace Torsavan.Layout.Candidate;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

/// <summary>
/// One lane-serpentine proposal unit <c>link-compact-lanes/4</c>: it cuts every
/// lane's nodes into columns read alternately upward and downward, walks the
/// cuttings, column orders and direction signs tier by tier, checks each
/// arrangement for side conflicts, positive cycles and overlong spans, and
/// binds an offered plan into a structural proposal; a refusal or an
/// interruption is returned as the proposal's outcome with its detail.
/// </summary>
public sealed partial class LaneSerpentineUnit
{
    /// <summary>The nodes of each lane, in the order its columns are grown.</summary>
    public ImmutableArray<ImmutableArray<NodeId>> LaneNodes { get; private set; }
        = ImmutableArray<ImmutableArray<NodeId>>.Empty;

    /// <summary>
    /// The tier being walked: 1 for the preferred options, 2 for the full ones.
    /// </summary>
    public int Tier { get; private set; }

    public bool LanePool { get; init; }

    /// <summary>A short description of the unit's outcome.</summary>
    public string Summary { get; private set; } = "";

    /// <summary>The counts of checked arrangements refused for a side
    /// conflict, for a positive cycle and for a span past the room.</summary>
    public (long Place, long Cycle, long Span) Pruned => (_prunedPlace, _prunedCycle, _prunedSpan);
    /// <summary>
    /// Check increments the first counter; Sound increments the other two.
    /// </summary>
    private long _prunedPlace, _prunedCycle, _prunedSpan;

    /// <summary>
    /// The vertical room a column may fill: Grow will not extend a column past it, and Sound prunes
    /// any arrangement whose lowest node bottom exceeds it.
    /// </summary>
    private Dyadic _room;
    /// <summary>
    /// The single lazy walk over Offered, created by the first Next call and resumed by each later
    /// one; once a budget stop is thrown inside it, the iterator is finished.
    /// </summary>
    private IEnumerator<LaneSerpentinePlan>? _plans;
    private readonly Dyadic _arrival;
    /// <summary>
    /// Each node's index in the prepass canonical order; a node listed twice keeps its last index.
    /// </summary>
    private readonly Dictionary<NodeId, int> _pos = new();
    /// <summary>
    /// Each return edge mapped to its header node; membership in this map is how Costs, Check,
    /// Places and Grow tell returns from forward edges.
    /// </summary>
    private readonly Dictionary<EdgeId, NodeId> _returns = new();
    /// <summary>
    /// Offered uses each node's lane here to count the edges whose two ends share a lane, which is
    /// the ceiling on the against-flow allowance.
    /// </summary>
    private readonly Dictionary<NodeId, int> _laneOf = new();
    /// <summary>
    /// Incoming edges per node; Grow indexes this directly, so every lane node needs an entry or
    /// the lookup throws.
    /// </summary>
    private readonly Dictionary<NodeId, List<EdgeSpec>> _into = new();
    /// <summary>
    /// Memo of partition enumerations keyed by lane, column count and tier, so repeated Walk passes
    /// over one lane reuse the partitions already grown instead of rerunning Grow.
    /// </summary>
    private readonly Dictionary<(int Lane, int Columns, bool Preferred), Partitions> _partitions = new();
    /// <summary>
    /// Grow's preferred mode treats a placed predecessor with two or more outgoing edges as a
    /// branch, which still lets a chained node open a fresh column.
    /// </summary>
    private readonly Dictionary<NodeId, int> _outDegree = new();
    /// <summary>
    /// Each lane's minimum column count: Offered sums these for the lowest total and takes the
    /// largest as the first band count, and Walk uses them as lower bounds and as the columns
    /// reserved for later lanes.
    /// </summary>
    private int[] _least = Array.Empty<int>();
    /// <summary>
    /// The edges in the order Check and Sound visit them; in Check the order decides which edge
    /// claims a node side first.
    /// </summary>
    private ImmutableArray<EdgeSpec> _byId = ImmutableArray<EdgeSpec>.Empty;
    /// <summary>
    /// Extra gaps for specific consecutive pairs; Sound uses the larger of such a gap and NodeGap.
    /// </summary>
    private readonly Dictionary<(NodeId Before, NodeId After), Dyadic> _pairGap = new();
    /// <summary>
    /// Verdict memo keyed by the walk key of all lanes so far, so a lane prefix shared by many
    /// plans is checked only once per key.
    /// </summary>
    private readonly Dictionary<string, (bool Check, ImmutableArray<EdgeId> Templates)> _checked
        = new(StringComparer.Ordinal);
    private static readonly Comparer<int> IntOrder = Comparer<int>.Create((p, q) => p.CompareTo(q));
    private static readonly Dyadic Zero = Dyadic.Zero;
    /// <summary>
    /// Create(m, e) stands for m·2^e, as IsBinary32 reads mantissa and exponent, so this is 0.75
    /// and Quarter is 0.25.
    /// </summary>
    private static readonly Dyadic HalfStroke = Dyadic.Create(3, -2);
    private static readonly Dyadic ArrowHalf = Dyadic.FromInteger(3);
    /// <summary>
    /// Minimum gap between column neighbours in Grow and Sound, a floor in Sound's template hop,
    /// and the node-to-node clearance in Bind.
    /// </summary>
    private static readonly Dyadic NodeGap = Dyadic.FromInteger(16);
    private static readonly Dyadic Inset = Dyadic.FromInteger(8);
    private static readonly Dyadic LabelInset = Dyadic.FromInteger(4);
    private static readonly Dyadic Quarter = Dyadic.Create(1, -2);
    private static readonly Comparer<Dyadic> DyadicOrder = Comparer<Dyadic>.Create((p, q) => p.CompareTo(q));

    /// <summary>
    /// The growth context of one lane under one column partition: the columns
    /// the chain has touched, each one's accumulated node span, and each
    /// column's index by its member.
    /// </summary>
    private sealed class GrowState
    {
        /// <summary>
        /// Grow mutates these three collections before each recursive call and restores them
        /// afterwards, so one instance serves the whole backtracking search for one enumeration.
        /// </summary>
        public readonly List<List<NodeId>> Assigned = new();
        public readonly List<Dyadic> Spans = new();
        public readonly Dictionary<NodeId, int> ColumnOf = new();
    }

    /// <summary>The scenario's cooperative budget while deciding one step.</summary>
    private StageBudget _walk = new(0);

    /// <summary>
    /// Where the walk currently is — tier, against-flow count, bands and total
    /// columns — so a budget reason names exactly where the search stopped.
    /// </summary>
    public string Position { get; private set; } = "not started";

    /// <summary>A stop reason, naming where a run ended when it ended early.</summary>
    public string? Limit { get; private set; }

    /// <summary>Builds over an adapted request, its admitted context and the
    /// prepass of its scope.</summary>
    public LaneSerpentineUnit(AdaptedRequest adapted, AdmittedContext context, Prepass4 prepass, Dyadic d)
    {
        // Only these three arguments are checked; the numeric argument is a value type.
        ArgumentNullException.ThrowIfNull(adapted);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(prepass);
        _a = adapted;
        _ctx = context;
        _arrival = Convention.LastSegment(context.Rung);
        _req = adapted.Request;
        _map = _req.Map;
        _d = d;
        _order = prepass.CanonicalOrder;
        // Each node's index in the canonical order, used for lookups by position.
        for (int i = 0; i < _order.Length; i++) _pos[_order[i]] = i;
        // If two records name the same edge, the later header wins.
        foreach (var r in prepass.Returns) _returns[r.Edge] = r.Header;
    }

    /// <summary>Builds the structural proposal for one offered plan at the
    /// offered gap policy.</summary>
    public StructuralProposal Build(LaneSerpentinePlan p, GapAlternative gap, StageBudget b)
    {
        ArgumentNullException.ThrowIfNull(p);
        ArgumentNullException.ThrowIfNull(b);
        // The slot is built before the try, so success, refusal and interruption all carry the
        // same slot, indexed by the plan.
        var slot = new ProposalSlot(_d, gap, SpacingPolicy.PerPairMinimum, p.Index, 0);
        // Construct writes its notes here, and every outcome copies them, so notes written before
        // a refusal or stop are kept.
        var diag = new SortedDictionary<string, string>(StringComparer.Ordinal);
        try
        {
            b.Enter(StagePhase.Factory);
            return new StructuralProposal
            {
                Slot = slot,
                Envelope = Construct(p, gap, b, diag),
                Diagnostics = ImmutableSortedDictionary.ToImmutableSortedDictionary(diag, StringComparer.Ordinal),
            };
        }
        catch (Refused refused)
        {
            // A refusal keeps its outcome code, and the detail is prefixed with the plan's text so
            // the failing plan can be identified.
            return new StructuralProposal
            {
                Slot = slot,
                Outcome = refused.Outcome,
                Detail = "lane-serpentine/1 plan " + p + ": " + refused.Message,
                Diagnostics = ImmutableSortedDictionary.ToImmutableSortedDictionary(diag, StringComparer.Ordinal),
            };
        }
        catch (StageBudget.StopException stop)
        {
            // A budget stop reports its phase and reason rather than an envelope.
            return new StructuralProposal
            {
                Slot = slot,
                Outcome = "Interrupted",
                Detail = stop.Phase + " " + stop.Stop,
                Diagnostics = ImmutableSortedDictionary.ToImmutableSortedDictionary(diag, StringComparer.Ordinal),
            };
        }
    }

    /// <summary>
    /// A node the request does not know counts as not a decision.
    /// </summary>
    private bool IsDecision(NodeId n) { var s = _req.Node(n); return s is not null && s.Kind == ShapeKind.Decision; }
    private static Dyadic Add(Dyadic a, Dyadic b)
    {
        // Every overflowing sum becomes a DomainExceeded refusal, which Build reports as the
        // proposal outcome.
        if (!Dyadic.TryAdd(a, b, out var r)) throw new Refused("DomainExceeded", a + " + " + b);
        return r;
    }
    /// <summary>
    /// Subtraction is addition of the negation, so it fails in the same way.
    /// </summary>
    private static Dyadic Sub(Dyadic a, Dyadic b) => Add(a, -b);
    private static Dyadic Half(Dyadic a)
    {
        // Halving scales the exponent down by one and fails the same way if that falls outside the
        // domain.
        if (!a.TryScaleByPowerOfTwo(-1, out var r)) throw new Refused("DomainExceeded", "half of " + a);
        return r;
    }
    /// <summary>
    /// On a tie Max returns the first argument, and so does Min.
    /// </summary>
    private static Dyadic Max(Dyadic a, Dyadic b) => a >= b ? a : b;
    private static Dyadic Min(Dyadic a, Dyadic b) => a <= b ? a : b;

    private static ConstraintProvenance<string, string> W(string rule, string key)
        => new ConstraintProvenance<string, string>(rule, [key], false);

    /// <summary>
    /// A later note under the same key replaces the earlier one.
    /// </summary>
    private static void Note(SortedDictionary<string, string> diag, string key, string value) => diag[key] = value;

    /// <summary>Solves a difference system within the budget, refusing on a
    /// positive cycle and stopping when the budget runs out.</summary>
    private static Solution<string, string> SolveOrRefuse(DifferenceSystem<string, string> sys, StageBudget b, string what)
    {
        // A spent budget is charged one unit first, and the solver is always granted at least one
        // unit of work.
        if (b.Remaining <= 0) b.Charge(1);
        var outcome = sys.Solve(Math.Max(1L, b.Remaining), b.Cancellation);
        // Only the work actually spent is charged, capped at what remains.
        b.Charge(Math.Min(outcome.WorkSpent, b.Remaining));
        // A positive cycle is refused, listing each arc's rule and keys along the cycle in walk
        // order.
        if (outcome is Conflict<string, string> conflict)
            throw new Refused("LaneColumnConstraintsInconsistent",
                "the " + what + " system has a positive cycle of weight " + conflict.TotalWeight + ": "
                + string.Join(" ; ", conflict.Walk.Select(static x =>
                    x.Provenance.Rule + "(" + string.Join(",", x.Provenance.Keys) + ")")));
        // Any other outcome means the solver stopped early; the budget is polled, and the stop
        // names cancellation if it was requested, else exhaustion.
        if (outcome is not Solution<string, string> solution)
        {
            b.Poll();
            throw new StageBudget.StopException(StagePhase.Factory,
                b.Cancellation.IsCancellationRequested ? StageStop.Cancelled : StageStop.BudgetExhausted);
        }
        return solution;
    }

    private static bool IsBinary32(Dyadic v)
    {
        // The value mantissa·2^exponent goes through double to float; it is binary32 only if
        // finite and the float converts back to exactly the same dyadic. For example, 3·2^-2
        // round-trips, but a mantissa needing more than 24 significant bits does not.
        float f = (float)((double)v.Mantissa * Math.Pow(2d, v.Exponent));
        return float.IsFinite(f) && Dyadic.FromBinary32(f) == v;
    }

    /// <summary>
    /// Memoizes a lazily grown enumeration: Seen grows only as far as indices are asked for, and
    /// Ended latches once the source runs dry.
    /// </summary>
    private sealed class Partitions
    {
        private readonly IEnumerator<ImmutableArray<ImmutableArray<NodeId>>> _source;
        private readonly Func<ImmutableArray<ImmutableArray<NodeId>>, (int[] Least, int[] Most)> _costs;
        public readonly List<(ImmutableArray<ImmutableArray<NodeId>> Part, int[] Least, int[] Most)> Seen = new();
        public bool Ended;

        public Partitions(IEnumerator<ImmutableArray<ImmutableArray<NodeId>>> source,
            Func<ImmutableArray<ImmutableArray<NodeId>>, (int[], int[])> costs)
        { _source = source; _costs = costs; }

        /// <summary>Element <paramref name="i"/> of the memoized enumeration.</summary>
        public bool At(int i, out (ImmutableArray<ImmutableArray<NodeId>> Part, int[] Least, int[] Most) part)
        {
            // Pulls partitions until index i exists, computing each one's costs once as it is
            // stored.
            while (Seen.Count <= i && !Ended)
                if (_source.MoveNext())
                {
                    var (least, most) = _costs(_source.Current);
                    Seen.Add((_source.Current, least, most));
                }
                else Ended = true;
            // Past the end the out value is default and the result is false.
            part = i < Seen.Count ? Seen[i] : default;
            return i < Seen.Count;
        }
    }

    /// <summary>Every way of cutting a lane's nodes into the given number of
    /// columns, each node either appended to a column's tail or opening a
    /// fresh column.</summary>
    private IEnumerable<ImmutableArray<ImmutableArray<NodeId>>> Grow(
        ImmutableArray<NodeId> nodes, int columns, bool preferred, GrowState g, int i)
    {
        // Each call charges the budget; a stop thrown here ends this iterator and every one above
        // it.
        _walk.Step();
        // Prunes when too few nodes remain to open the missing columns. For example, with 2 nodes
        // left, 1 column open and 4 wanted, 2 < 3 stops the branch.
        if (nodes.Length - i < columns - g.Assigned.Count) yield break;
        // With every node placed, the cut counts only if it opened exactly the requested number of
        // columns.
        if (i == nodes.Length)
        {
            if (g.Assigned.Count == columns)
                yield return ImmutableCollectionsMarshal.AsImmutableArray(
                    g.Assigned.Select(static c => c.ToImmutableArray()).ToArray());
            yield break;
        }
        var v = nodes[i];
        // A node that starts a return edge must sit directly below its return's header in the
        // header's column.
        var header = ReturnHeader(v);
        bool chained = false, branching = false;
        // In preferred mode this notes whether any predecessor is already placed, and whether any
        // placed one branches.
        if (preferred)
            foreach (var e in _into[v])
            {
                _walk.Step();
                if (!g.ColumnOf.ContainsKey(e.From)) continue;
                chained = true;
                if (_outDegree.GetValueOrDefault(e.From, 0) >= 2) branching = true;
            }
        bool continued = false;
        for (int j = 0; j < g.Assigned.Count; j++)
        {
            var assigned = g.Assigned[j];
            var tail = assigned[^1];
            // A chained node in preferred mode may only extend a column whose tail is one of its
            // predecessors.
            if (preferred && chained && !_into[v].Any(e => e.From.Equals(tail))) continue;
            // Column j is allowed only if every predecessor inside it is the current tail, so the
            // node cannot skip under an earlier feeding member.
            bool dependent = true;
            foreach (var e in _into[v])
            {
                _walk.Step();
                if (g.ColumnOf.TryGetValue(e.From, out int other) && other == j && !e.From.Equals(tail)) dependent = false;
            }
            // A return source may only continue the column whose tail is its header.
            if (header is { } h && (!g.ColumnOf.TryGetValue(h, out int headerCol) || headerCol != j || !h.Equals(tail)))
                dependent = false;
            // The new span is the old span plus NodeGap plus the node's full height, using
            // HalfOf's second component as half the height. For example, 40 + 16 + 2·10 gives 76.
            var span = Add(Add(g.Spans[j], NodeGap), Add(HalfOf(v).Item2, HalfOf(v).Item2));
            if (!dependent || span > _room) continue;
            continued = true;
            // The span is saved so the column can be restored exactly after the branch is
            // explored.
            var held = g.Spans[j];
            g.Assigned[j].Add(v);
            g.Spans[j] = span;
            g.ColumnOf[v] = j;
            foreach (var completed in Grow(nodes, columns, preferred, g, i + 1)) yield return completed;
            g.ColumnOf.Remove(v);
            g.Assigned[j].RemoveAt(g.Assigned[j].Count - 1);
            g.Spans[j] = held;
        }
        // With all columns already open, opening another is not possible.
        if (g.Assigned.Count >= columns) yield break;
        // A return source never opens a column, since it must follow its header.
        if (header is not null) yield break;
        // In preferred mode, a chained node that could continue a column and has no branching
        // predecessor does not also try a fresh column.
        if (preferred && chained && continued && !branching) yield break;
        // A fresh column starts with this node alone, and its span is the node's full height.
        g.Assigned.Add(new List<NodeId> { v });
        g.Spans.Add(Add(HalfOf(v).Item2, HalfOf(v).Item2));
        g.ColumnOf[v] = g.Assigned.Count - 1;
        foreach (var completed in Grow(nodes, columns, preferred, g, i + 1)) yield return completed;
        g.ColumnOf.Remove(v);
        g.Assigned.RemoveAt(g.Assigned.Count - 1);
        g.Spans.RemoveAt(g.Spans.Count - 1);
    }

    /// <summary>The scenario's adapted admitted request.</summary>
    private readonly AdaptedRequest _a;
    private readonly AdmittedContext _ctx;
    private readonly Dyadic _d;
    private readonly DomainRequest _req;
    private readonly FrameMap _map;
    private readonly ImmutableArray<NodeId> _order;
    private bool _endTier;

    /// <summary>The <paramref name="i"/>-th memoized column partition of a lane
    /// at <paramref name="columns"/> columns.</summary>
    private bool PartitionAt(int lane, int columns, bool preferred, int i,
        out (ImmutableArray<ImmutableArray<NodeId>> Part, int[] Least, int[] Most) part)
    {
        // The enumeration for this key is created on first request, and Costs is attached so each
        // partition's weights are computed as it arrives.
        if (!_partitions.TryGetValue((lane, columns, preferred), out var seen))
            _partitions[(lane, columns, preferred)] =
                seen = new Partitions(Grow(LaneNodes[lane], columns, preferred,
                    new GrowState(), 0).GetEnumerator(), Costs);
        return seen.At(i, out part);
    }

    /// <summary>
    /// Per column, the forward edges between consecutive members and the
    /// returns running back between them.
    /// </summary>
    private (int[] Least, int[] Most) Costs(ImmutableArray<ImmutableArray<NodeId>> part)
    {
        // For each column, least counts forward edges from one member to the next, and most counts
        // returns from a member back to the one before it.
        var least = new int[part.Length];
        var most = new int[part.Length];
        for (int k = 0; k < part.Length; k++)
        {
            // Every consecutive pair scans every request edge, so the cost is pairs times edges in
            // budget steps.
            for (int i = 1; i < part[k].Length; i++)
                foreach (var e in _req.Edges)
                {
                    _walk.Step();
                    if (e.From.Equals(part[k][i - 1]) && e.To.Equals(part[k][i]) && !_returns.ContainsKey(e.Id))
                        least[k]++;
                    if (e.From.Equals(part[k][i]) && e.To.Equals(part[k][i - 1]) && _returns.ContainsKey(e.Id))
                        most[k]++;
                }
        }
        return (least, most);
    }

    /// <summary>The header of the return edge leaving the node, if any.</summary>
    private NodeId? ReturnHeader(NodeId v)
    {
        // A linear scan over the returns; if a node starts several returns, the first one found
        // gives the header.
        foreach (var pair in _returns)
        {
            _walk.Step();
            if (_req.Edge(pair.Key).From.Equals(v)) return pair.Value;
        }
        return null;
    }

    /// <summary>
    /// Every ordering and direction of a lane's partitions at
    /// <paramref name="columns"/> columns whose against-flow weight fits
    /// <paramref name="against"/>.
    /// </summary>
    /// <param name="exact">Whether the weight must equal the allowance.</param>
    /// <param name="against">The against-flow weight this lane may take.</param>
    /// <returns>The columns with their signs, their weight and their key.</returns>
    private IEnumerable<(ImmutableArray<LaneColumnPlan> Chosen, int Weight, string Key)> OptionsAt(
        int lane, int columns, bool preferred, int against, bool exact)
    {
        // Walks the memoized partitions of this lane until they run out.
        for (int i = 0; PartitionAt(lane, columns, preferred, i, out var part); i++)
        {
            var (minus, plus) = (part.Least, part.Most);
            // Counts every order and sign pair within partition i, so the key "i.counter"
            // identifies an option the same way on every walk.
            long step = 0;
            foreach (var order in Orders(columns))
                foreach (var signs in SignVectors(columns, () => _walk.Step()))
                {
                    long counter = step++;
                    int flow = 0;
                    // A column with sign −1 is charged its forward edges, and one with +1 its
                    // returns. For example, with order [1,0], signs [+1,−1], minus [2,0] and plus
                    // [0,1], the flow is 1 + 2 = 3.
                    for (int k = 0; k < columns; k++)
                        flow += signs[k] < 0 ? minus[order[k]] : plus[order[k]];
                    // The last lane must use up exactly the remaining allowance, while earlier
                    // lanes may use less.
                    if (exact ? flow != against : flow > against) continue;
                    var chosen = new LaneColumnPlan[columns];
                    // Position k takes partition column order[k] with sign k.
                    for (int k = 0; k < columns; k++)
                        chosen[k] = new LaneColumnPlan(signs[k], part.Part[order[k]]);
                    yield return (ImmutableCollectionsMarshal.AsImmutableArray(chosen), flow, Inv.S(i) + "." + Inv.S(counter));
                }
        }
    }

    /// <summary>Every vector of column directions, starting from all +1.</summary>
    internal static IEnumerable<int[]> SignVectors(int n, Action step)
    {
        // Every sign starts at +1, and the same array is yielded and then changed, so a caller
        // must use it before advancing.
        var signs = new int[n];
        for (int i = 0; i < n; i++) signs[i] = 1;
        while (true)
        {
            step();
            yield return signs;
            int p = n - 1;
            while (p >= 0 && signs[p] < 0) signs[p--] = 1;
            if (p < 0) yield break;
            // Counts in binary with −1 as the one digit at the right end. For n = 2 the vectors
            // are [1,1], [1,−1], [−1,1], [−1,−1]; for n = 0 a single empty vector is yielded.
            signs[p] = -1;
        }
    }

    /// <summary>
    /// Every permutation of <paramref name="n"/> column indices, in
    /// lexicographic order.
    /// </summary>
    private IEnumerable<int[]> Orders(int n)
    {
        // The same array is yielded and then permuted in place, so a caller must use each order
        // before advancing.
        var order = new int[n];
        for (int i = 0; i < n; i++) order[i] = i;
        while (true)
        {
            _walk.Step();
            yield return order;
            int i = n - 2;
            while (i >= 0 && order[i] >= order[i + 1]) i--;
            if (i < 0) yield break;
            int j = n - 1;
            while (order[j] <= order[i]) j--;
            (order[i], order[j]) = (order[j], order[i]);
            // This is the standard next-permutation step: find the rightmost rise, swap in the
            // next larger value, then reverse the tail. For n = 3 this gives 012, 021, 102, 120,
            // 201, 210.
            Array.Reverse(order, i + 1, n - i - 1);
        }
    }

    /// <summary>
    /// Every plan on offer: per tier, against-flow allowance, band count and
    /// total column count, the lanes walked in order, duplicates skipped.
    /// </summary>
    private IEnumerable<LaneSerpentinePlan> Offered()
    {
        // Nothing is offered once a stop reason is recorded, or when there are no lanes.
        if (Limit is not null || LaneNodes.IsDefaultOrEmpty) yield break;
        int lanes = LaneNodes.Length;
        // least is the sum of lane minimums and the lowest total, widest is the largest lane
        // minimum and the first band cap, and longest is the most nodes in any lane and the last
        // band cap.
        int index = 0, least = 0, widest = 0, longest = 0;
        for (int l = 0; l < lanes; l++)
        {
            least += _least[l];
            widest = Math.Max(widest, _least[l]);
            longest = Math.Max(longest, LaneNodes[l].Length);
        }
        int inLane = 0;
        // Counts edges whose ends share a lane; the against-flow allowance never exceeds this
        // count.
        foreach (var e in _req.Edges)
            if (_laneOf.TryGetValue(e.From, out int from) && _laneOf.TryGetValue(e.To, out int to) && from == to)
                inLane++;
        var chosen = new ImmutableArray<LaneColumnPlan>[lanes];
        var keys = new string[lanes];
        var offered = new HashSet<string>(StringComparer.Ordinal);
        // The preferred tier is walked first, then the full tier.
        foreach (bool preferred in new[] { true, false })
        {
            Tier = preferred ? 1 : 2;
            _endTier = false;
            // Allowance, band cap and total columns each increase in turn, so plans with less
            // against-flow and fewer columns come first; EndTier stops all three loops.
            for (int against = 0; against <= inLane && !_endTier; against++)
                for (int bands = widest; bands <= longest && !_endTier; bands++)
                {
                    // The most columns at this band cap is the sum of min(bands, lane length). For
                    // example, with bands 3 and lanes of 2 and 5 nodes, it is 2 + 3 = 5.
                    int most = 0;
                    for (int l = 0; l < lanes; l++) most += Math.Min(bands, LaneNodes[l].Length);
                    for (int total = least; total <= most && !_endTier; total++)
                    {
                        // Set before each walk so that a budget stop can report exactly where the
                        // search was.
                        Position = "tier " + Inv.S(Tier) + " (" + (preferred ? "preferred" : "full")
                            + " options), against-flow " + Inv.S(against) + " of at most " + Inv.S(inLane)
                            + ", bands " + Inv.S(bands) + ", total columns " + Inv.S(total);
                        foreach (var plan in Walk(0, total, bands, false, preferred, against, chosen, keys))
                        {
                            _walk.Step();
                            // Tier 1 records each plan's text and skips repeats; tier 2 skips the
                            // plans tier 1 offered but records nothing itself.
                            if (preferred ? !offered.Add(plan.ToString()) : offered.Contains(plan.ToString())) continue;
                            // Index numbers plans in the order they are offered, and the allowance
                            // and band cap are stamped onto the plan.
                            yield return plan with { Index = index++, Against = against, Bands = bands };
                            // If the consumer calls EndTier after receiving this plan, the walk
                            // leaves the current tier.
                            if (_endTier) break;
                        }
                    }
                }
        }
        // Reached only when the enumeration runs to completion.
        Position = "the walk's end: every plan of both tiers judged, pruned or bound out";
    }

    /// <summary>The next offered plan, or none when the walk has ended; an
    /// exhausted budget reports the interruption.</summary>
    public (FoldStepEnd, LaneSerpentinePlan?) Next(StageBudget b)
    {
        // The caller's budget is installed on every call, so all steps in the resumed walk charge
        // the current budget.
        ArgumentNullException.ThrowIfNull(b);
        _walk = b;
        _plans ??= Offered().GetEnumerator();
        try
        {
            // Done with a null plan means the walk has ended.
            return (FoldStepEnd.Done, _plans.MoveNext() ? _plans.Current : null);
        }
        catch (StageBudget.StopException)
        {
            // A budget stop ends the enumerator (an iterator that throws is finished); the caller
            // gives the unit up when it is Interrupted.
            return (FoldStepEnd.Interrupted, null);
        }
    }

    /// <summary>Every plan still on offer until the walk ends or is interrupted.</summary>
    public IEnumerable<LaneSerpentinePlan> Plans(StageBudget b)
    {
        // Stops at the first interruption or at the end of the walk.
        while (true)
        {
            var (end, plan) = Next(b);
            if (end != FoldStepEnd.Done || plan is null) yield break;
            yield return plan;
        }
    }

    /// <summary>Ends the tier being walked.</summary>
    public void EndTier() => _endTier = true;

    /// <summary>
    /// Chooses this lane's column count c and its options, then hands off to Decide. rest reserves
    /// the minimums of later lanes. For example, with 7 left, later minimums 2 + 1, a lane of 5
    /// nodes and cap 4, hi = min(4, 5, 4) = 4.
    /// </summary>
    private IEnumerable<LaneSerpentinePlan> Walk(int lane, int left, int cap, bool atCap, bool preferred, int against,
        ImmutableArray<LaneColumnPlan>[] chosen, string[] keys)
    {
        int lanes = LaneNodes.Length;
        int rest = 0;
        for (int l = lane + 1; l < lanes; l++) rest += _least[l];
        int lo = _least[lane];
        int hi = Math.Min(cap, Math.Min(LaneNodes[lane].Length, left - rest));
        // The last lane must take exactly the columns still left.
        if (lane == lanes - 1)
        {
            if (left < lo || left > hi) yield break;
            lo = hi = left;
        }
        for (int c = lo; c <= hi; c++)
        {
            IEnumerable<(ImmutableArray<LaneColumnPlan> Chosen, int Weight, string Key)> options;
            // A zero-column lane has a single empty option keyed "0.0"; the last lane asks for an
            // exact against-flow match.
            if (c != 0) options = OptionsAt(lane, c, preferred, against, lane == lanes - 1);
            else options = [(ImmutableArray<LaneColumnPlan>.Empty, 0, "0.0")];
            foreach (var (columns, weight, key) in options)
            {
                _walk.Step();
                chosen[lane] = columns;
                // The key chains each lane's tier letter, column count and option key, as in
                // "p2.0.3/p1.1.0", so equal keys mean equal prefixes.
                keys[lane] = (lane == 0 ? "" : keys[lane - 1] + "/") + (preferred ? "p" : "f") + Inv.S(c) + "." + key;
                // Passes on the columns still left and the allowance still unspent, and records
                // whether any lane has hit the band cap.
                foreach (var plan in Decide(lane, left - c, cap, atCap || c == cap, preferred, against - weight, chosen, keys))
                    yield return plan;
            }
        }
    }

    private IEnumerable<LaneSerpentinePlan> Decide(int lane, int left, int cap, bool atCap, bool preferred, int against,
        ImmutableArray<LaneColumnPlan>[] chosen, string[] keys)
    {
        bool last = lane == LaneNodes.Length - 1;
        // A complete plan must use every column and have some lane exactly at the cap, so each
        // plan belongs to one band count only.
        if (last && (left != 0 || !atCap)) yield break;
        _walk.Step();
        // The first check of a key is cached with its templates, and later visits reuse it.
        if (!_checked.TryGetValue(keys[lane], out var verdict))
            _checked[keys[lane]] = verdict = Check(lane, last, chosen, _walk);
        if (!verdict.Check) yield break;
        // chosen is copied because the arrays keep being overwritten as the walk continues;
        // Offered replaces the index 0.
        if (last)
            yield return new LaneSerpentinePlan(0, ImmutableCollectionsMarshal.AsImmutableArray(chosen.ToArray()), verdict.Templates);
        else
            foreach (var plan in Walk(lane + 1, left, cap, atCap, preferred, against, chosen, keys))
                yield return plan;
    }

    /// <summary>Checks the lanes chosen so far: no node side taken twice, and
    /// for the whole arrangement which crossing edges need the H-V-H plan.</summary>
    private (bool, ImmutableArray<EdgeId>) Check(int lane, bool whole, ImmutableArray<LaneColumnPlan>[] chosen, StageBudget b)
    {
        // Places every node of lanes 0 through lane.
        var (where, outer) = Locate(lane, chosen, b);
        var taken = new HashSet<(NodeId, Side)>();
        var deferred = new List<EdgeSpec>();
        // Edges with an unplaced end are skipped. Cross-column forward edges that may use a
        // template are deferred, and every other edge claims its two node sides at once; a side
        // claimed twice prunes the arrangement.
        foreach (var e in _byId)
        {
            b.Step();
            if (!where.TryGetValue(e.From, out var f) || !where.TryGetValue(e.To, out var t)) continue;
            if (f.Column != t.Column && !_returns.ContainsKey(e.Id) && MayTemplate(e, f, t, outer))
                deferred.Add(e);
            else
            {
                var (from, to) = Places(e, f, t, false);
                if (!taken.Add((e.From, from)) || !taken.Add((e.To, to)))
                {
                    _prunedPlace++;
                    return (false, ImmutableArray<EdgeId>.Empty);
                }
            }
        }
        var templates = new List<EdgeId>();
        // Deferred edges are settled only for the whole arrangement; for a prefix they go to Sound
        // as unsettled and are left out of its arcs.
        if (whole)
            foreach (var e in deferred)
            {
                b.Step();
                var f = where[e.From];
                var t = where[e.To];
                var (from, to) = Places(e, f, t, false);
                // If the plain sides are already taken, the edge switches to the H-V-H plan, whose
                // ends share one side.
                if (taken.Contains((e.From, from)) || taken.Contains((e.To, to)))
                {
                    templates.Add(e.Id);
                    (from, to) = Places(e, f, t, true);
                }
                if (!taken.Add((e.From, from)) || !taken.Add((e.To, to)))
                {
                    _prunedPlace++;
                    return (false, ImmutableArray<EdgeId>.Empty);
                }
            }
        // Even with no side conflict, the arrangement must still pass Sound.
        return (Sound(lane, chosen, templates, whole ? null : deferred, where, b),
            ImmutableCollectionsMarshal.AsImmutableArray(templates.ToArray()));
    }

    /// <summary>The sides an edge leaves and enters by.</summary>
    private (Side, Side) Places(EdgeSpec e, (int Column, int Lane, int Index, int Member, int Sign) f,
        (int Column, int Lane, int Index, int Member, int Sign) t, bool hvh)
    {
        // Within one column, the column sign decides the direction, negated for a return. For
        // example, a forward edge in a +1 column leaves Bottom and enters Top, while a return
        // there leaves Top.
        if (f.Column == t.Column)
            return (_returns.ContainsKey(e.Id) ? -f.Sign : f.Sign) <= 0 ? (Side.Top, Side.Bottom) : (Side.Bottom, Side.Top);
        // Under the H-V-H plan, both ends use the side facing the target column.
        if (hvh)
        {
            var side = t.Column < f.Column ? Side.Left : Side.Right;
            return (side, side);
        }
        // A plain crossing leaves toward the target column and enters from the side facing the
        // source.
        return t.Column <= f.Column ? (Side.Left, Side.Right) : (Side.Right, Side.Left);
    }

    private bool MayTemplate(EdgeSpec e, (int Column, int Lane, int Index, int Member, int Sign) f,
        (int Column, int Lane, int Index, int Member, int Sign) t, int[] outer)
    {
        // Decision sources and labelled edges never take a template.
        if (IsDecision(e.From) || e.HasLabel) return false;
        // A rightward edge qualifies only if it lands in its lane's last column, and a leftward
        // one only if it lands in its lane's first column.
        return t.Column >= f.Column ? t.Index == outer[t.Lane] : t.Index == 0;
    }

    /// <summary>Each node's column, lane, column within the lane, position and
    /// sign, and each lane's last column index.</summary>
    private (Dictionary<NodeId, (int Column, int Lane, int Index, int Member, int Sign)>, int[]) Locate(
        int lane, ImmutableArray<LaneColumnPlan>[] chosen, StageBudget b)
    {
        // Column numbers run across lanes in order; if a node appeared in two columns, the later
        // one would win.
        var where = new Dictionary<NodeId, (int Column, int Lane, int Index, int Member, int Sign)>();
        var outer = new int[lane + 1];
        int column = 0;
        for (int l = 0; l <= lane; l++)
        {
            // outer holds each lane's last column index, or −1 for a lane with no columns.
            outer[l] = chosen[l].Length - 1;
            for (int k = 0; k < chosen[l].Length; k++, column++)
                for (int m = 0; m < chosen[l][k].Members.Length; m++)
                {
                    b.Step();
                    where[chosen[l][k].Members[m]] = (column, l, k, m, chosen[l][k].Sign);
                }
        }
        return (where, outer);
    }

    /// <summary>Whether the vertical placement of the chosen columns has no
    /// positive cycle and fits the room.</summary>
    private bool Sound(int lane, ImmutableArray<LaneColumnPlan>[] chosen, List<EdgeId> templates, List<EdgeSpec>? unsettled,
        Dictionary<NodeId, (int Column, int Lane, int Index, int Member, int Sign)> where, StageBudget b)
    {
        // Templated edges get an ordering arc, and unsettled edges are left out.
        var templated = templates.ToHashSet();
        var skipped = unsettled?.Select(static e => e.Id).ToHashSet() ?? new HashSet<EdgeId>();
        var index = new Dictionary<NodeId, int>();
        var reach = new List<Dyadic>();
        // Each node's lowest possible centre is its half height, which puts its top at zero or
        // below.
        foreach (var (node, _) in where)
        {
            b.Step();
            index[node] = reach.Count;
            reach.Add(HalfOf(node).Item2);
        }
        var arcs = new List<(int From, int To, Dyadic Weight)>();
        // The gap a templated edge forces between its end centres is the larger of _d + Inset and
        // NodeGap.
        var hop = Max(Add(_d, Inset), NodeGap);
        foreach (var e in _byId)
        {
            b.Step();
            if (!where.TryGetValue(e.From, out var f) || !where.TryGetValue(e.To, out var t)
                || skipped.Contains(e.Id) || f.Column == t.Column) continue;
            int u = index[e.From], v = index[e.To];
            // A templated edge orders its ends according to the target column's sign.
            if (templated.Contains(e.Id))
                arcs.Add(t.Sign > 0 ? (u, v, hop) : (v, u, hop));
            else
            {
                // A plain cross-column edge gets zero arcs both ways, which forces equal centre
                // heights for a straight horizontal run.
                arcs.Add((u, v, Zero));
                arcs.Add((v, u, Zero));
            }
        }
        // Consecutive members must be at least half above + gap + half below apart, in the
        // direction of the column's sign.
        for (int l = 0; l <= lane; l++)
            foreach (var col in chosen[l])
                for (int m = 1; m < col.Members.Length; m++)
                {
                    b.Step();
                    var above = col.Members[m - 1];
                    var below = col.Members[m];
                    // The gap is the larger of NodeGap and any pair-specific gap.
                    var gap = _pairGap.TryGetValue((above, below), out var pair) ? Max(NodeGap, pair) : NodeGap;
                    var need = Add(Add(HalfOf(above).Item2, gap), HalfOf(below).Item2);
                    arcs.Add(col.Sign > 0 ? (index[above], index[below], need) : (index[below], index[above], need));
                }
        // A longest-path relaxation runs for node count + 1 rounds; if values are still rising
        // after that, a positive cycle exists. For example, arcs a→b of 36 and b→a of 0 keep
        // raising both values.
        bool settled = false;
        for (int round = 0; round <= reach.Count && !settled; round++)
        {
            settled = true;
            foreach (var (from, to, weight) in arcs)
            {
                b.Step();
                var next = Add(reach[from], weight);
                if (next > reach[to])
                {
                    reach[to] = next;
                    settled = false;
                }
            }
        }
        // An unsettled relaxation counts as a cycle prune.
        if (!settled)
        {
            _prunedCycle++;
            return false;
        }
        // The span is the lowest node bottom, meaning the centre plus half the height, over all
        // placed nodes.
        var span = Zero;
        foreach (var (node, k) in index)
        {
            b.Step();
            span = Max(span, Add(reach[k], HalfOf(node).Item2));
        }
        // A span past the room counts as a span prune.
        if (span > _room)
        {
            _prunedSpan++;
            return false;
        }
        return true;
    }

    /// <summary>Binds the built geometry into a checked candidate and its
    /// proposal envelope.</summary>
    private ProposalEnvelope Bind(Dictionary<NodeId, Dyadic> X, Dictionary<NodeId, Dyadic> Y,
        Dictionary<EdgeId, List<(Dyadic, Dyadic)>> routes,
        Dictionary<EdgeId, (Dyadic, Dyadic, Dyadic, Dyadic, int, Dyadic)> labels,
        Dyadic[] borders, Dictionary<EdgeId, EdgeBuild> plans, LaneColumnsChoice @record, StageBudget b,
        Rect<Plan> inner, Dyadic thickness, bool flowEnd)
    {
        // Rows are the distinct Y values in ascending order, and each node's rank is its row
        // index.
        var rows = Y.Values.Distinct().OrderBy(static v => v, DyadicOrder).ToList();
        var rank = Y.ToDictionary(static kv => kv.Key, kv => rows.IndexOf(kv.Value));
        var ranks = rank.Select(static kv => (kv.Key, kv.Value)).ToList();
        // Nodes are grouped by row and lane, ordered left to right by X within each group.
        var groups = _req.Nodes.GroupBy(n => (rank[n.Id], n.Lane)).Select(g =>
        {
            IReadOnlyList<NodeId> members = [.. g.OrderBy(n => X[n.Id], DyadicOrder).Select(static n => n.Id)];
            return (g.Key.Item1, g.Key.Item2, members);
        }).ToList();
        var edges = new List<EdgeChoice>();
        var gaps = new List<TrackGap>();
        var labelChoices = new List<LabelChoice>();
        // Edges are visited in ordinal id order, so every list built here is deterministic.
        foreach (var s in _req.Edges.OrderBy(static e => e.Id, EdgeId.Ordinal))
        {
            b.Step();
            var plan = plans[s.Id];
            // The planned sides are mapped to physical ones through the frame map.
            PlaceMap.ToPhysical(_map, plan.From).TryGetValue(out var from);
            PlaceMap.ToPhysical(_map, plan.To).TryGetValue(out var to);
            var route = routes[s.Id];
            var moves = new List<string>();
            // Each route step becomes a move: the same X gives a vertical move, otherwise a
            // horizontal one. For example, (0,0) to (0,10) to (20,10) reads "+Y +X".
            for (int k = 0; k + 1 < route.Count; k++)
                moves.Add(route[k].Item1 == route[k + 1].Item1
                    ? route[k + 1].Item2 > route[k].Item2 ? "+Y" : "-Y"
                    : route[k + 1].Item1 > route[k].Item1 ? "+X" : "-X");
            var word = RouteWord.Parse(string.Join(" ", moves));
            edges.Add(new EdgeChoice(s.Id, from, to, word));
            // Each segment of the route word gets its own track gap on that segment's axis.
            for (int k = 0; k < word.Segments; k++)
                gaps.Add(new TrackGap("g:" + s.Id.Value + "#" + Inv.S(k), word.Steps[k].TrackAxis,
                    ImmutableCollectionsMarshal.AsImmutableArray(new[] { Refs.Segment(s.Id, k) })));
            // Only edges that have a label entry get a label choice.
            if (labels.TryGetValue(s.Id, out var label))
                labelChoices.Add(new LabelChoice(s.Id, label.Item5, label.Item6, 1, Zero));
        }
        // This first candidate has no separations; it exists so that its pairs can be enumerated.
        var opened = Candidate.Create(_req, ranks, groups, edges, gaps, Array.Empty<SeparationChoice>(),
            Array.Empty<CrossingPermission>(), Array.Empty<AlignmentWindow>(), labelChoices, b, _d, ConventionProfile.R9,
            null, null, null, null, null, null, null, null, null, null);
        // An interruption becomes a budget stop, naming cancellation if it was requested.
        if (opened.Refusal == CandidateRefusal.Interrupted)
            throw new StageBudget.StopException(default(StagePhase),
                b.Cancellation.IsCancellationRequested ? StageStop.Cancelled : StageStop.BudgetExhausted);
        if (opened.Candidate is null)
            throw new Refused("CandidateRefused", opened.Refusal + " " + opened.Detail);
        var separations = new List<SeparationChoice>();
        var crossings = new List<CrossingPermission>();
        // Only node pairs, and pair rows that need a separation choice, are considered.
        foreach (var (first, second, row) in PairUniverse.Rows(opened.Candidate))
        {
            bool nodes = row == PairRow.NodeNode;
            if (!nodes && !PairRows.NeedsSeparationChoice(row)) continue;
            b.Step();
            SeparationChoice? choice = null;
            // Tries Y after, Y before, X after and X before, and takes the first that clears. For
            // example, with near Y [0,20], far [40,60] and clearance 16, after gives 40 − 20 = 20
            // ≥ 16, so (Y, after) is chosen.
            foreach (var (axis, after) in new[] { (Axis.Y, true), (Axis.Y, false), (Axis.X, true), (Axis.X, false) })
            {
                // Node pairs use NodeGap as clearance, and other pairs use the clearance the
                // convention states.
                var clearance = nodes ? NodeGap : Convention.StatedClearance(opened.Candidate, first, second, axis).Value;
                var near = Extent(first, axis);
                var far = Extent(second, axis);
                if ((after ? Sub(far.Item1, near.Item2) : Sub(near.Item1, far.Item2)) >= clearance)
                {
                    choice = new SeparationChoice(first, second, axis, after);
                    break;
                }
            }
            // When no side separates the pair, perpendicular segments may cross; any other pair is
            // refused.
            if (choice is not null)
                separations.Add(choice);
            else if (row == PairRow.SegmentSegmentPerpendicular)
                crossings.Add(new CrossingPermission((SegmentRef)first.Id, (SegmentRef)second.Id));
            else
                throw new Refused("PlannedClearanceViolated",
                    "the planned geometry separates no side of " + first + ", " + second + " (" + row + ")");
        }
        // The candidate is rebuilt with the chosen separations and crossings, and refusals are
        // handled the same way.
        var separated = Candidate.Create(_req, ranks, groups, edges, gaps, separations, crossings,
            Array.Empty<AlignmentWindow>(), labelChoices, b, _d, ConventionProfile.R9,
            null, null, null, null, null, null, null, null, null, null);
        if (separated.Refusal == CandidateRefusal.Interrupted)
            throw new StageBudget.StopException(default(StagePhase),
                b.Cancellation.IsCancellationRequested ? StageStop.Cancelled : StageStop.BudgetExhausted);
        if (separated.Candidate is null)
            throw new Refused("CandidateRefused", separated.Refusal + " " + separated.Detail);
        // The lane-columns record must attach, or the proposal is refused.
        var candidate = separated.Candidate.WithLaneColumns(@record)
            ?? throw new Refused("CandidateRefused", "the lane-serpentine record is incomplete");
        var commitments = new List<EdgeCommitment>();
        var evidence = new List<ReturnEvidence>();
        foreach (var edge in _req.Edges.OrderBy(static e => e.Id, EdgeId.Ordinal))
        {
            b.Step();
            var kind = plans[edge.Id].Kind;
            // Column and across-along-across edges count as forward, returns as returns, and
            // hand-offs as same-row.
            var relation = kind switch
            {
                Kind.Column or Kind.AcrossAlongAcross => EdgeRelation.Forward,
                Kind.Return => EdgeRelation.Return,
                _ => EdgeRelation.SameRow,
            };
            // The commitment flag is false only for across-along-across edges.
            commitments.Add(new EdgeCommitment(edge.Id, relation, kind != Kind.AcrossAlongAcross));
            // Each return's evidence names its header from the prepass.
            if (kind == Kind.Return)
                evidence.Add(new ReturnEvidence(edge.Id, _returns[edge.Id], "dominators:" + _req.Analysis.Rule));
        }
        var restrictions = new List<MetricRestriction>();
        // Every node centre is pinned to its built X and Y.
        foreach (var node in _req.Nodes)
        {
            b.Step();
            restrictions.Add(new MetricRestriction("translated-content", Axis.X,
                new MetricTerm(MetricTermKind.NodeCentre, node.Id, null, 0), MetricTerm.Origin, X[node.Id]));
            restrictions.Add(new MetricRestriction("translated-content", Axis.Y,
                new MetricTerm(MetricTermKind.NodeCentre, node.Id, null, 0), MetricTerm.Origin, Y[node.Id]));
        }
        // Lane borders number one more than the lanes, so borders must hold that many entries.
        for (int k = 0; k <= _req.Lanes.Length; k++)
            restrictions.Add(new MetricRestriction("joint-border", Axis.X,
                new MetricTerm(MetricTermKind.LaneBoundary, null, null, k), MetricTerm.Origin, borders[k]));
        // The pool starts at the inner rectangle's top Y and ends at its bottom Y.
        restrictions.Add(new MetricRestriction("full-pool", Axis.Y,
            new MetricTerm(MetricTermKind.PoolStart, null, null, 0), MetricTerm.Origin, inner.MinY));
        restrictions.Add(new MetricRestriction("full-pool", Axis.Y,
            new MetricTerm(MetricTermKind.PoolEnd, null, null, 0), MetricTerm.Origin, inner.MaxY));
        // An across-along-across edge pins the X of its track 1 to the X of its route's second
        // point.
        foreach (var (id, build) in plans.OrderBy(static kv => kv.Key, EdgeId.Ordinal))
            if (build.Kind == Kind.AcrossAlongAcross)
                restrictions.Add(new MetricRestriction("corridor", Axis.X,
                    new MetricTerm(MetricTermKind.Track, null, id, 1), MetricTerm.Origin, routes[id][1].Item1));
        // Binds the candidate, sizes, evidence, commitments and restrictions under this unit's
        // policy and checker; a missing envelope is refused.
        var bound = ProposalEnvelope.Bind(ProposalFamilies.Structural, candidate, _a.Sizes,
            StructuralProducer.PolicyOf("link-compact-lanes/4"), null, null, evidence, commitments, HardInputs.None,
            restrictions, StructuralProducer.CheckerOf("link-compact-lanes/4"), null);
        return bound.Envelope ?? throw new Refused("EnvelopeRefused", bound.Refusal + " " + bound.Detail);

        (Dyadic, Dyadic) Extent(ObjRef o, Axis axis)
        {
            // Returns an object's low and high extent on the axis, read from the built geometry.
            switch (o.Kind)
            {
                case ObjKind.Node:
                    var node = (NodeId)o.Id;
                    var (halfX, halfY) = HalfOf(node);
                    // A node's extent is its centre plus or minus the half size on that axis.
                    if (axis != Axis.X) return (Sub(Y[node], halfY), Add(Y[node], halfY));
                    return (Sub(X[node], halfX), Add(X[node], halfX));
                case ObjKind.Segment:
                    var segment = (SegmentRef)o.Id;
                    // Segment K runs from route point K to point K + 1.
                    var path = routes[segment.Edge];
                    var start = path[segment.K];
                    var end = path[segment.K + 1];
                    if (axis != Axis.X) return (Min(start.Item2, end.Item2), Max(start.Item2, end.Item2));
                    return (Min(start.Item1, end.Item1), Max(start.Item1, end.Item1));
                case ObjKind.Label:
                    var label = labels[((LabelRef)o.Id).Edge];
                    // Label tuples hold X low, X high, Y low and Y high as items 1 to 4.
                    if (axis != Axis.X) return (label.Item3, label.Item4);
                    return (label.Item1, label.Item2);
                case ObjKind.Header:
                    var laneId = ((HeaderRef)o.Id).Lane;
                    int at = _req.LaneIndex(laneId);
                    // A header spans its lane between two borders, and in Y it sits at the inner
                    // top, or at the inner bottom when flowEnd is set.
                    if (axis == Axis.X) return (borders[at], borders[at + 1]);
                    if (!flowEnd) return (inner.MinY, Add(inner.MinY, _a.Sizes.HeaderThickness[laneId]));
                    return (Sub(inner.MaxY, _a.Sizes.HeaderThickness[laneId]), inner.MaxY);
                default:
                    // Any other kind of object has no planned extent and is refused.
                    throw new Refused("PlannedClearanceViolated", "no planned extent for " + o);
            }
        }
    }

    /// <summary>Whether two extents come closer than the clearance.</summary>
    internal static bool ana(Dyadic lo1, Dyadic hi1, Dyadic lo2, Dyadic hi2, Dyadic clearance)
        => Sub(lo2, hi1) < clearance && Sub(lo1, hi2) < clearance;

    /// <summary>
    /// Carries an outcome code alongside the message; Build turns it into the proposal's outcome.
    /// </summary>
    private sealed class Refused : Exception
    {
        public Refused(string outcome, string detail) : base(detail)
        {
            Outcome = outcome;
        }

        public string Outcome { get; }
    }

    /// <summary>
    /// Corridor defaults to −1 and Before to false.
    /// </summary>
    private sealed record EdgeBuild(Kind Kind, Side From, Side To, int Corridor = -1, bool Before = false);

    private sealed record ColumnBuild(int Lane, int Index, int Sign, List<NodeId> Members);

    /// <summary>
    /// Bind maps each kind to an edge relation, and only AcrossAlongAcross loses the commitment
    /// flag.
    /// </summary>
    private enum Kind
    {
        Column,
        Return,
        HandOff,
        AcrossAlongAcross,
    }
}
