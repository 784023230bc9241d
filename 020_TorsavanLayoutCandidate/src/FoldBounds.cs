/*
 * Bounds how tall a folded layout's flow must be and proposes segment plans for folding it.
 * FlowGraph.Build turns the request and the admitted sizes into arrays indexed by a deterministic
 * topological position, and both public paths share that build. PathBound and BandBound take a
 * longest entry-to-exit path over all nodes or over some of them. Propose first rejects globally
 * infeasible inputs and then hands the graph to Proposer, which fills two memoised segment-cost
 * tables, solves a min-max suffix recurrence per form and k, and offers each balanced plan with
 * its one-step neighbours. Work is charged to one StageBudget, and a budget stop becomes a
 * Cancelled or BudgetEnded result rather than an exception.
 */
using System.Collections.Immutable;
using System.Numerics;
using System.Runtime.InteropServices;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// The fold's planning bounds (spec 14.2): a lower bound on the flow, and proposed plans per folding form and per segment
/// along the wrap.
/// </summary>
/// <remarks>
/// SEMANTICS. <c>k_lo</c> is the smallest k from 2 to the node count at which the balanced plan's every segment bound stays
/// within the folded flow height. Per segment, a band's cost is the longest entry-to-exit path through its own nodes.
/// </remarks>
public static class FoldBounds
{
    /// <summary>The path bound (Stage F, spec 12.1): the longest directed path under <paramref name="departure"/>.</summary>
    public static FlowBound PathBound(DomainRequest request, AdmittedSizes sizes, ConventionProfile profile,
        Dyadic departure, StageBudget? budget = null) =>
        Bound(request, sizes, profile, departure, band: null, budget);

    /// <summary>The same bound with the longest path restricted to a set of nodes (spec 12.1).</summary>
    public static FlowBound BandBound(DomainRequest request, AdmittedSizes sizes, ConventionProfile profile,
        Dyadic departure, IEnumerable<NodeId> band, bool reversed = false, StageBudget? budget = null)
    {
        // Only BandBound checks the band for null, because PathBound passes null on purpose to
        // mean every node.
        ArgumentNullException.ThrowIfNull(band);
        return Bound(request, sizes, profile, departure, band, reversed, budget);
    }

    /// <summary>
    /// Forwarding overload used by PathBound: the full-graph path is never reversed.
    /// </summary>
    private static FlowBound Bound(DomainRequest request, AdmittedSizes sizes, ConventionProfile profile, Dyadic departure,
        IEnumerable<NodeId>? band, StageBudget? budget) =>
        Bound(request, sizes, profile, departure, band, false, budget);

    private static FlowBound Bound(DomainRequest request, AdmittedSizes sizes, ConventionProfile profile, Dyadic departure,
        IEnumerable<NodeId>? band, bool reversed, StageBudget? budget)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(sizes);
        // Enum.IsDefined rejects integers cast to ConventionProfile that match no member, before
        // the rank gap is looked up from the profile.
        if (!Enum.IsDefined(profile))
        {
            throw new ArgumentException($"the convention profile {(int)profile} is not defined", nameof(profile));
        }

        // Spent is read before any work, so the result reports only this call's spending even when
        // the caller shares one budget across stages.
        StageBudget b = budget ?? StageBudget.Unlimited();
        long start = b.Spent;
        Dyadic gap = ConventionProfiles.RankGap(profile, departure);
        Rect<Plan> inner = request.Map.ToPlan(sizes.Inner);
        // The inner flow height is taken before the try so that the catch can still report it on a
        // budget stop.
        Dyadic innerFlow = Sub(inner.MaxY, inner.MinY);
        try
        {
            b.Enter(StagePhase.FoldPrepass);
            FlowGraph graph = FlowGraph.Build(request, sizes, gap, b);
            // member is indexed by topological position, not by the request's node index; a null
            // band sets every entry to true.
            bool[] member = new bool[graph.Count];
            if (band is null)
            {
                Array.Fill(member, true);
            }
            else
            {
                foreach (NodeId node in band)
                {
                    b.Step();
                    // Band ids are translated through Position; a null id or one missing from the
                    // graph is rejected, while a repeated id just sets the same flag again.
                    if (node is null || !graph.Position.TryGetValue(node, out int i))
                    {
                        throw new ArgumentException("the band names a node outside the request", nameof(band));
                    }

                    member[i] = true;
                }
            }

            (Dyadic height, ImmutableArray<NodeId> path) = graph.Longest(member, reversed, b);
            // The spend figure is the budget's growth since start, covering the build, the band
            // scan and the path search.
            return new(FoldWorkEnd.Completed, height, innerFlow, gap, path, b.Spent - start);
        }
        catch (StageBudget.StopException e)
        {
            // A StopException raised during the work lands here; the height is null and the path
            // is empty, but the inner flow and the gap are still reported.
            return new(e.Stop == StageStop.Cancelled ? FoldWorkEnd.Cancelled : FoldWorkEnd.BudgetEnded, null,
                innerFlow, gap, [], b.Spent - start);
        }
    }

    /// <summary>
    /// Stage K's proposal (spec 9.20 and 14.3): for each form and each k between 2 and the node count, the balanced plan,
    /// its neighbours with one breakpoint moved by one, and the least k whose balanced plan clears every bound (a k past
    /// the proposal limit is recorded, not evaluated). A typed global infeasibility or an exceptional resource stop ends
    /// the step with no proposal.
    /// </summary>
    public static FoldProposals Propose(DomainRequest request, AdmittedSizes sizes, ConventionProfile profile,
        Dyadic departure, StageBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(sizes);
        if (!Enum.IsDefined(profile))
        {
            throw new ArgumentException($"the convention profile {(int)profile} is not defined", nameof(profile));
        }

        StageBudget b = budget ?? StageBudget.Unlimited();
        long start = b.Spent;
        Dyadic gap = ConventionProfiles.RankGap(profile, departure);
        Rect<Plan> inner = request.Map.ToPlan(sizes.Inner);
        Dyadic innerFlow = Sub(inner.MaxY, inner.MinY);
        FlowGraph graph;
        try
        {
            b.Enter(StagePhase.FoldPrepass);
            graph = FlowGraph.Build(request, sizes, gap, b);
            (FoldGlobalBound reason, string message)? global = graph.Global(inner, b);
            // A global infeasibility short-circuits the proposal: no k is tried, the returned ks
            // and plans are empty, and the reason and message are carried through.
            if (global is not null)
            {
                return new(FoldProposalStatus.DoesNotFitFolded, graph.Order, innerFlow, gap, null, null, [], [],
                    global.Value.reason, global.Value.message, b.Spent - start);
            }

            // The same budget and start value flow into Proposer, so its reported spend includes
            // the build and the global check.
            return new Proposer(graph, innerFlow, b).Run(gap, start);
        }
        catch (StageBudget.StopException e)
        {
            // On a stop the order is empty even if the graph was built, and the message names the
            // phase and the kind of stop.
            return new(e.Stop == StageStop.Cancelled ? FoldProposalStatus.Cancelled : FoldProposalStatus.BudgetEnded,
                [], innerFlow, gap, null, null, [], [], null, $"{e.Phase} {e.Stop}", b.Spent - start);
        }
    }

    /// <summary>An exact sum (spec 9.17), refusing rather than saturating.</summary>
    internal static Dyadic Add(Dyadic a, Dyadic b)
    {
        // When TryAdd fails the exact sum cannot be represented, so this throws instead of
        // returning a rounded or clamped value.
        if (!Dyadic.TryAdd(a, b, out Dyadic sum))
        {
            throw new InvalidOperationException("an exact sum left the Dyadic domain");
        }

        return sum;
    }

    /// <summary>
    /// Subtraction is addition of the negation, so it inherits the same refusal on leaving the
    /// domain.
    /// </summary>
    internal static Dyadic Sub(Dyadic a, Dyadic b) => Add(a, -b);

    /// <summary>One named reservation ahead of a prepass allocation (spec 9.17 and 11.4).</summary>
    internal static void Reserve(StageBudget b, long elements, string site)
    {
        // The charge and its record are made before the caller allocates what they cover; the
        // record keeps the site name, the size and the spend before the charge.
        long before = b.Spent;
        b.Charge(elements);
        b.Record(site, elements, before);
    }

    /// <summary>The admitted dependency graph topologically and its folding data.</summary>
    private sealed class FlowGraph
    {
        /// <summary>
        /// Order lists node ids by topological position, and Position is its inverse; every
        /// per-node array below is indexed by that position.
        /// </summary>
        public required ImmutableArray<NodeId> Order { get; init; }
        public required Dictionary<NodeId, int> Position { get; init; }
        /// <summary>
        /// Preds holds, per position, the positions of its direct predecessors; because the order
        /// is topological, each of them is smaller than the node's own position.
        /// </summary>
        public required List<int>[] Preds { get; init; }
        /// <summary>Each node's height along the flow (<c>SideSizingPrimitive</c>).</summary>
        public required Dyadic[] H { get; init; }
        /// <summary>The entry clearance along the flow of the node's lane (<c>EntryClearance</c>).</summary>
        public required Dyadic[] Entry { get; init; }
        /// <summary>The exit clearance, the node-to-lane extent (<c>ExitClearance</c>).</summary>
        public required Dyadic[] Exit { get; init; }
        /// <summary>Each node's width across the flow.</summary>
        public required Dyadic[] W { get; init; }
        /// <summary>The lane's inset across the flow.</summary>
        public required Dyadic[] CrossInset { get; init; }
        /// <summary>
        /// Gap is added once per edge taken on a path, between the predecessor's distance and the
        /// next node's height.
        /// </summary>
        public required Dyadic Gap { get; init; }

        public int Count => Order.Length;

        /// <summary>
        /// Builds the graph in a fixed topological order (Kahn's algorithm over a node ordinal; spec 5.4.2), which is what
        /// makes a lower bound and the execution order agree (spec 12.2).
        /// </summary>
        public static FlowGraph Build(DomainRequest r, AdmittedSizes s, Dyadic gap, StageBudget b)
        {
            ImmutableArray<NodeSpec> nodes = r.Nodes;
            int n = nodes.Length;
            // index maps ids to their place in r.Nodes; the ready set below orders nodes by that
            // place, not by id.
            Dictionary<NodeId, int> index = InputSized.Map<NodeId, int>(b, n, "fold.index");
            for (int i = 0; i < n; i++)
            {
                b.Step();
                index[nodes[i].Id] = i;
            }

            // Reserves the indegree array and the outgoing lists, two entries per node.
            Reserve(b, 2L * n, "fold.kahn");
            int[] indegree = new int[n];
            List<int>[] outgoing = new List<int>[n];
            for (int i = 0; i < n; i++)
            {
                outgoing[i] = [];
            }

            // A repeated edge raises the indegree twice and is listed twice in outgoing, so both
            // copies are undone in the loop below; an endpoint absent from the nodes makes the
            // dictionary indexer throw KeyNotFoundException.
            foreach (EdgeSpec edge in r.Edges)
            {
                b.Step();
                int from = index[edge.From];
                int to = index[edge.To];
                outgoing[from].Add(to);
                indegree[to]++;
            }

            // Taking the smallest ready request index each time makes the order deterministic: for
            // nodes A, B, C with only the edge C to A, the ready set starts as {1, 2}, takes B,
            // then C, which frees A, giving B, C, A.
            SortedSet<int> ready = new(Comparer<int>.Create((p, q) => p.CompareTo(q)));
            for (int i = 0; i < n; i++)
            {
                if (indegree[i] == 0)
                {
                    ready.Add(i);
                }
            }

            ImmutableArray<NodeId>.Builder builder = InputSized.Builder<NodeId>(b, n, "fold.order");
            Dictionary<NodeId, int> position = InputSized.Map<NodeId, int>(b, n, "fold.position");
            while (ready.Count > 0)
            {
                b.Step();
                int node = ready.Min;
                ready.Remove(node);
                // position is assigned before Add, so it equals the index the id gets in the
                // order.
                position[nodes[node].Id] = builder.Count;
                builder.Add(nodes[node].Id);
                foreach (int next in outgoing[node])
                {
                    b.Step();
                    if (--indegree[next] == 0)
                    {
                        ready.Add(next);
                    }
                }
            }

            // Nodes on a cycle never reach indegree zero, so a short order is how a cycle shows.
            if (builder.Count != n)
            {
                throw new InvalidOperationException("the admitted request has a cycle");
            }

            // Reserves the six per-node arrays that follow.
            Reserve(b, 6L * n, "fold.sizes");
            List<int>[] preds = new List<int>[n];
            Dyadic[] h = new Dyadic[n];
            Dyadic[] entry = new Dyadic[n];
            Dyadic[] exit = new Dyadic[n];
            Dyadic[] w = new Dyadic[n];
            Dyadic[] crossInset = new Dyadic[n];
            for (int p = 0; p < n; p++)
            {
                b.Step();
                preds[p] = [];
                NodeId id = builder[p];
                Size<Plan> ns = r.Map.ToPlan(s.Nodes[id]);
                h[p] = ns.Height;
                w[p] = ns.Width;
                LaneId? lane = r.Node(id).Lane;
                // Nodes without a lane keep the default entry, exit and inset values.
                if (lane is not null)
                {
                    // The entry clearance stacks the lane header's thickness, when the lane has a
                    // header, on the node-to-lane clearance; the exit clearance and the cross
                    // inset use the clearance alone.
                    Dyadic header = r.Lanes[r.LaneIndex(lane)].HasHeader ? s.HeaderThickness[lane] : Dyadic.Zero;
                    entry[p] = Add(header, Convention.NodeToLane);
                    exit[p] = Convention.NodeToLane;
                    crossInset[p] = Convention.NodeToLane;
                }
            }

            foreach (EdgeSpec edge in r.Edges)
            {
                b.Step();
                // Predecessors are filled in edge order and stored as topological positions, so a
                // repeated edge leaves a duplicate, which the max-based passes tolerate.
                preds[position[edge.To]].Add(position[edge.From]);
            }

            return new()
            {
                Order = builder.MoveToImmutable(), Position = position, Preds = preds,
                H = h, Entry = entry, Exit = exit, W = w, CrossInset = crossInset, Gap = gap,
            };
        }

        /// <summary>
        /// The longest directed path over the members (spec 12.1): Kahn order, AddExtent, strict improvement, earliest
        /// position on ties. A reversed path swaps the entry and exit clearances.
        /// </summary>
        public (Dyadic Height, ImmutableArray<NodeId> Path) Longest(bool[] member, bool reversed, StageBudget b)
        {
            // Positions are visited in topological order, so every predecessor's dist is final
            // before its successors read it; non-members are skipped, and they are also ignored as
            // predecessors.
            int n = Count;
            Reserve(b, 2L * n, "fold.path");
            Dyadic[] dist = new Dyadic[n];
            int[] back = new int[n];
            int bestIndex = -1;
            Dyadic best = Dyadic.Zero;
            for (int i = 0; i < n; i++)
            {
                b.Step();
                if (!member[i])
                {
                    continue;
                }

                // A path starts with its first node's entry clearance plus its height; reversed
                // swaps which clearance opens the path.
                dist[i] = Add(reversed ? Exit[i] : Entry[i], H[i]);
                back[i] = -1;
                foreach (int p in Preds[i])
                {
                    b.Step();
                    if (!member[p])
                    {
                        continue;
                    }

                    // Extending from p adds the gap and this node's height: with dist[p] 5, Gap 1
                    // and H 2, through is 8, which is kept only if it is strictly above the
                    // current dist.
                    Dyadic through = Add(Add(dist[p], Gap), H[i]);
                    if (through > dist[i])
                    {
                        dist[i] = through;
                        back[i] = p;
                    }
                }

                // The closing clearance is added only when a path's end is scored, not into dist,
                // so a predecessor's distance never includes its own exit.
                Dyadic total = Add(dist[i], reversed ? Entry[i] : Exit[i]);
                // The strict comparison keeps the earliest position among equal totals.
                if (bestIndex < 0 || total > best)
                {
                    best = total;
                    bestIndex = i;
                }
            }

            // An empty band, or one with no members, gives a zero height and an empty path.
            if (bestIndex < 0)
            {
                return (Dyadic.Zero, []);
            }

            List<NodeId> path = [];
            int at = bestIndex;
            // back is -1 at the path's first node, which ends the walk; the walk collects ids from
            // the end backward, hence the reverse.
            while (at >= 0)
            {
                b.Step();
                path.Add(Order[at]);
                at = back[at];
            }

            path.Reverse();
            return (best, ImmutableCollectionsMarshal.AsImmutableArray(path.ToArray()));
        }

        /// <summary>
        /// The two global infeasibilities per the exact comparison (spec 12.1): a node too large along the flow or across
        /// it, or summed area above the inner area.
        /// </summary>
        public (FoldGlobalBound Reason, string Message)? Global(Rect<Plan> inner, StageBudget b)
        {
            Dyadic innerFlow = Sub(inner.MaxY, inner.MinY);
            Dyadic innerCross = Sub(inner.MaxX, inner.MinX);
            (BigInteger mantissa, int exponent) area = (BigInteger.Zero, 0);
            for (int i = 0; i < Count; i++)
            {
                b.Step();
                // A node fits only if its entry clearance, height and exit clearance fit along the
                // flow and its width with the inset on both sides fits across.
                Dyadic along = Add(Add(Entry[i], H[i]), Exit[i]);
                Dyadic across = Add(Add(CrossInset[i], W[i]), CrossInset[i]);
                // Either overflow reports the first such node in topological order and skips the
                // area test.
                if (along > innerFlow || across > innerCross)
                {
                    return (FoldGlobalBound.NodeLargerThanInner,
                        $"node {Order[i].Value} needs {along} along the flow and {across} across it with its lane's insets and header, against {innerFlow} and {innerCross}");
                }

                // Areas are summed as exact BigInteger mantissa-exponent pairs, so the total never
                // rounds or overflows.
                area = Plus(area, Times(W[i], H[i]));
            }

            (BigInteger mantissa, int exponent) allowed = Times(innerCross, innerFlow);
            // Only an area strictly above the inner area is infeasible; an equal area passes.
            return Compare(area, allowed) > 0
                ? (FoldGlobalBound.AreaLargerThanInner, $"the node areas sum to {Text(area)}, above the inner area {Text(allowed)}")
                : null;
        }

        /// <summary>
        /// A product of two dyadics multiplies the mantissas and adds the exponents: (3, -1) times
        /// (5, -2) is (15, -3), that is 15/8.
        /// </summary>
        private static (BigInteger, int) Times(Dyadic a, Dyadic b) => (a.Mantissa * b.Mantissa, a.Exponent + b.Exponent);

        /// <summary>
        /// Callers pass an e no larger than x's exponent, so the shift is non-negative and exact.
        /// </summary>
        private static (BigInteger, int) Align((BigInteger, int) x, int e) => (x.Item1 << (x.Item2 - e), e);

        /// <summary>
        /// The zero check lets the (0, 0) start of the sum take the first term as it is; otherwise
        /// both terms are aligned to the smaller exponent, so (15, -3) plus (1, 0) aligns 1 to 8
        /// and gives (23, -3).
        /// </summary>
        private static (BigInteger, int) Plus((BigInteger, int) x, (BigInteger, int) y) =>
            x.Item1.IsZero ? y :
            Align(x, Math.Min(x.Item2, y.Item2)) is (BigInteger a, int e) && Align(y, e) is (BigInteger c, _) ? (a + c, e) : default;

        /// <summary>
        /// Aligning both values to the smaller exponent makes the mantissa comparison exact.
        /// </summary>
        private static int Compare((BigInteger, int) x, (BigInteger, int) y)
        {
            int e = Math.Min(x.Item2, y.Item2);
            return Align(x, e).Item1.CompareTo(Align(y, e).Item1);
        }

        /// <summary>
        /// A negative exponent prints as a fraction such as 23/2^3; any other prints the shifted
        /// whole number, in the invariant culture.
        /// </summary>
        private static string Text((BigInteger, int) x) => x.Item2 < 0
            ? x.Item1.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/2^" + (-x.Item2).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : (x.Item1 << x.Item2).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The balanced folding (spec 15): the least-cost segment partition and its neighbours.</summary>
    private sealed class Proposer
    {
        /// <summary>
        /// g0, innerFlow0 and the budget are shared by every method here; n is the node count and
        /// the length of every graph array.
        /// </summary>
        private readonly FlowGraph g0;
        private readonly Dyadic innerFlow0;
        private readonly StageBudget b;
        private readonly int n;
        /// <summary>
        /// cost[direction][from][len - 1] is the bound of the segment that starts at position from
        /// and spans len nodes; direction 0 opens with entry and closes with exit, and direction 1
        /// swaps them.
        /// </summary>
        private readonly Dictionary<int, Dyadic[][]> cost;

        public Proposer(FlowGraph g, Dyadic innerFlow, StageBudget b)
        {
            g0 = g;
            innerFlow0 = innerFlow;
            this.b = b;
            n = g0.Count;
            cost = [];
        }

        /// <summary>
        /// The two forms (spec 9.20): for each, the balanced plan and its neighbours with one breakpoint moved by one, each
        /// plan's bounds and its breakpoints in exact form.
        /// </summary>
        public FoldProposals Run(Dyadic gap, long start)
        {
            // With fewer than two nodes no k from 2 to n exists, so nothing is evaluated.
            if (n < 2)
            {
                return new(FoldProposalStatus.NoPlanOffered, g0.Order, innerFlow0, gap, null, null, [], [], null, "fewer than two nodes: no k from 2 to the node count", b.Spent - start);
            }

            // Both direction tables are built once, up front, and shared by the newspaper and
            // serpentine ladders.
            Costs(0);
            Costs(1);
            // Each form adds exactly one FoldK per k from 2 to n, that is n - 1 per form, which is
            // the reserved 2(n - 1).
            ImmutableArray<FoldK>.Builder ks = InputSized.Builder<FoldK>(b, 2L * (n - 1), "fold.ks");
            List<FoldProposal> plans = InputSized.List<FoldProposal>(b, 0, "fold.plans");
            // The newspaper ladder runs first, so its entries precede serpentine's in ks and in
            // plans.
            int? kLo = Form(FoldForm.Newspaper, ks, plans);
            int? kLoSerpentine = Form(FoldForm.Serpentine, ks, plans);
            // One form finding a k_lo is enough to report Proposed.
            FoldProposalStatus status = kLo is not null || kLoSerpentine is not null ? FoldProposalStatus.Proposed : FoldProposalStatus.NoPlanOffered;
            string message = status != FoldProposalStatus.NoPlanOffered
                ? $"k_lo {kLo} newspaper, {kLoSerpentine} serpentine"
                : $"no k from 2 to {n} has a balanced split with every band bound within {innerFlow0}";
            return new(status, g0.Order, innerFlow0, gap, kLo, kLoSerpentine, ks.MoveToImmutable(), ImmutableCollectionsMarshal.AsImmutableArray(plans.ToArray()), null, message, b.Spent - start);
        }

        /// <summary>One form's ladder: the least k with a bound-feasible balanced plan, from the legs and their fits.</summary>
        private int? Form(FoldForm form, ImmutableArray<FoldK>.Builder ks, List<FoldProposal> plans)
        {
            // Scans k upward: entries before k_lo are evaluated and recorded with their first
            // exceeding band, and from k_lo on plans are offered.
            int? kLo = null;
            for (int k = 2; k <= n; k++)
            {
                b.Step();
                // Past k_lo + 2 nothing is evaluated: with k_lo 3 and n 8, k 3 to 5 are offered
                // and k 6 to 8 are recorded as ProposalLimit.
                if (kLo is { } lo && k > lo + 2)
                {
                    ks.Add(new(form, k, KNotOfferedReason.ProposalLimit, [], [], null));
                    continue;
                }

                ImmutableArray<int> balanced = Balanced(form, k);
                ImmutableArray<Dyadic> bounds = Bounds(form, balanced);
                int exceeding = FirstExceeding(bounds);
                // The bound test gates only the search for k_lo; once it is found, k_lo + 1 and
                // k_lo + 2 are offered whatever their bounds, and each offered plan carries its
                // own exceeding flag.
                if (kLo is null && exceeding >= 0)
                {
                    ks.Add(new(form, k, KNotOfferedReason.Bound, balanced, bounds, exceeding));
                    continue;
                }

                kLo ??= k;
                ks.Add(new(form, k, null, balanced, bounds, null));
                Offer(form, k, balanced, "balanced", plans);
                // Each cut is moved by one either way and kept only if it stays strictly between
                // its neighbours, with 0 and n as the outer limits, so no segment becomes empty;
                // for n 6 and cuts [2, 4] all four moves qualify, while for cuts [1, 2] the first
                // cut cannot move either way.
                for (int i = 0; i < balanced.Length; i++)
                {
                    foreach (int shift in new[] { -1, 1 })
                    {
                        b.Step();
                        int cut = balanced[i] + shift;
                        int lowest = i == 0 ? 0 : balanced[i - 1];
                        int highest = i == balanced.Length - 1 ? n : balanced[i + 1];
                        if (cut > lowest && cut < highest)
                        {
                            Offer(form, k, balanced.SetItem(i, cut), $"cut {i + 1}{(shift < 0 ? " -1" : " +1")}", plans);
                        }
                    }
                }
            }

            return kLo;
        }

        /// <summary>One neighbour (spec 9.20): its least segment bounds beside the folded flow height, and its breakpoints.</summary>
        private void Offer(FoldForm form, int k, ImmutableArray<int> cuts, string origin, List<FoldProposal> plans)
        {
            ImmutableArray<Dyadic> bounds = Bounds(form, cuts);
            // Charges n steps for the plan that is built from the cuts.
            b.Charge(n);
            plans.Add(new(k, cuts, form, origin, bounds, FirstExceeding(bounds) >= 0,
                FoldPlan.FromCuts(g0.Order, cuts, form)));
        }

        /// <summary>
        /// A band equal to the inner flow fits; only a strictly larger one is reported, by its
        /// index, and -1 means every band fits.
        /// </summary>
        private int FirstExceeding(ImmutableArray<Dyadic> bounds)
        {
            for (int i = 0; i < bounds.Length; i++)
            {
                if (bounds[i] > innerFlow0)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Newspaper segments all use direction 0; serpentine alternates, with odd-numbered
        /// segments using the swapped clearances.
        /// </summary>
        private static int Direction(FoldForm form, int segment) => form is FoldForm.Serpentine && segment % 2 is 1 ? 1 : 0;

        /// <summary>
        /// Cost(direction, i, j) is the half-open segment of positions i to j - 1, so j must exceed
        /// i.
        /// </summary>
        private Dyadic Cost(int direction, int i, int j) => cost[direction][i][j - i - 1];

        /// <summary>
        /// Cuts are ascending breakpoints: with n 5 and cuts [2, 4] the segments are [0, 2), [2, 4)
        /// and [4, 5), with directions 0, 1 and 0 in serpentine form.
        /// </summary>
        private ImmutableArray<Dyadic> Bounds(FoldForm form, ImmutableArray<int> cuts)
        {
            ImmutableArray<Dyadic>.Builder result = InputSized.Builder<Dyadic>(b, cuts.Length + 1, "fold.bandBounds");
            int from = 0;
            int segment = 0;
            foreach (int to in cuts.Add(n))
            {
                result.Add(Cost(Direction(form, segment++), from, to));
                from = to;
            }

            return result.MoveToImmutable();
        }

        /// <summary>
        /// One direction's segment bounds, memoised as one table per direction (spec 15) so that both forms reuse the same
        /// bounds.
        /// </summary>
        private void Costs(int direction)
        {
            // The table has n(n + 1)/2 cells, one row per start and each row one shorter, plus n
            // for the exclusive scratch array; for n 3 that is 6 plus 3.
            FoldBounds.Reserve(b, (long)n * (n + 1) / 2 + n, "fold.segmentBounds");
            Dyadic[] first = direction == 0 ? g0.Entry : g0.Exit;
            Dyadic[] last = direction == 0 ? g0.Exit : g0.Entry;
            Dyadic[][] table = new Dyadic[n][];
            // exclusive[j] is the longest path ending at j inside the current segment, counting
            // the opening clearance and the heights but not the closing clearance; it is
            // recomputed for each from.
            Dyadic[] exclusive = new Dyadic[n];
            for (int from = 0; from < n; from++)
            {
                table[from] = new Dyadic[n - from];
                Dyadic exit = Dyadic.Zero;
                for (int j = from; j < n; j++)
                {
                    b.Step();
                    exclusive[j] = FoldBounds.Add(first[j], g0.H[j]);
                    foreach (int p in g0.Preds[j])
                    {
                        b.Step();
                        // Predecessors before the segment's start lie outside it and are ignored;
                        // those at or after it are earlier than j, so they are already computed
                        // for this from.
                        if (p >= from)
                        {
                            Dyadic through = FoldBounds.Add(FoldBounds.Add(exclusive[p], g0.Gap), g0.H[j]);
                            if (through > exclusive[j])
                            {
                                exclusive[j] = through;
                            }
                        }
                    }

                    Dyadic total = FoldBounds.Add(exclusive[j], last[j]);
                    // exit carries the running maximum over the segment's end nodes, so
                    // table[from][j - from] is the bound of the segment from to j, and widening a
                    // segment never lowers its bound.
                    if (j == from || total > exit)
                    {
                        exit = total;
                    }

                    table[from][j - from] = exit;
                }
            }

            cost[direction] = table;
        }

        private static Dyadic Max(Dyadic a, Dyadic b) => a > b ? a : b;

        /// <summary>
        /// The suffix values of spec 15 for one form: per width, per segment position, per start, the least cost of cutting
        /// the rest without a segment exceeding it.
        /// </summary>
        private List<Dyadic?[]> Suffix(FoldForm form, int k)
        {
            // suffix[width - 1][from] is the least possible largest bound when positions from to n
            // - 1 form the last width segments of a k-segment plan, or null when that is
            // impossible.
            List<Dyadic?[]> suffix = new(k);
            for (int width = 1; width <= k; width++)
            {
                FoldBounds.Reserve(b, n + 1, "fold.suffix");
                // The first of the last width segments is segment k - width, so its direction
                // follows that index.
                int direction = Direction(form, k - width);
                Dyadic?[] values = new Dyadic?[n + 1];
                for (int from = 0; from < n; from++)
                {
                    b.Step();
                    if (width == 1)
                    {
                        values[from] = Cost(direction, from, n);
                        continue;
                    }

                    // The recurrence splits off the first segment [from, to), takes the worse of
                    // its cost and the best remaining suffix, and keeps the smallest such worst.
                    Dyadic?[] upstream = suffix[width - 2];
                    Dyadic? best = null;
                    // to stops at n - (width - 1), leaving at least one node for each remaining
                    // segment; a null upstream value also marks too few nodes.
                    for (int to = from + 1; to <= n - (width - 1); to++)
                    {
                        b.Step();
                        if (upstream[to] is Dyadic rest)
                        {
                            Dyadic worst = Max(Cost(direction, from, to), rest);
                            // Ties keep the first value found; only the value is stored, not the
                            // split.
                            if (best is null || worst < best.Value)
                            {
                                best = worst;
                            }
                        }
                    }

                    values[from] = best;
                }

                suffix.Add(values);
            }

            return suffix;
        }

        /// <summary>The balanced folding of k segments (spec 15): from the empty partition, always take the least breakpoint.</summary>
        private ImmutableArray<int> Balanced(FoldForm form, int k)
        {
            List<Dyadic?[]> suffix = Suffix(form, k);
            // v is the optimal largest bound for k segments over all n nodes; it exists because k
            // never exceeds n.
            Dyadic v = suffix[k - 1][0].Value;
            ImmutableArray<int>.Builder cuts = InputSized.Builder<int>(b, k - 1, "fold.cuts");
            int start = 0;
            // Each cut is the least candidate whose segment and whose optimal remaining suffix
            // both stay within v; the previous choice guarantees such a candidate exists, so the
            // walk yields exactly k - 1 ascending cuts.
            for (int placed = 1; placed < k; placed++)
            {
                // After placed cuts, k - placed segments remain, and their values are in suffix[k
                // - placed - 1].
                Dyadic?[] after = suffix[k - placed - 1];
                int direction = Direction(form, placed - 1);
                for (int candidate = start + 1; candidate <= n - (k - placed); candidate++)
                {
                    b.Step();
                    if (Cost(direction, start, candidate) <= v && after[candidate] is Dyadic rest && rest <= v)
                    {
                        cuts.Add(candidate);
                        start = candidate;
                        break;
                    }
                }
            }

            return cuts.MoveToImmutable();
        }
    }
}
