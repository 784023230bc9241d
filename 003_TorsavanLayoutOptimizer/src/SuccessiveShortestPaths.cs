/*
 * Computes an exact min-cost flow by successive shortest paths, starting from solver E's feasible
 * values as potentials, and returns per-arc flows, the final potentials as dyadic values and a
 * record of each unit augmentation. Run scales weights and start values to integers by one common
 * power of two and builds forward and reverse adjacency arrays. It then repeatedly runs Dijkstra
 * from the first node with unmet supply to the nearest node with remaining demand and pushes one
 * unit along that path. Every step and allocation is charged to the shared WorkMeter, and
 * cancellation or an exhausted budget stops the run with an interruption in the Dual phase.
 */
using System.Numerics;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Optimizer;

/// <summary>Exact min-cost solve for the admitted tied-face problem.</summary>
internal static class SuccessiveShortestPaths
{
    public static Result Run(AdmittedProblem p, Dyadic[] feasible, WorkMeter meter)
    {
        int n = p.N;
        int m = p.M;
        // k is the largest fraction-bit count among the arc weights; multiplying every value by
        // 2^k turns all costs and potentials into integers, so Dijkstra compares BigIntegers
        // exactly.
        int k = 0;
        for (int i = 0; i < m; i++)
        {
            Pay(meter);
            k = Math.Max(k, p.W[i].FractionBits);
        }
        var pi = Allocate<BigInteger>(meter, n, "SuccessiveShortestPaths.pi");
        for (int v = 0; v < n; v++)
        {
            Pay(meter);
            // A start value with more fraction bits than any weight cannot become an integer at
            // scale 2^k, so it is treated as a kernel defect rather than rounded.
            if (feasible[v].FractionBits > k)
            {
                throw new KernelDefectException($"E's value for {p.Ids[v]} needs more than {k} fraction bits");
            }
            pi[v] = Scale(feasible[v], k);
        }
        var cost = Allocate<BigInteger>(meter, m, "SuccessiveShortestPaths.cost");
        for (int a = 0; a < m; a++)
        {
            Pay(meter);
            // Arc costs are the negated scaled weights; the forward reduced cost is cost + pi[To]
            // - pi[From], and it must stay non-negative for Dijkstra to be valid.
            cost[a] = -Scale(p.W[a], k);
        }
        var outStart = Allocate<int>(meter, n + 1, "SuccessiveShortestPaths.outStart");
        var inStart = Allocate<int>(meter, n + 1, "SuccessiveShortestPaths.inStart");
        for (int i = 0; i < m; i++)
        {
            Pay(meter);
            // Counting sort into offset form: counts go into slot From+1 so that, after the prefix
            // sums below, outStart[v] is the first slot of v's arcs and outStart[v+1] one past its
            // last. Example: arcs leaving nodes 0, 0, 2 with n=3 give counts [0,2,0,1] and starts
            // [0,2,2,3].
            outStart[p.From[i] + 1]++;
            inStart[p.To[i] + 1]++;
        }
        for (int v = 0; v < n; v++)
        {
            Pay(meter);
            outStart[v + 1] += outStart[v];
            inStart[v + 1] += inStart[v];
        }
        var outArcs = Allocate<int>(meter, m, "SuccessiveShortestPaths.outArcs");
        var inArcs = Allocate<int>(meter, m, "SuccessiveShortestPaths.inArcs");
        var outFill = Allocate<int>(meter, n + 1, "SuccessiveShortestPaths.outFill");
        var inFill = Allocate<int>(meter, n + 1, "SuccessiveShortestPaths.inFill");
        // The fill cursors start as copies of the start offsets, so the starts stay intact while
        // each arc is placed in the next free slot of its node.
        for (int v = 0; v <= n; v++)
        {
            Pay(meter);
            outFill[v] = outStart[v];
            inFill[v] = inStart[v];
        }
        for (int arc = 0; arc < m; arc++)
        {
            Pay(meter);
            outArcs[outFill[p.From[arc]]++] = arc;
            inArcs[inFill[p.To[arc]]++] = arc;
        }
        var need = Allocate<long>(meter, n, "SuccessiveShortestPaths.need");
        for (int v = 0; v < n; v++)
        {
            Pay(meter);
            // need holds each node's remaining imbalance: negative means supply still to send,
            // positive means demand still to receive; the main loop ends once no entry is
            // negative.
            need[v] = p.C[v];
        }

        var flow = Allocate<long>(meter, m, "SuccessiveShortestPaths.y");
        var augmentations = Grown<Augmentation>(meter, "SuccessiveShortestPaths.augmentations");
        // dist and the predecessor arrays are not cleared between rounds; labelled gates them, so
        // a stale dist is only compared after its node was labelled again in the current round.
        var dist = Allocate<BigInteger>(meter, n, "SuccessiveShortestPaths.dist");
        var labelled = Allocate<bool>(meter, n, "SuccessiveShortestPaths.labelled");
        var settled = Allocate<bool>(meter, n, "SuccessiveShortestPaths.settled");
        var predArc = Allocate<int>(meter, n, "SuccessiveShortestPaths.predArc");
        var predForward = Allocate<bool>(meter, n, "SuccessiveShortestPaths.predForward");
        var heap = new MinHeap(meter, Grown<(BigInteger, int)>(meter, "SuccessiveShortestPaths.heap"));

        while (true)
        {
            // The lowest-index node with supply is taken each round, so the sequence of
            // augmentations is fixed for a given input.
            int source = -1;
            for (int v = 0; v < n; v++)
            {
                Pay(meter);
                if (need[v] < 0)
                {
                    source = v;
                    break;
                }
            }
            if (source < 0)
            {
                break;
            }

            dist[source] = BigInteger.Zero;
            labelled[source] = true;
            predArc[source] = -1;
            Pay(meter);
            heap.Push(BigInteger.Zero, source);

            int sink = -1;
            var tau = BigInteger.Zero;

            while (heap.Count > 0)
            {
                Pay(meter);
                var item = heap.Pop();
                var dequeued = item.Item1;
                // Lazy deletion: an entry whose node is already settled, or whose distance was
                // later improved, is stale and skipped, so a node may be pushed several times but
                // settles once.
                if (settled[item.Item2] || dequeued != dist[item.Item2])
                {
                    continue;
                }
                settled[item.Item2] = true;
                // The search stops at the first settled node with positive need; tau is its
                // distance, the reduced length of the shortest augmenting path.
                if (need[item.Item2] > 0)
                {
                    sink = item.Item2;
                    tau = dequeued;
                    break;
                }

                void Relax(int arc, int head, BigInteger reduced, bool forward)
                {
                    // A negative reduced cost means the potentials no longer make Dijkstra sound,
                    // so it is raised as a defect instead of being searched past.
                    if (reduced.Sign < 0)
                    {
                        throw new KernelDefectException(
                            $"residual arc of constraint '{p.ConstraintIds[arc]}' ({(forward ? "forward" : "reverse")}) has negative reduced cost {reduced}");
                    }
                    if (settled[head])
                    {
                        return;
                    }
                    var candidate = dequeued + reduced;
                    // Only strictly shorter candidates replace a label, so among equal-length
                    // paths the first predecessor found is kept.
                    if (labelled[head] && candidate >= dist[head])
                    {
                        return;
                    }
                    dist[head] = candidate;
                    labelled[head] = true;
                    predArc[head] = arc;
                    predForward[head] = forward;
                    Pay(meter);
                    heap.Push(candidate, head);
                }

                for (int i = outStart[item.Item2]; i < outStart[item.Item2 + 1]; i++)
                {
                    Pay(meter);
                    int arc = outArcs[i];
                    Relax(arc, p.To[arc], cost[arc] + pi[p.To[arc]] - pi[item.Item2], true);
                }
                for (int i = inStart[item.Item2]; i < inStart[item.Item2 + 1]; i++)
                {
                    Pay(meter);
                    int arc = inArcs[i];
                    // A reverse residual arc exists only while the arc carries flow, and its cost
                    // is the negated arc cost; forward arcs have no capacity check here.
                    if (flow[arc] == 0)
                    {
                        continue;
                    }
                    Relax(arc, p.From[arc], -cost[arc] + pi[p.From[arc]] - pi[item.Item2], false);
                }
            }

            if (sink < 0)
            {
                throw new KernelDefectException("supply " + p.Ids[source] + " reaches no unmet demand after admission");
            }

            // The path is walked twice from sink back to source: first to count arcs so the array
            // is charged at its exact size, then to fill it in source-to-sink order while moving
            // one unit. A reverse step cancels one unit already on that arc.
            int length = 0;
            for (int v = sink; v != source; )
            {
                Pay(meter);
                int arc = predArc[v];
                v = predForward[v] ? p.From[arc] : p.To[arc];
                length++;
            }
            var path = Allocate<PathArc>(meter, length, "SuccessiveShortestPaths.path");
            for (int v = sink, i = length - 1; v != source; --i)
            {
                Pay(meter);
                int arc = predArc[v];
                bool forward = predForward[v];
                path[i] = new PathArc(arc, forward);
                if (forward)
                {
                    flow[arc]++;
                    v = p.From[arc];
                }
                else
                {
                    flow[arc]--;
                    v = p.To[arc];
                }
            }
            // One unit leaves the source and reaches the sink, shrinking each of their imbalances
            // by one.
            need[source]++;
            need[sink]--;
            augmentations.Add(new Augmentation(source, sink, tau, new FixedList<PathArc>(path)));
            for (int v = 0; v < n; v++)
            {
                Pay(meter);
                // Settled nodes drop by their distance and all others by tau. For a residual arc
                // u→w with reduced cost r, the new cost is r + d(u) - d(w), which stays
                // non-negative, and arcs on the shortest path become tight. Example: r=5, d(u)=2,
                // d(w)=7 gives 0.
                pi[v] -= settled[v] ? dist[v] : tau;
                labelled[v] = false;
                settled[v] = false;
            }
            // Leftover heap entries are charged before being discarded.
            PayAll(meter, heap.Count);
            heap.Clear();
        }

        var point = Allocate<Dyadic>(meter, n, "SuccessiveShortestPaths.point");
        for (int v = 0; v < n; v++)
        {
            Pay(meter);
            // Output values are potentials taken relative to node 0 and rescaled by 2^-k; a result
            // outside the dyadic domain is a defect.
            if (!Dyadic.TryCreate(pi[v] - pi[0], -k, out point[v]))
            {
                throw new KernelDefectException("the value of " + p.Ids[v] + " leaves the exact domain, which U excludes");
            }
        }
        return new Result(flow, point, augmentations.ToExactArray("SuccessiveShortestPaths.augmentationsResult"));
    }

    /// <summary>
    /// Example: mantissa 3, exponent -2, k=3 shifts left by 1, giving 6, which is 3/4 times 8.
    /// </summary>
    private static BigInteger Scale(Dyadic value, int k) => value.Mantissa << (value.Exponent + k);

    private static void Pay(WorkMeter meter) => PayAll(meter, 1);

    /// <summary>
    /// Charges one unit per element before allocating, so an oversized array interrupts the run
    /// instead of being created.
    /// </summary>
    private static T[] Allocate<T>(WorkMeter meter, int elements, string site)
    {
        Reserve(meter, elements);
        return InputSized.Array<T>(meter, elements, site);
    }

    private static void Reserve(WorkMeter meter, long elements)
    {
        if (!meter.Reserve(elements))
        {
            throw Interrupt(meter);
        }
    }

    /// <summary>
    /// Growth of the list is charged through Reserve, and per-item work through PayAll.
    /// </summary>
    private static GrowthList<T> Grown<T>(WorkMeter meter, string site) =>
        new(meter, site, elements =>
        {
            Reserve(meter, elements);
        }, items => PayAll(meter, items));

    private static void PayAll(WorkMeter meter, long items)
    {
        // Counts of zero or less are not charged, so clearing an empty heap costs nothing.
        if (items > 0 && !meter.Charge(items))
        {
            throw Interrupt(meter);
        }
    }

    /// <summary>
    /// Reports Cancelled when the meter saw the token fire, otherwise an exhausted budget, tagged
    /// with the Dual phase and the units spent.
    /// </summary>
    private static KernelStopException Interrupt(WorkMeter meter) =>
        new(new KernelInterrupted(KernelPhase.Dual, meter.Cancelled
                ? KernelInterruptReason.Cancelled
                : KernelInterruptReason.BudgetExhausted, meter.Spent));

    /// <summary>
    /// Binary min-heap on (distance, node) with ties broken by the lower node index, so the pop
    /// order is deterministic; each sift level costs one unit.
    /// </summary>
    private sealed class MinHeap(WorkMeter meter, GrowthList<(BigInteger Distance, int Node)> items)
    {
        public int Count => items.Count;

        public void Clear() => items.Clear();

        public void Push(BigInteger d, int v)
        {
            items.Add((d, v));
            for (int i = items.Count - 1; i > 0;)
            {
                Pay(meter);
                int p = (i - 1) / 2;
                if (!Less(items[i], items[p]))
                {
                    break;
                }
                (items[i], items[p]) = (items[p], items[i]);
                i = p;
            }
        }

        public (BigInteger, int) Pop()
        {
            var root = items[0];
            int last = items.Count - 1;
            // The last item moves to the root and sifts down; with a single item it is simply
            // removed and the loop exits at once.
            items[0] = items[last];
            items.RemoveLast();
            for (int i = 0; ;)
            {
                Pay(meter);
                int left = 2 * i + 1;
                int right = left + 1;
                int smallest = i;
                if (left < items.Count && Less(items[left], items[smallest]))
                {
                    smallest = left;
                }
                if (right < items.Count && Less(items[right], items[smallest]))
                {
                    smallest = right;
                }
                if (smallest == i)
                {
                    break;
                }
                (items[i], items[smallest]) = (items[smallest], items[i]);
                i = smallest;
            }
            return root;
        }

        private static bool Less((BigInteger Distance, int Node) a, (BigInteger Distance, int Node) b) =>
            a.Distance < b.Distance || (a.Distance == b.Distance && a.Node < b.Node);
    }

    /// <summary>Exact output of one tie solve.</summary>
    public sealed record Result(long[] Flow, Dyadic[] Point, Augmentation[] Augmentations);
}
