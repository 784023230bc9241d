/*
 * Assigns routing shapes, sides and outward offsets to the edges of each parallel group in a loose
 * two-member component, then works out how much spacing a planned group needs. Plan walks the
 * groups in order and shares one table of per-member side sites, so a site claimed by one group's
 * U, join or fork is unavailable to later groups. Each group keeps its first edge as a straight
 * spine and places the rest in two side corridors. The nesting offsets and reach of those
 * corridors come from node half-widths and label sizes. Gap later reads the members back to derive
 * the minimum gap, using Run and Terminal for junction distances.
 */
using System.Collections.Immutable;
using System.Numerics;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

internal static class LooseParallelPlan
{
    /// <summary>
    /// Group g joins Members[g] and Members[g+1]. Groups with fewer than two edges produce no
    /// entry, so the result can be shorter than c.Parallel.
    /// </summary>
    internal static ImmutableArray<ParallelGroup> Plan(LooseTwoComponent c, IReadOnlyDictionary<NodeId, Dyadic> halfCross, IReadOnlyDictionary<EdgeId, (Dyadic W, Dyadic H)> labels, StageBudget b)
    {
        if (c.Parallel.IsDefaultOrEmpty)
            return [];

        var n = c.Members.Length;
        // Site 2*i+side records whether side 0 or 1 of member i is already taken. An attached
        // component reserves side 1 of its attached end before any group is placed.
        var used = InputSized.List<bool>(b, 2L * n, "looseParallel.sites");
        for (var i = 0; i < 2 * n; i++)
            used.Add(false);
        if (c.Attached)
            used[2 * c.AttachedEnd + 1] = true;

        var groups = InputSized.Builder<ParallelGroup>(b, c.Parallel.Length, "looseParallel.groups");
        for (var groupIndex = 0; groupIndex < c.Parallel.Length; groupIndex++)
        {
            var ids = c.Parallel[groupIndex];
            var k = ids.Length;
            b.Charge(1L + 8L * k);
            if (k < 2)
                continue;

            var l = groupIndex;
            var m = groupIndex + 1;
            var shapes = InputSized.List<ParallelShape>(b, k, "looseParallel.shapes");
            var sides = InputSized.List<int>(b, k, "looseParallel.sides");
            var corridors = InputSized.List<List<int>>(b, 2, "looseParallel.corridors");
            corridors.Add([]);
            corridors.Add([]);
            // The first edge always runs straight and gets side -1, no ranks and a zero offset,
            // since it never enters a corridor.
            shapes.Add(ParallelShape.Spine);
            sides.Add(-1);

            // A forward U needs the same side free at both members. With every site free, a group
            // of three gets Spine, ForwardU on side 0 and ForwardU on side 1.
            for (var side = 0; side < 2 && shapes.Count < k; side++)
                if (!used[2 * l + side] && !used[2 * m + side])
                {
                    used[2 * l + side] = used[2 * m + side] = true;
                    corridors[side].Add(shapes.Count);
                    shapes.Add(ParallelShape.ForwardU);
                    sides.Add(side);
                }

            // The remaining edges prefer, on an empty corridor, a Join (free site at the first
            // member), then a Fork (free site at the second), then a Loop. When both corridors are
            // occupied, a Loop goes to the shorter corridor, and ties go to side 0.
            while (shapes.Count < k)
            {
                b.Step();
                var selSide = -1;
                var selShape = ParallelShape.Loop;
                for (var side = 0; side < 2 && selSide < 0; side++)
                    if (!used[2 * l + side] && corridors[side].Count == 0)
                        (selShape, selSide) = (ParallelShape.Join, side);
                for (var side = 0; side < 2 && selSide < 0; side++)
                    if (!used[2 * m + side] && corridors[side].Count == 0)
                        (selShape, selSide) = (ParallelShape.Fork, side);
                for (var side = 0; side < 2 && selSide < 0; side++)
                    if (corridors[side].Count == 0)
                        selSide = side;
                if (selSide < 0)
                    selSide = corridors[0].Count > corridors[1].Count ? 1 : 0;

                if (selShape == ParallelShape.Join)
                    used[2 * l + selSide] = true;
                if (selShape == ParallelShape.Fork)
                    used[2 * m + selSide] = true;
                corridors[selSide].Add(shapes.Count);
                shapes.Add(selShape);
                sides.Add(selSide);
            }

            var forkRank = InputSized.List<int>(b, k, "looseParallel.forkRanks");
            var joinRank = InputSized.List<int>(b, k, "looseParallel.joinRanks");
            int forks = 0, joins = 0;
            // Loops take both a fork rank and a join rank, so forks counts Fork plus Loop members
            // and joins counts Join plus Loop members. Other shapes get -1.
            for (var i = 0; i < k; i++)
            {
                forkRank.Add(shapes[i] is ParallelShape.Fork or ParallelShape.Loop ? forks++ : -1);
                joinRank.Add(shapes[i] is ParallelShape.Join or ParallelShape.Loop ? joins++ : -1);
            }

            // The larger half cross size of the two ends sets the base clearance for both
            // corridors.
            var halfV = Max(halfCross[c.Members[l]], halfCross[c.Members[m]]);
            labels.TryGetValue(ids[0], out var firstLabel);
            var firstLabelled = labels.ContainsKey(ids[0]);
            var offsets = InputSized.List<Dyadic>(b, k, "looseParallel.offsets");
            for (var i = 0; i < k; i++) offsets.Add(Dyadic.Zero);
            var reach = InputSized.List<Dyadic>(b, 2, "looseParallel.reach");
            reach.Add(Dyadic.Zero);
            reach.Add(Dyadic.Zero);
            foreach (var corridor in corridors)
            {
                b.Charge(1L + corridor.Count);
                Dyadic? inner = null;
                var innerFlow = Dyadic.Zero;
                // Walks from the last-added member outward, so each earlier member must clear the
                // one just placed inside it, and offsets grow toward the corridor's first entry.
                for (var j = corridor.Count - 1; j >= 0; j--)
                {
                    var e = corridor[j];
                    bool labelled = labels.TryGetValue(ids[e], out var label);
                    var flow = labelled ? Half(label.W) : Dyadic.Zero;
                    // With halfV 5 and no labels, the innermost member gets ceil(5+14+3/4) = 20
                    // and the next gets ceil(20+max(22, 8)) = 42, giving a reach of 42+3/4.
                    var selfMin = CeilInt(Add(Add(halfV, Fourteen), HalfStroke));
                    if (labelled)
                        selfMin = Max(selfMin, CeilInt(Add(Add(halfV, Fourteen), flow)));
                    // A labelled first edge pushes corridor members past half its width, plus a
                    // clearance that depends on whether this member is labelled too.
                    if (firstLabelled)
                        selfMin = Max(selfMin, CeilInt(Add(Half(firstLabel.W), labelled ? Add(flow, LabelPair) : BendClear)));
                    if (inner is { } next)
                        selfMin = Max(selfMin, CeilInt(Add(next, Max(Nested, Add(Add(innerFlow, flow), LabelPair)))));
                    offsets[e] = selfMin;
                    // Reach is the side's farthest extent: the offset plus the larger of the
                    // stroke half or this member's half label width.
                    reach[corridor == corridors[0] ? 0 : 1] = Max(reach[corridor == corridors[0] ? 0 : 1],
                        Add(selfMin, Max(HalfStroke, flow)));
                    inner = selfMin;
                    innerFlow = flow;
                }
            }

            // Exactly k members are added, matching the builder capacity that MoveToImmutable
            // requires.
            var members = InputSized.Builder<ParallelMember>(b, k, "looseParallel.members");
            for (var i = 0; i < k; i++)
            {
                bool labelled = labels.TryGetValue(ids[i], out var label);
                members.Add(new ParallelMember(
                    ids[i], shapes[i], sides[i],
                    offsets[i],
                    forkRank[i],
                    joinRank[i],
                    labelled ? label.W : null,
                    labelled ? label.H : null));
            }

            groups.Add(new ParallelGroup(
                c.Index,
                groupIndex,
                c.Members[l],
                c.Members[m],
                members.MoveToImmutable(),
                forks,
                joins,
                reach[0], reach[1]));
        }

        // Uses ToImmutable rather than MoveToImmutable because skipped groups leave the builder
        // below its capacity.
        return groups.ToImmutable();
    }
    /// <summary>
    /// With d = 10, ceil(10.75) = 11, which is raised to the floor of 14.
    /// </summary>
    internal static Dyadic Terminal(Dyadic d)
        => Max(Fourteen, CeilInt(Add(d, HalfStroke)));
    /// <summary>
    /// Each further rank adds 19, so rank 2 with d = 10 gives 14 + 38 = 52.
    /// </summary>
    internal static Dyadic Run(int rank, Dyadic d)
        => Add(Terminal(d), Dyadic.FromInteger(19L * rank));
    /// <summary>
    /// Starts from spineGap and only raises it. Each member shape adds its own lower bound, and the
    /// largest bound wins.
    /// </summary>
    internal static Dyadic Gap(ParallelGroup g, Dyadic spineGap, Dyadic d, Dyadic halfFlowV)
    {
        var gap = spineGap;
        // Forks - 1 and Joins - 1 are the highest ranks, so these are the runs of the last-ranked
        // fork and join.
        Dyadic fork = g.Forks > 0 ? Run(g.Forks - 1, d) : Dyadic.Zero, join = g.Joins > 0 ? Run(g.Joins - 1, d) : Dyadic.Zero;
        var first = g.Members[0];
        // With a labelled first member, the bound is twice the larger run plus 27 and the label
        // flow. Otherwise it is the two runs plus 19.
        if (g.Forks > 0 || g.Joins > 0)
            gap = Max(gap, first.LabelFlow is { } firstFlow
                ? Add(Add(Add(Max(fork, join), Max(fork, join)), LabelToJunctions), firstFlow)
                : Add(Add(fork, join), JunctionSpacing));
        foreach (var m in g.Members)
        {
            var flow = m.LabelFlow ?? Dyadic.Zero;
            switch (m.Shape)
            {
                case ParallelShape.ForwardU when m.Labelled: gap = Max(gap, Sub(Add(Add(d, flow), ArrowClear), halfFlowV)); break;
                case ParallelShape.Join: gap = Max(gap, Add(m.Labelled ? Add(Add(d, flow), BendClear) : Add(d, HalfStroke), Run(m.JoinRank, d))); break;
                case ParallelShape.Fork:
                    gap = Max(gap, Add(Add(Run(m.ForkRank, d), d), HalfStroke));
                    if (m.Labelled) gap = Max(gap, Sub(Add(Add(Add(Run(m.ForkRank, d), BendClear), flow), ArrowClear), halfFlowV));
                    break;
                // A loop uses both its fork run and its join run, plus two bend clearances and its
                // flow when labelled.
                case ParallelShape.Loop: gap = Max(gap, Add(Add(Run(m.ForkRank, d), Run(m.JoinRank, d)), m.Labelled ? Add(Add(BendClear, BendClear), flow) : JunctionSpacing)); break;
            }
        }
        return gap;
    }
    /// <summary>
    /// Rounds up to an integer, treating the value as Mantissa times 2 to the Exponent. DivRem
    /// truncates toward zero, so only a positive remainder needs the increment, and negative values
    /// come out already rounded up. For 79/4 this gives 19 remainder 3, so the result is 20.
    /// </summary>
    static Dyadic CeilInt(Dyadic v)
    {
        if (v.Exponent >= 0) return v;
        var q = BigInteger.One << -v.Exponent;
        var d = BigInteger.DivRem(v.Mantissa, q, out var r);
        if (r.Sign > 0) d++;
        return Dyadic.Create(d, 0);
    }
    /// <summary>
    /// A failed TryAdd throws instead of returning a value, which stops the plan for the whole
    /// component.
    /// </summary>
    static Dyadic Add(Dyadic a, Dyadic b)
        => Dyadic.TryAdd(a, b, out var r)
            ? r : throw new InvalidOperationException("a parallel link value left the Dyadic domain");
    static Dyadic Sub(Dyadic a, Dyadic b) => Add(a, -b);
    static Dyadic Half(Dyadic a)
        => a.TryScaleByPowerOfTwo(-1, out var r)
            ? r : throw new InvalidOperationException("half of a parallel link value left the Dyadic domain");
    static Dyadic Max(Dyadic a, Dyadic b) => a >= b ? a : b;
    /// <summary>
    /// HalfStroke is 3/4 and BendClear is 19/4; the other constants are whole numbers.
    /// </summary>
    static readonly Dyadic Fourteen = Dyadic.FromInteger(14);
    static readonly Dyadic HalfStroke = Dyadic.Create(3, -2);
    static readonly Dyadic BendClear = Dyadic.Create(19, -2);
    static readonly Dyadic ArrowClear = Dyadic.FromInteger(7);
    static readonly Dyadic LabelPair = Dyadic.FromInteger(8);
    static readonly Dyadic Nested = Dyadic.FromInteger(22);
    static readonly Dyadic JunctionSpacing = Dyadic.FromInteger(19);
    static readonly Dyadic LabelToJunctions = Dyadic.FromInteger(27);
}
