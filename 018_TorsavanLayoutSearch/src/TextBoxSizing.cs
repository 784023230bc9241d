using System.Collections.Immutable;
using System.Numerics;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Torsavan.Layout.Validation;

namespace Torsavan.Layout.Search;

/// <summary>
/// The text-box/1 node sizing. Each node's text box is the least box of its kind's ratio class (kind-ratio/1) that holds
/// its scripted-content-text/1 need at some line level. The line levels are asked in ascending order until the height alone
/// reaches the least scale found. The least scale is chosen, and a tie goes to the fewer lines. A user minimum size lifts
/// the box to its floor.
/// Shape groups are the kinds that share one ratio, ordered by the first kind present in code order. Within a group, the
/// size classes are contiguous runs of its nodes' distinct scales, and each class takes the box of its largest scale.
/// Class assignments are ranked by least total node box area, and a tie goes to the least cut vector.
/// </summary>
public static class TextBoxSizing
{
    /// <summary>The text-box sizing's version tag; the one <see cref="StructuralOptions.NodeSizing"/> a run selects beyond none.</summary>
    public const string Version = "text-box/1";

    /// <summary>The sizing's stated binding.</summary>
    public const string Binding = "text-box/1 over kind-ratio/1 and ratio-grid/1: a node's text box is the least box(k) of its kind's ratio holding its scripted-content-text/1 need at a line level, the levels 1 to B + 1 asked in ascending order until the height alone reaches the least scale found, the least scale chosen and a tie to the fewer lines, the incoming box a hint and ignored, a user minimum lifting the scale to its k_floor, fonts as requested; shape groups are the kinds of one ratio under kind-ratio/1 (process, terminator, document, data and magnetic disk at 7:4 one, the decision at 63:32 its own), ordered by the first kind present in code order; size classes per shape group are contiguous classes of its nodes' distinct text-box scales sorted ascending, each class at the box of its largest scale, one partition per group an assignment; descriptor (s, r) is the r-th assignment with s classes beyond one per shape group, least total node box area first, a tie to the least cut vector (groups in order, gaps ascending), r from 1 to the descriptor grid's level count, a rank beyond the assignments of a class count naming its last, the search offering s = 0 only (one class per shape group); within its class box a node takes the fewest lines whose need the box holds; the comparator's classes and their floor count the distinct node boxes per shape group; 64 units before each provider call, and the class table's bound before it is built: per shape group d + r (d - 1) d (d + 1) / 6 and (c + 1) d r r, c the classes beyond one per group of the groups before it, then (C + 1) r n for the assignments written, d a group's distinct scales, C the classes beyond one per group in all, n the sized nodes";

    /// <summary>
    /// The sizing's stated default.
    /// </summary>
    public const string Default = "text-box/1 on by default at the normal entry under link-compact-lanes/4 and /5 wherever the size provider answers scripted-content-text/1 needs, opt-out WithoutTextBoxSizing (the comparison control); another provider or profile keeps the profile's own sizing, said in the run's sizing line, never a refusal";

    /// <summary>
    /// The area term the record carries under text-box/1.
    /// </summary>
    public const string AreaTerm = "size area under text-box/1 (the drawn node boxes' total area, exact, less first, compared only between two records that carry it, one more scalar term charged)";

    /// <summary>
    /// Resolves a run's node sizing: the effective selection (<see cref="Version"/> or null) and the line that states it.
    /// </summary>
    public static (string? Sizing, string Binding) Effective(StructuralOptions opt, ISizeProvider? provider)
    {
        ArgumentNullException.ThrowIfNull(opt, nameof(opt));
        if (opt.NodeSizing != null && opt.WithoutTextBoxSizing)
        {
            throw new ArgumentException("a run cannot both select " + opt.NodeSizing +
                " (NodeSizing) and leave text-box/1 out (WithoutTextBoxSizing)", nameof(opt));
        }

        if (opt.NodeSizing != null)
        {
            return (opt.NodeSizing, opt.NodeSizing + " selected");
        }

        if (opt.WithoutTextBoxSizing)
        {
            return (null, "the profile's own sizing: text-box/1 left out (WithoutTextBoxSizing, the comparison control)");
        }

        if (opt.Profile is not ("link-compact-lanes/4" or "link-compact-lanes/5"))
        {
            return (null, "the profile's own sizing: " + Version + " is on by default under " +
                "link-compact-lanes/4 and link-compact-lanes/5 only, not " + opt.Profile);
        }

        if (provider is not IContentNeedProvider)
        {
            return (null, "the profile's own sizing: " + Version + " is on by default, but " +
                (provider?.Name ?? "no size provider") + " does not answer scripted-content-text/1 needs at every line level");
        }

        return (Version, Version + " on by default (opt-out WithoutTextBoxSizing)");
    }

    /// <summary>
    /// Validates an explicit selection: null when it passes, otherwise the refusal.
    /// </summary>
    public static string? Refusal(StructuralOptions opt, ISizeProvider? provider)
    {
        ArgumentNullException.ThrowIfNull(opt, nameof(opt));
        if (opt.NodeSizing == null)
        {
            return null;
        }

        if (!string.Equals(opt.NodeSizing, Version, StringComparison.Ordinal))
        {
            throw new ArgumentException("the node sizing is " + Version + " or none; " +
                opt.NodeSizing + " is refused", nameof(opt));
        }

        if (opt.Profile is not ("link-compact-lanes/4" or "link-compact-lanes/5"))
        {
            return "NodeSizingOutsideProfile: " + Version + " sizes nodes under link-compact-lanes/4" +
                " and link-compact-lanes/5 only, not " + opt.Profile;
        }

        if (provider is not IContentNeedProvider)
        {
            return "NodeSizingNeedsScriptedText: " + Version + " chooses each node's line count from its " +
                "scripted-content-text/1 needs at every line level, which synthetic-scripted-content-need-provider/1 answers; " +
                (provider?.Name ?? "no size provider") + " does not";
        }

        return null;
    }

    // -- the derivation: groups, classes, boxes ------------

    /// <summary>
    /// The ordered shape groups of the nodes (each group the kinds sharing one ratio under kind-ratio/1, ordered by the first
    /// node kind present in code order) with each group's distinct scales (ascending) and their counts, and each node's
    /// (group, scale index).
    /// </summary>
    internal static (List<KindScales> Groups, Dictionary<NodeId, (int Group, int Scale)> Index) Groups(
        IReadOnlyList<NodeSpec> nodes, Func<NodeId, long> scaleOf, (int P, int Q)? aspect = null)
    {
        ArgumentNullException.ThrowIfNull(nodes, nameof(nodes));
        ArgumentNullException.ThrowIfNull(scaleOf, nameof(scaleOf));
        // Groups are keyed by ratio, not kind, so kinds sharing one ratio merge; ordering by the
        // least kind in each group gives the code-order rule, independent of node input order.
        var ordered = nodes
            .GroupBy(n => GroupOf(n.Kind, aspect))
            .OrderBy(g => g.Min(n => n.Kind))
            .ToList();

        var groups = new List<KindScales>();
        var position = new Dictionary<(int P, int Q), int>();
        foreach (var group in ordered)
        {
            // A sorted map keeps each group's distinct scales ascending, which the class splits
            // rely on: a class is a contiguous run and takes the box of its last, largest scale.
            var counts = new SortedDictionary<long, int>();
            foreach (var node in group)
            {
                long scale = scaleOf(node.Id);
                counts[scale] = counts.GetValueOrDefault(scale) + 1;
            }

            position[group.Key] = groups.Count;
            groups.Add(new KindScales(group.Min(n => n.Kind), group.Key.P, group.Key.Q,
                counts.Keys.ToImmutableArray(), counts.Values.ToImmutableArray()));
        }

        var index = new Dictionary<NodeId, (int Group, int Scale)>();
        foreach (var node in nodes)
        {
            int at = position[GroupOf(node.Kind, aspect)];
            // The scale is looked up by value, so scaleOf must return the same value for a node on
            // both passes; otherwise the index would be -1.
            index[node.Id] = (at, groups[at].Scales.IndexOf(scaleOf(node.Id)));
        }

        return (groups, index);
    }

    internal static (int P, int Q) GroupOf(ShapeKind kind, (int P, int Q)? aspect = null) => KindRatio.Of(kind, aspect);

    internal static long ScaleOf(ShapeKind kind, long lower, ScriptedNeed need, (int P, int Q)? aspect = null) =>
        Math.Max(lower, KindRatio.Least(kind, need.Width, need.Height, aspect));

    /// <summary>
    /// Width is dropped to zero, so this is the scale the height alone forces; lines only add
    /// height, so once that reaches the best scale no later level can beat it.
    /// </summary>
    internal static bool Settled(ShapeKind kind, long lower, ScriptedNeed need, long best, (int P, int Q)? aspect = null) =>
        Math.Max(lower, KindRatio.Least(kind, Dyadic.Zero, need.Height, aspect)) >= best;

    internal static long LowerScale(AdmittedContext context, NodeId id, ShapeKind kind)
    {
        ArgumentNullException.ThrowIfNull(context, nameof(context));
        var authored = context.NodeAuthoring(id).Value;
        return KindRatio.LowerScale(kind, SizeOrigin.IsUserMinimum(context.NodeSizePolicy(id)), authored.Item2, authored.Item3);
    }

    /// <summary>
    /// The ordered line-level walk: among the levels asked (one to <paramref name="levels"/>), the least scale, a tie to
    /// the fewer lines. The walk stops once the height alone reaches the best scale found; null when a level has no need.
    /// </summary>
    internal static TextBox? Of(ShapeKind kind, long lower, int levels, Func<int, ScriptedNeed?> need,
        (int P, int Q)? aspect = null)
    {
        ArgumentNullException.ThrowIfNull(need, nameof(need));
        // bestLevel 0 marks "nothing yet", so the first level always sets best; a strict less-than
        // keeps the earlier, fewer-line level on a tie.
        long best = 0;
        int bestLevel = 0;
        int asked = 0;
        for (int level = 1; level <= levels; level++)
        {
            var demand = need(level);
            if (demand == null)
            {
                // One missing need fails the whole node rather than sizing it from the levels
                // already asked.
                return null;
            }

            // Asked records how far the walk went, so InClassBox only tries levels that were
            // actually asked.
            asked = level;
            long scale = ScaleOf(kind, lower, demand, aspect);
            if (bestLevel == 0 || scale < best)
            {
                best = scale;
                bestLevel = level;
            }

            if (Settled(kind, lower, demand, best, aspect))
            {
                break;
            }
        }

        // With levels below one the loop never runs, so this returns scale 0 at level 0 with
        // nothing asked.
        return new TextBox(lower, best, bestLevel, asked);
    }

    /// <summary>
    /// The sizing inside a class box: the least line level asked whose need the box holds, or else the node's own level.
    /// </summary>
    internal static NodeSizing InClassBox(ShapeKind kind, (Dyadic W, Dyadic H) box, TextBox own,
        Func<int, ScriptedNeed> needAt, (int P, int Q)? aspect = null)
    {
        ArgumentNullException.ThrowIfNull(own, nameof(own));
        ArgumentNullException.ThrowIfNull(needAt, nameof(needAt));
        // Box and need are both reduced to the least scale of the kind's ratio, so holding becomes
        // one integer comparison.
        long height = KindRatio.Least(kind, box.W, box.H, aspect);
        for (int level = 1; level <= own.Asked; level++)
        {
            var demand = needAt(level);
            if (KindRatio.Least(kind, demand.Width, demand.Height, aspect) <= height)
            {
                return new NodeSizing(box.W, box.H, demand.Width, demand.Height, demand.Lines);
            }
        }

        // Falls back to the node's own chosen level when no asked level fits, which a class box at
        // least as large as the node's scale should not need.
        var greatest = needAt(own.Level);
        return new NodeSizing(box.W, box.H, greatest.Width, greatest.Height, greatest.Lines);
    }

    // -- the class assignment table --

    /// <summary>
    /// The first assignment: every group one class, each node at its group's largest scale.
    /// </summary>
    internal static ClassAssignment First(IReadOnlyList<KindScales> groups)
    {
        ArgumentNullException.ThrowIfNull(groups, nameof(groups));
        var area = BigInteger.Zero;
        foreach (var g in groups)
        {
            long count = 0;
            foreach (var c in g.Counts)
            {
                count += c;
            }

            long greatest = g.Scales[^1];
            // Box area is P*Q*scale², so with 7:4, a count of 3 and a largest scale of 5 this adds
            // 3*7*4*25 = 2100 (sixteenths when read through Area).
            area += new BigInteger(count) * g.P * g.Q * greatest * greatest;
        }

        return new ClassAssignment(area, ImmutableArray<int>.Empty);
    }

    internal static long FirstWork(IReadOnlyList<KindScales> groups, int nodes)
    {
        ArgumentNullException.ThrowIfNull(groups, nameof(groups));
        // Linear work for the single-class start: one unit a node plus one a distinct scale.
        long size = nodes;
        foreach (var g in groups)
        {
            size += g.Scales.Length;
        }

        return size;
    }

    /// <summary>
    /// The canonical assignment order: least area, a tie to the least cut vector (positionwise, then the fewer cuts).
    /// </summary>
    internal static int Compare(ClassAssignment x, ClassAssignment y)
    {
        ArgumentNullException.ThrowIfNull(x, nameof(x));
        ArgumentNullException.ThrowIfNull(y, nameof(y));
        int order;
        if ((order = x.Area16.CompareTo(y.Area16)) != 0)
        {
            return order;
        }

        // Cuts are compared position by position, and when one vector is a prefix of the other,
        // the shorter comes first.
        for (int i = 0; i < x.Cuts.Length && i < y.Cuts.Length; i++)
        {
            if ((order = x.Cuts[i].CompareTo(y.Cuts[i])) != 0)
            {
                return order;
            }
        }

        return x.Cuts.Length.CompareTo(y.Cuts.Length);
    }

    /// <summary>
    /// The classes beyond one per group.
    /// </summary>
    internal static int Extra(IReadOnlyList<KindScales> groups)
    {
        ArgumentNullException.ThrowIfNull(groups, nameof(groups));
        int extra = 0;
        foreach (var g in groups)
        {
            extra += g.Scales.Length - 1;
        }

        return extra;
    }

    /// <summary>
    /// The class table's bound: per group d + r(d - 1)d(d + 1)/6 and (c + 1)dr^2, c the classes beyond one per group
    /// before it, plus (C + 1)r*nodes for the assignments written.
    /// </summary>
    internal static long Work(IReadOnlyList<KindScales> groups, int ranks, int nodes)
    {
        ArgumentNullException.ThrowIfNull(groups, nameof(groups));
        long work = 0;
        int interior = 0;
        foreach (var g in groups)
        {
            long groupSize = g.Scales.Length;
            // Per group: d for its prefix sums, r(d-1)d(d+1)/6 for the split table, and (c+1)dr²
            // for merging into the c+1 rows so far. With d=3 and r=2 before any group, that is 3 +
            // 2*4 + 1*3*4 = 23.
            work += groupSize + (long)ranks * ((groupSize - 1) * groupSize * (groupSize + 1) / 6) +
                (interior + 1L) * groupSize * ranks * ranks;
            interior += g.Scales.Length - 1;
        }

        // The long casts keep the products from overflowing int before they are added.
        return work + ((long)interior + 1) * ranks * nodes;
    }

    /// <summary>
    /// The ranked assignments by classes beyond one per group, each row kept to its first <paramref name="ranks"/>
    /// in canonical order.
    /// </summary>
    internal static List<System.Collections.Generic.List<ClassAssignment>> Table(IReadOnlyList<KindScales> groups, int ranks)
    {
        ArgumentNullException.ThrowIfNull(groups, nameof(groups));

        if (ranks < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(ranks), "at least one assignment a class count");
        }

        // Row index is the number of classes beyond one per group so far; the empty assignment
        // seeds row 0 with area zero.
        var table = new List<List<ClassAssignment>>(1) { new(1) { new ClassAssignment(BigInteger.Zero, ImmutableArray<int>.Empty) } };
        int offset = 0;
        foreach (var group in groups)
        {
            var groupings = Groupings(group, offset, ranks);
            int split = group.Scales.Length;
            // A group of d distinct scales can add 0 to d-1 extra classes, so the table grows by
            // d-1 rows.
            var next = new List<List<ClassAssignment>>(table.Count + split - 1);
            for (int i = 0; i < table.Count + split - 1; i++)
            {
                next.Add(new List<ClassAssignment>());
            }

            for (int p = 0; p < table.Count; p++)
            {
                for (int k = 1; k <= split; k++)
                {
                    foreach (var s in table[p])
                    {
                        foreach (var j in groupings[k])
                        {
                            // Putting k classes in this group adds k-1 extra classes, which is why
                            // it lands in row p + k - 1; cuts are appended so groups stay in
                            // order.
                            next[p + k - 1].Add(new ClassAssignment(s.Area16 + j.Area16, s.Cuts.AddRange(j.Cuts)));
                        }
                    }
                }
            }

            for (int i = 0; i < next.Count; i++)
            {
                // Trimming every row to the first r in canonical order bounds the table; a rank r
                // overall is built only from rank r or better parts.
                next[i] = Keep(next[i], ranks);
            }

            table = next;
            offset += split - 1;
        }

        return table;
    }

    private static readonly System.Collections.Generic.Comparer<ClassAssignment> Canonical =
        System.Collections.Generic.Comparer<ClassAssignment>.Create(Compare);

    private static List<ClassAssignment>[] Groupings(KindScales group, int offset, int ranks)
    {
        int distinct = group.Scales.Length;
        // Prefix node counts give each class's node count in O(1).
        var prefix = new long[distinct + 1];
        for (int p = 0; p < distinct; p++)
        {
            prefix[p + 1] = prefix[p] + group.Counts[p];
        }

        // one class over the distinct scales [from, to): its node count times P * Q times its largest scale squared;
        // a split's classes are nonempty
        BigInteger Cost(int from, int to) =>
            new BigInteger(prefix[to] - prefix[from]) * group.P * group.Q * group.Scales[to - 1] * group.Scales[to - 1];

        var dp = new List<ClassAssignment>[distinct + 1, distinct + 1];
        for (int b = 1; b <= distinct; b++)
        {
            // dp[k, b] holds the ranked splits of the first b distinct scales into k nonempty
            // classes; one class over [0, b) has no cut.
            dp[1, b] = [new ClassAssignment(Cost(0, b), ImmutableArray<int>.Empty)];
        }

        for (int k = 2; k <= distinct; k++)
        {
            for (int b = k; b <= distinct; b++)
            {
                var candidates = new List<ClassAssignment>();
                // a starts at k-1 so every earlier class keeps at least one scale.
                for (int a = k - 1; a < b; a++)
                {
                    foreach (var part in dp[k - 1, a])
                    {
                        // A cut is stored as the global gap index: offset counts the gaps of
                        // earlier groups, and a - 1 is the gap after scale a-1 within this one.
                        candidates.Add(new ClassAssignment(part.Area16 + Cost(a, b), part.Cuts.Add(offset + a - 1)));
                    }
                }

                dp[k, b] = Keep(candidates, ranks);
            }
        }

        var grouping = new List<ClassAssignment>[distinct + 1];
        // No group has zero classes, so index 0 stays empty and adds nothing in Table.
        grouping[0] = [];
        for (int k = 1; k <= distinct; k++)
        {
            grouping[k] = dp[k, distinct];
        }

        return grouping;
    }

    private static List<ClassAssignment> Keep(List<ClassAssignment> list, int ranks)
    {
        list.Sort(Canonical);
        if (list.Count > ranks)
        {
            list.RemoveRange(ranks, list.Count - ranks);
        }

        return list;
    }

    /// <summary>
    /// The r-th assignment with the given classes beyond one per group; a rank beyond the row's assignments names its last.
    /// </summary>
    internal static ClassAssignment At(List<List<ClassAssignment>> table, int split, int rank)
    {
        ArgumentNullException.ThrowIfNull(table, nameof(table));
        var row = table[split];
        // The rank is clamped to 1 through the row's length, so a rank past the end names the last
        // assignment and a rank below one names the first.
        return row[Math.Min(Math.Max(rank, 1), row.Count) - 1];
    }

    /// <summary>
    /// The scales at an assignment: every distinct scale of a group maps to its class's largest scale.
    /// </summary>
    internal static long[][] ClassScales(IReadOnlyList<KindScales> groups, ClassAssignment assignment)
    {
        ArgumentNullException.ThrowIfNull(groups, nameof(groups));
        ArgumentNullException.ThrowIfNull(assignment, nameof(assignment));
        var cut = new HashSet<int>(assignment.Cuts);
        var result = new long[groups.Count][];
        int begin = 0;
        for (int i = 0; i < groups.Count; i++)
        {
            var scales = groups[i].Scales;
            int distinct = scales.Length;
            result[i] = new long[distinct];
            int from = 0;
            for (int node = 0; node < distinct; node++)
            {
                if (node >= from)
                {
                    // From moves to the end of the class holding this scale: the next cut gap, or
                    // the group's end.
                    from = node + 1;
                    while (from < distinct && !cut.Contains(begin + from - 1))
                    {
                        from++;
                    }
                }

                result[i][node] = scales[from - 1];
            }

            // Each group owns distinct - 1 gap indices, matching the offset used in Groupings.
            begin += distinct - 1;
        }

        return result;
    }

    /// <summary>
    /// An assignment's total node box area: its integer sum in sixteenths, exact.
    /// </summary>
    internal static Dyadic Area(ClassAssignment assignment)
    {
        ArgumentNullException.ThrowIfNull(assignment, nameof(assignment));
        // Area16 counts sixteenths, so the exponent -4 makes it exact; 2100 gives 131.25.
        return Dyadic.Create(assignment.Area16, -4);
    }

    internal static Dyadic Times(Dyadic x, Dyadic y) => Dyadic.Create(x.Mantissa * y.Mantissa, x.Exponent + y.Exponent);
}
