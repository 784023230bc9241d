/*
 * Builds, for one level, a chain of size assignments in which sized nodes are grouped by kind,
 * sorted, and cut into contiguous classes whose members all get one shared box. Chain works from
 * per-node height and area needs, and RatioChain works from per-node scales computed by Scale.
 * Both use the same greedy loop: record the current assignment, stop once every class is uniform,
 * otherwise add the single cut that lowers the waste most. Classes turns a kind's sorted cut
 * indices into half-open member ranges for every other step. ChainAt gives the text label for a
 * level.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Search;

internal static partial class ThirdProfileSearch
{
    private sealed partial class Run
    {
        /// <summary>
        /// The chain of class assignments at one level. Each kind's nodes are ordered by their
        /// needs and cut into classes. The cut that saves the most height waste is added until
        /// every class shares one need.
        /// </summary>
        private List<Dictionary<NodeId, (Dyadic Width, Dyadic Height)>> Chain(int level)
        {
            var needs = _needs;
            // Kinds are ordered by their integer value so index k is stable. Sorting by height
            // first keeps similar heights next to each other, so one cut can separate them. The
            // ordinal tiebreak makes the order repeatable.
            var byKind = _request.SizedNodes.GroupBy(n => n.Kind).OrderBy(g => (int)g.Key)
                .Select(g => g.Select(n => n.Id)
                    .OrderBy(n => needs[(n, level)].height, DyadicOrder)
                    .ThenBy(n => needs[(n, level)].area, DyadicOrder)
                    .ThenBy(n => n, NodeId.Ordinal).ToList()).ToList();
            // cuts[k] holds the indices in byKind[k] where a new class starts. An empty list means
            // the whole kind is one class.
            var cuts = byKind.Select(_ => new List<int>()).ToList();
            var chain = new List<Dictionary<NodeId, (Dyadic, Dyadic)>>();
            while (true)
            {
                // The first entry has each kind as a single class, and each later entry has one
                // more cut.
                chain.Add(Assignment(byKind, cuts, level));
                bool fixedPoint = true;
                // Uniformity compares the whole (height, area) pair, while Waste scores only
                // height. For example, with heights [1,1,3] and differing areas at the front,
                // cutting at 2 leaves no height waste but still fails this check. The next pass
                // then picks cut 1 with gain 0.
                for (int k = 0; k < byKind.Count && fixedPoint; k++)
                    foreach (var (lo, hi) in Classes(byKind[k].Count, cuts[k]))
                        if (byKind[k].Skip(lo).Take(hi - lo)
                            .Select(n => needs[(n, level)]).Distinct().Count() > 1)
                            fixedPoint = false;
                if (fixedPoint)
                    return chain;
                (int, int, Dyadic)? best = null;
                // Only the strict > replaces the best, so among equal gains the lowest kind and
                // lowest index win. Because a subclass maximum never exceeds its class maximum,
                // gains are never negative.
                for (int k = 0; k < byKind.Count; k++)
                    for (int i = 1; i < byKind[k].Count; i++)
                        if (!cuts[k].Contains(i))
                        {
                            var split = Waste(byKind[k], cuts[k], level);
                            // The new cut is appended unsorted; Classes sorts the cuts before
                            // using them.
                            var merged = Waste(byKind[k], [.. cuts[k], i], level);
                            var gain = Sub(split, merged);
                            if (best == null || gain > best.Value.Item3)
                                best = (k, i, gain);
                        }
                // With every index already cut, every class is a single node.
                if (best == null)
                    return chain;
                cuts[best.Value.Item1].Add(best.Value.Item2);
                // Sorting keeps cuts ascending for later reads.
                cuts[best.Value.Item1].Sort();
            }
        }

        /// <summary>
        /// Yields [lo, hi) ranges; count 3 with cuts [1] gives (0,1) and (1,3), and no cuts gives
        /// (0,count). Because the cuts are distinct and lie in 1..count-1, no range is empty.
        /// </summary>
        private static IEnumerable<(int, int)> Classes(int count, List<int> cuts)
        {
            int lo = 0;
            foreach (int cut in cuts.OrderBy(c => c)) { yield return (lo, cut); lo = cut; }
            yield return (lo, count);
        }

        /// <summary>
        /// Sums each member's gap up to its class's tallest height. Heights [1,1,3] as one class
        /// give 2+2+0 = 4. A cut at 2 gives 0, and a cut at 1 gives 2.
        /// </summary>
        private Dyadic Waste(List<NodeId> kind, List<int> cuts, int level)
        {
            var needs = _needs;
            var total = Dyadic.Zero;
            foreach (var (lo, hi) in Classes(kind.Count, cuts))
            {
                var members = kind.Skip(lo).Take(hi - lo).ToList();
                // Aggregate without a seed needs a non-empty class, which Classes guarantees.
                var common = members.Select(n => needs[(n, level)].height)
                    .Aggregate((x, y) => x >= y ? x : y);
                foreach (var n in members)
                    total = Add(total, Sub(common, needs[(n, level)].height));
            }
            return total;
        }

        // Every member of a class carries the class's maxima of both needs, each rounded up
        // to the quarter.
        private Dictionary<NodeId, (Dyadic Width, Dyadic Height)> Assignment(
            List<List<NodeId>> byKind, List<List<int>> cuts, int level)
        {
            var needs = _needs;
            var assignment = new Dictionary<NodeId, (Dyadic, Dyadic)>();
            for (int k = 0; k < byKind.Count; k++)
                foreach (var (lo, hi) in Classes(byKind[k].Count, cuts[k]))
                {
                    var members = byKind[k].Skip(lo).Take(hi - lo).ToList();
                    // Rounding happens after the maximum is taken, so a class shares one rounded
                    // value.
                    var height = SizePolicy.RoundUpToQuarter(members.Select(n => needs[(n, level)].height)
                        .Aggregate((x, y) => x >= y ? x : y));
                    var width = SizePolicy.RoundUpToQuarter(members.Select(n => needs[(n, level)].area)
                        .Aggregate((x, y) => x >= y ? x : y));
                    foreach (var n in members) assignment[n] = (height, width);
                }
            return assignment;
        }

        /// <summary>
        /// The ratio holds when the needed height fits inside the box's height.
        /// </summary>
        internal static bool RatioHolds(Dyadic boxHeight, Dyadic needHeight) => needHeight <= boxHeight;

        /// <summary>
        /// The node's scale at a level: the larger of the kind's lower scale from the node's
        /// authored minimum sizes and the least scale that holds the node's needs.
        /// </summary>
        private long Scale(NodeId n, ShapeKind kind, int level)
        {
            var (height, area) = _needs[(n, level)];
            // The node must have authoring data here.
            var authored = _context.NodeAuthoring(n)!.Value;
            var fromSizes = KindRatio.LowerScale(kind,
                SizeOrigin.IsUserMinimum(_context.NodeSizePolicy(n)), authored.Width, authored.Height);
            // Taking the larger scale keeps the authored minimum and fits the needs at the same
            // time.
            return Math.Max(fromSizes, KindRatio.Least(kind, height, area));
        }

        /// <summary>
        /// The chain over kind classes at one level: every class is boxed at the largest scale
        /// among its members, and classes are split until every class shares one scale.
        /// </summary>
        private List<Dictionary<NodeId, (Dyadic Width, Dyadic Height)>> RatioChain(int level)
        {
            // Scales are computed once, because the sort, the waste and the boxes all read them.
            var scale = new Dictionary<NodeId, long>();
            foreach (var n in _request.SizedNodes)
                scale[n.Id] = Scale(n.Id, n.Kind, level);
            // Kind indices follow the same integer order as in Chain, so kinds[k] matches
            // byKindIds[k].
            var byKind = _request.SizedNodes.GroupBy(n => n.Kind).OrderBy(g => (int)g.Key).ToList();
            var kinds = byKind.Select(g => g.Key).ToList();
            var byKindIds = byKind.Select(g => g.Select(n => n.Id)
                .OrderBy(n => scale[n])
                .ThenBy(n => n, NodeId.Ordinal).ToList()).ToList();
            var cuts = byKindIds.Select(_ => new List<int>()).ToList();
            var chain = new List<Dictionary<NodeId, (Dyadic Width, Dyadic Height)>>();
            // The scale steps a kind's members are raised by when boxed at their class's largest
            // scale under the given cuts.
            Dyadic RatioWaste(int k, List<int> kindCuts)
            {
                long total = 0;
                foreach (var (lo, hi) in Classes(byKindIds[k].Count, kindCuts))
                {
                    var members = byKindIds[k].Skip(lo).Take(hi - lo).ToList();
                    var common = members.Max(n => scale[n]);
                    // Scales [2,2,5] as one class waste 3+3 = 6. A cut at 1 gives 3, and a cut at
                    // 2 gives 0, so the cut at 2 is chosen.
                    total += members.Sum(n => common - scale[n]);
                }
                return Dyadic.FromInteger(total);
            }
            while (true)
            {
                // The assignment: every class's boxes at the common scale.
                var boxed = new Dictionary<NodeId, (Dyadic, Dyadic)>();
                for (int k = 0; k < byKindIds.Count; k++)
                    foreach (var (lo, hi) in Classes(byKindIds[k].Count, cuts[k]))
                    {
                        var members = byKindIds[k].Skip(lo).Take(hi - lo);
                        // Every member of the class receives the same box, built from the class's
                        // largest scale.
                        var box = KindRatio.Box(kinds[k], members.Max(n => scale[n]));
                        foreach (var n in byKindIds[k].Skip(lo).Take(hi - lo)) boxed[n] = box;
                    }

                chain.Add(boxed);
                bool same = true;
                for (int k = 0; k < byKindIds.Count && same; k++)
                    foreach (var (lo, hi) in Classes(byKindIds[k].Count, cuts[k]))
                        if (byKindIds[k].Skip(lo).Take(hi - lo).Select(n => scale[n]).Distinct().Count() > 1)
                            same = false;
                if (same)
                    return chain;

                (int, int, Dyadic)? best = null;
                for (int k = 0; k < byKindIds.Count; k++)
                    for (int i = 1; i < byKindIds[k].Count; i++)
                        if (!cuts[k].Contains(i))
                        {
                            var split = RatioWaste(k, cuts[k]);
                            var merged = RatioWaste(k, [.. cuts[k], i]);
                            var gain = Sub(split, merged);
                            // As in Chain, ties keep the first candidate found.
                            if (best == null || gain > best.Value.Item3) best = (k, i, gain);
                        }
                if (best == null)
                    return chain;
                cuts[best.Value.Item1].Add(best.Value.Item2);
                cuts[best.Value.Item1].Sort();
            }
        }

        /// <summary>
        /// Formatting the level with the invariant culture keeps the label the same under any
        /// locale.
        /// </summary>
        private string ChainAt(int level) => (_textBox
            ? "the class table of text-box/1 at area rank "
            : "the chain at level ") + level.ToString(CultureInfo.InvariantCulture);
    }
}
