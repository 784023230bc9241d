/*
 * Helper members of one producer run: stamp-based reuse of the scratch arrays, node-to-index
 * lookups, per-node forward edge lists, a trial re-arrangement of a copied run, port claiming,
 * lane-side helpers and longest-path depths. Edge assignment goes through Set, which calls Claim,
 * so the _ends table holds at most one edge end per (node, side) and a failed claim never leaves a
 * half-set edge. ForwardOut, ForwardIn and Depths each call ForwardSorted first, which builds the
 * indexed or dictionary edge views they read.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    /// <summary>
    /// One run of the producer: immutable inputs plus scratch tables.
    /// </summary>
    private sealed partial class Run
    {
        /// <summary>
        /// Stamp-marked BFS arenas (q1, q2, markFrom, markTo, id1) grow on demand
        /// and are reused across calls; membership is stamp equality.
        /// </summary>
        private int NextStamp()
        {
            // When the arrays are shorter than the node count, all five are reallocated together
            // and the stamp restarts, because new arrays start zeroed and so hold no stamp.
            int n = _req.Nodes.Length;                          // grow on demand
            if (_q1!.Length < n) { _q1 = new int[n]; _q2 = new int[n]; _markFrom = new int[n]; _markTo = new int[n]; _id1 = new NodeId[n]; _stamp = 0; }
            // Once the stamp reaches RegionArrangement, both mark arrays are cleared and counting
            // restarts, so a mark left by an older call can never equal a newly issued stamp.
            if (_stamp == RegionArrangement) { Array.Clear(_markFrom!); Array.Clear(_markTo!); _stamp = 0; }
            return ++_stamp;
        }

        /// <summary>
        /// Calls _b.Step() the given number of times; zero or a negative count does nothing.
        /// </summary>
        private void Replay(int steps) { for (int i = 0; i < steps; i++) { _b.Step(); } }
        // ---------- node map ---------------------------------------------

        private bool IndexOf(NodeId n, out int i)
        {
            i = -1;
            // A null node returns false without a lookup. On a miss TryGetValue sets i to 0, so
            // callers must check the result rather than i.
            return n is not null && _nodeIndex!.TryGetValue(n, out i);
        }

        /// <summary>
        /// a goes in the high 32 bits and b in the low 32; the uint cast keeps a negative b from
        /// sign-extending over a. For example, a=1 and b=2 gives 4294967298.
        /// </summary>
        private static long PairKey(int a, int b) => ((long)a << 32) | (uint)b;

        private IEnumerable<EdgePlan> Forward => ForwardSorted();

        private IEnumerable<EdgePlan> ForwardOut(NodeId n)
        {
            // Called for its side effect, so that _byIndex and the index arrays are ready before
            // they are read.
            ForwardSorted();                                // indexed view is built by then
            if (_byIndex)
            {
                // A null or unknown node gets an empty list instead of an exception.
                return IndexOf(n, out int i) ? _outEdges![i] : Array.Empty<EdgePlan>();
            }

            return n is not null && _forwardOut!.TryGetValue(n, out EdgePlan[]? out_) ? out_ : Array.Empty<EdgePlan>();
        }

        private IEnumerable<EdgePlan> ForwardIn(NodeId n)
        {
            ForwardSorted();
            if (_byIndex)
            {
                return IndexOf(n, out int i) ? _inEdges![i] : Array.Empty<EdgePlan>();
            }

            return n is not null && _forwardIn!.TryGetValue(n, out EdgePlan[]? in_) ? in_ : Array.Empty<EdgePlan>();
        }

        // ---------- membership test --------------------------------------
        private bool Duplicate()
        {
            // Builds a second run with the same inputs and option properties, but with a slot
            // using the Gmin gap and uniform required spacing, and with a fresh ordinal-sorted
            // dictionary.
            var sized = new Run(_a, _ctx, _slot with { Gap = GapAlternative.Gmin, Spacing = SpacingPolicy.UniformRequiredGap, Arrangement = _slot.Arrangement }, _b, new SortedDictionary<string, string>(StringComparer.Ordinal), _profile) { View = View, NewFamilies = NewFamilies, RegionRoles = RegionRoles, RegionSplitAcross = RegionSplitAcross, RegionSideEntry = RegionSideEntry, RegionLadderRoles = RegionLadderRoles, RegionLanes = RegionLanes, EntrySide = EntrySide, ForcedBends = ForcedBends, LaneSides = LaneSides, DecisionBends = DecisionBends, BranchBends = BranchBends, SpanBound = SpanBound, SpanBoundShadow = SpanBoundShadow, SolveMemo = SolveMemo, MergeArrival = MergeArrival, ReturnAround = ReturnAround, CrossLaneJogs = CrossLaneJogs, ReturnJoin = ReturnJoin, SharedStretches = SharedStretches, SidewaysTail = SidewaysTail, ForwardAroundOn = ForwardAroundOn };
            sized.ReadSizes();
            sized.Classify();
            // Each caught failure copies the copy's sink-row data back before returning false. A
            // Counted exception propagates only under PairYoungestFirst with zero Places.
            try { sized.Arrange(); }
            catch (Failure) { SinkRowAlternatives = sized.SinkRowAlternatives; SinkRowDomains = sized.SinkRowDomains; return false; }
            catch (PlaceDemandConflict) { SinkRowAlternatives = sized.SinkRowAlternatives; SinkRowDomains = sized.SinkRowDomains; return false; }
            catch (Counted ex) when (_slot.Place != PlacePolicy.PairYoungestFirst || ex.Places > 0) { SinkRowAlternatives = sized.SinkRowAlternatives; SinkRowDomains = sized.SinkRowDomains; return false; }
            // Sink-row data is copied back on success too, so it always reflects the latest trial.
            SinkRowAlternatives = sized.SinkRowAlternatives;
            SinkRowDomains = sized.SinkRowDomains;

            List<Member> p1, p2;
            // A Failure here returns false; the sink-row data has already been copied.
            try { (p1, p2) = sized.Populations(); }
            catch (Failure) { return false; }
            var all = p1.Concat(p2).ToList();
            // Under the Groom gap the answer is true exactly when no member is centred.
            if (_slot.Gap == GapAlternative.Groom
                && !all.Any(m => m.Centred))
            {
                return true;
            }

            // Under per-pair spacing the answer is true when each population has at most one
            // distinct Required value. When _tee is set, p1's set also includes Unlabelled. For
            // example, p1 Required {4,4}, Unlabelled 4 and p2 {6} gives true. An empty population
            // counts as identical.
            if (_slot.Spacing == SpacingPolicy.PerPairMinimum)
            {
                bool identical = true;
                foreach (var population in new[] { p1, p2 })
                {
                    var distinct = population.Select(m => m.Required);
                    if (sized._tee is not null && population == p1)
                    {
                        distinct = distinct.Append(sized.Unlabelled);
                    }

                    if (distinct.Distinct().Count() > 1)
                    {
                        identical = false;
                    }
                }

                if (identical)
                {
                    return true;
                }
            }

            // All other slot policies, and the mismatched cases, give false.
            return false;
        }

        // ---------- ports, conflicts, single occupancy ---------------------

        private bool Free(NodeId n, Side s) => !_ends.ContainsKey((n, s)) && !Reserved(n, s);

        private void Claim(NodeId n, Side s, EdgeId e)
        {
            // The step is counted even when the claim then fails.
            _b.Step();
            if (Reserved(n, s))
            {
                // A reserved side conflicts without an occupying edge, so the last argument is
                // null.
                throw new PlaceConflict(n, s, e, null);
            }
            if (!_ends.TryAdd((n, s), e))
            {
                // The conflict names the edge that already holds the side.
                throw new PlaceConflict(n, s, e, _ends[(n, s)]);
            }
        }

        private void Set(EdgePlan p, Shape shape, Side from, Side to, int sign)
        {
            if (p.Assigned)
            {
                throw new Failure("UnsupportedEdgeShape", $"edge {p.Spec.Id.Value} is assigned twice");
            }

            // A return that joins at a shared port is set through SetShared
            // instead of claiming both ports below.
            if (ReturnJoinsAt(p, shape, to))
            {
                SetShared(p, shape, from, to, sign, join: true);
                return;
            }

            Claim(p.Spec.From, from, p.Spec.Id);
            try
            {
                Claim(p.Spec.To, to, p.Spec.Id);
            }
            catch (PlaceConflict)
            {
                _ends.Remove((p.Spec.From, from));
                throw;
            }

            // Fields are written only after both ports are held, so Assigned stays false on any
            // conflict.
            p.Shape = shape;
            p.From = from;
            p.To = to;
            p.Sign = sign;
            p.Assigned = true;
        }

        private int LaneOf(NodeId n) => _lane[n];

        /// <summary>
        /// Lanes increase toward Right; equal lanes count as Left.
        /// </summary>
        private static Side Facing(int fromLane, int toLane) => toLane > fromLane ? Side.Right : Side.Left;
        /// <summary>
        /// Any side other than Top, Bottom or Left maps to Left.
        /// </summary>
        private static Side Opposite(Side s) => s switch
        {
            Side.Top => Side.Bottom,
            Side.Bottom => Side.Top,
            Side.Left => Side.Right,
            _ => Side.Left,
        };

        // ---------- longest-path depths -----------------------------------
        private void Depths()
        {
            // A supplied view wins, and its depths are copied without any graph traversal.
            var view = View;
            if (view is not null)
            {
                foreach (var n in _req.Nodes)
                {
                    _b.Step();
                    _depth![n.Id] = view.Depth(n.Id);
                    _toSink![n.Id] = view.ToSink(n.Id);
                }
                return;
            }

            ForwardSorted();
            if (_indexed)
            {
                var nd = _req.Nodes;
                int n0 = nd.Length;
                _depth!.EnsureCapacity(n0); _toSink!.EnsureCapacity(n0);
                var indeg = new int[n0];
                var order = new int[n0];
                int head = 0, tail = 0;
                // Kahn's algorithm: the queue is seeded with every node of in-degree zero. Nodes
                // on a cycle never reach zero, so tail stays below n0 and those nodes get no depth
                // entries.
                for (int i = 0; i < n0; i++) { indeg[i] = _inIdx![i].Length; if (indeg[i] == 0) order[tail++] = i; }
                while (head < tail)
                {
                    _b.Step();
                    int i = order[head++];
                    foreach (int j in _outIdx![i])
                    {
                        if (--indeg[j] == 0) order[tail++] = j;
                    }
                }
                for (int k = 0; k < tail; k++)                               // depth: longest arc count from a source
                {
                    // Depth is the predecessors' maximum plus one; a predecessor with no entry
                    // counts as 0. For example, with a→b, a→c and b→c: a=0, b=1, c=2.
                    int i = order[k]; int depth = 0;
                    foreach (var p in _inEdges![i]) { depth = Math.Max(depth, _depth!.GetValueOrDefault(p.Spec.From) + 1); }
                    _depth![nd[i].Id] = depth;
                }
                // This runs in reverse topological order, so successors are finished first. In the
                // same example: c=0, b=1, a=2.
                for (int k = tail - 1; k >= 0; k--)                          // toSink: longest arc count to a sink
                {
                    int i = order[k]; int toSink = 0;
                    foreach (var p in _outEdges![i]) { toSink = Math.Max(toSink, _toSink!.GetValueOrDefault(p.Spec.To) + 1); }
                    _toSink![nd[i].Id] = toSink;
                }
                return;
            }

            // Without index arrays the same algorithm runs on NodeIds through ForwardIn and
            // ForwardOut.
            var order2 = new List<NodeId>();
            var indeg2 = _req.Nodes.ToDictionary(n => n.Id, n => ForwardIn(n.Id).Count());
            var ready = new Queue<NodeId>(_req.Nodes.Where(n => indeg2[n.Id] == 0).Select(n => n.Id));
            while (ready.Count > 0)
            {
                _b.Step();
                NodeId n = ready.Dequeue();
                order2.Add(n);
                foreach (var p in ForwardOut(n))
                {
                    if (--indeg2[p.Spec.To] == 0) { ready.Enqueue(p.Spec.To); }
                }
            }
            foreach (var n in order2)
            {
                // DefaultIfEmpty(0) gives sources a depth of 0 instead of Max throwing on an empty
                // sequence.
                _depth![n] = ForwardIn(n).Select(p => _depth!.GetValueOrDefault(p.Spec.From) + 1).DefaultIfEmpty(0).Max();
            }
            for (int i = order2.Count - 1; i >= 0; i--)
            {
                NodeId n = order2[i];
                // Sinks get 0 in the same way, and each other node gets one more than its deepest
                // successor.
                _toSink![n] = ForwardOut(n).Select(p => _toSink!.GetValueOrDefault(p.Spec.To) + 1).DefaultIfEmpty(0).Max();
            }
        }
    }
}
