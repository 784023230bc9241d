/*
 * Enumerates candidate vectors for a multiway layout search under a budget supplied by the caller.
 * Slots walks levels 0 and 1, stepping an odometer over the sites each branch endpoint may take.
 * It discards partitions first by cross-lane sharing and then by row width, and walks per-tree
 * topologies. At level 1 it also walks the incoming-edge choices produced by Incoming. Every step
 * calls the charge callback first; a refusal records its context in FirstNotReached and ends the
 * stream. The public counters accumulate across the walk and Coverage reports them.
 */
using System.Collections.Immutable;

using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Search;

/// <summary>
/// The multiway level partition. Each level partitions the branch endpoints among three sites. Cross-lane
/// sharing is skipped BEFORE topology or row width. Every step is charged before it runs. Stopped: no answer
/// becomes exact; the first not-reached context is recorded.
/// </summary>
internal sealed class MultiwayBlock
{
    /// <summary>
    /// Supplies the branch layout, per-endpoint site masks, cross-lane flags and incoming group
    /// sizes that drive every enumeration.
    /// </summary>
    private readonly MultiwayDiscovery _discovery;
    private readonly AdaptedRequest _adapted;
    /// <summary>
    /// Feeds both the row-width gap and the label room.
    /// </summary>
    private readonly Dyadic _departure;

    public MultiwayBlock(MultiwayDiscovery discovery, AdaptedRequest adapted, Dyadic departure)
    {
        _discovery = discovery;
        _adapted = adapted;
        _departure = departure;
    }

    /// <summary>
    /// Running tallies that are incremented during Slots and never reset here, so they describe
    /// every stream drawn from this instance.
    /// </summary>
    public long Partitions, ProjectionSkips, RowWidthSkips, Topologies, IncomingChoices, Duplicates;

    /// <summary>
    /// Set only by Stop; null means no charge was refused.
    /// </summary>
    public string? FirstNotReached { get; private set; }

    /// <summary>
    /// Numbers use the invariant culture, so the text does not vary with the current culture.
    /// </summary>
    public string Coverage() =>
        "multiway-order/1: partitions " + N(Partitions) + " (projection skips " + N(ProjectionSkips) + ", row-width skips " + N(RowWidthSkips)
            + "), topologies " + N(Topologies) + ", incoming choices " + N(IncomingChoices)
            + ", level-0 duplicates skipped " + N(Duplicates)
            + (FirstNotReached is null ? "" : "; first not reached " + FirstNotReached);

    static string N(long v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Total incoming edges over all groups, which is the length of the per-edge site vector that
    /// Incoming yields as Entry.
    /// </summary>
    int IncomingEdges => _discovery.IncomingSizes.Sum();

    /// <summary>
    /// A lazy stream of level vectors, each yielding its incoming vectors. CONSUMERS MUST POLL
    /// <see cref="FirstNotReached"/> AFTER THE STREAM -- the walk is only complete when the stream has run to
    /// its end, not when an item was consumed.
    /// </summary>
    public IEnumerable<(OrdinalVector Vector, OrdinalVector Entry, OrdinalVector Exit)> Slots(Func<long, bool> charge)
    {
        ArgumentNullException.ThrowIfNull(charge);
        // A base that cannot offer yields nothing and records no stop.
        if (!_discovery.Offered) { yield break; }

        var count = _discovery.BranchCount;
        // Both levels use the same partition walk; level 0 takes only the first topology and at
        // most two offerings, while level 1 walks all topologies and Incoming choices.
        for (var level = 0; level <= 1; level++)
        {
            var p = new int[count];
            // Each endpoint starts at its lowest allowed site, and NextSites then advances p like
            // an odometer.
            for (var b = 0; b < count; b++) { p[b] = Lowest(_discovery.SiteMasks[b], -1); }
            do
            {
                // Charging comes before tallying, so a refused partition is not counted in
                // Partitions.
                if (!charge(1 + p.Length)) { Stop(level, p, null); yield break; }
                Partitions++;
                // A continue inside a do-while jumps to the NextSites condition, so skipped
                // partitions still advance the walk.
                if (CrossLaneShared(p)) { ProjectionSkips++; continue; }
                // The row-width check is charged one unit per endpoint alone on site 1 or 2, which
                // are exactly the endpoints RowWidthExceeds adds width for.
                if (!charge(1 + DirectSides(p))) { Stop(level, p, null); yield break; }
                if (RowWidthExceeds(p)) { RowWidthSkips++; continue; }
                var trees = TreesOf(p);
                // t[i] is the current topology of trees[i]; the two lists stay index-aligned for
                // NextTopologies.
                var t = trees.Select(tree => MultiwayDomain.FirstTopology(tree.PlusSite, tree.Size)).ToList();
                do
                {
                    var topologies = t.Sum(x => (long)x.Count);
                    if (!charge(1 + topologies)) { Stop(level, p, t); yield break; }
                    Topologies++;
                    var vector = Vector(level, p, t);
                    var canonical = t.All(x => x.All(c => c == 0));
                    if (level == 0)
                    {
                        // Level 0 offers the vector without incoming choices, then once with all-zero entry
                        // and exit vectors.
                        IncomingChoices++;
                        yield return (vector, default, default);
                        // Without incoming edges the zero-filled pair would carry no entries, so
                        // only the bare vector is offered.
                        if (_discovery.IncomingSizes.Length == 0) { break; }
                        if (!charge(1 + 2L * IncomingEdges)) { Stop(level, p, t); yield break; }
                        IncomingChoices++;
                        yield return (vector, new(new int[IncomingEdges].ToImmutableArray()),
                            new(new int[_discovery.IncomingSizes.Length].ToImmutableArray()));
                        break;
                    }
                    // Incoming's first item is the default pair, so each level-1 vector gets at
                    // least one chance to be offered.
                    foreach (var (entry, exit, ok) in Incoming(charge))
                    {
                        // A false flag means Incoming's own charge was refused.
                        if (!ok) { Stop(level, p, t); yield break; }
                        var normal = entry.IsEmpty || (entry.Items.All(complete => complete == 0) && exit.Items.All(complete => complete == 0));
                        // An all-zero topology paired with an empty or all-zero incoming choice is
                        // tallied as a level-0 duplicate; it is charged but not yielded.
                        if (canonical && normal) { if (!charge(1)) { Stop(level, p, t); yield break; } Duplicates++; continue; }
                        IncomingChoices++;
                        yield return (vector, entry, exit);
                    }
                } while (level == 1 && NextTopologies(t, trees));
            } while (NextSites(p));
        }
    }

    void Stop(int level, int[] p, List<List<int>>? t)
    {
        // First-write: a later stop must not overwrite the first one recorded.
        FirstNotReached ??=
            "level " + N(level) + " partition (" + string.Join(",", p.Select(x => N(x))) + ")"
            + (t is null ? "" : " topology (" + string.Join(";", t.Select(x => string.Join(",", x.Select(c => N(c))))) + ")");
    }

    /// <summary>
    /// Layout is the level, then one site per endpoint, then each tree's topology in tree order;
    /// e.g. level 1, p=(0,0,2) and one topology (0,1) give (1,0,0,2,0,1). Capacity equals the final
    /// count, as MoveToImmutable requires.
    /// </summary>
    static OrdinalVector Vector(int level, int[] p, List<List<int>> t)
    {
        var b = ImmutableArray.CreateBuilder<int>(1 + p.Length + t.Sum(x => x.Count));
        b.Add(level); b.AddRange(p);
        foreach (var x in t) { b.AddRange(x); }
        return new(b.MoveToImmutable());
    }

    /// <summary>
    /// Scans sites above+1 through 2 for a set bit; above = -1 finds the first allowed site. E.g.
    /// mask 0b101 with above 0 gives 2, and with above 2 gives -1.
    /// </summary>
    static int Lowest(int mask, int above)
    {
        for (var s = above + 1; s < 3; s++) { if ((mask & (1 << s)) != 0) { return s; } }
        return -1;
    }

    /// <summary>
    /// Moves the rightmost endpoint that has a higher allowed site and resets all later endpoints
    /// to their lowest; with every mask 0b111, (0,2) becomes (1,0). Returns false after the last
    /// combination.
    /// </summary>
    bool NextSites(int[] p)
    {
        for (var b = p.Length - 1; b >= 0; b--)
        {
            var next = Lowest(_discovery.SiteMasks[b], p[b]);
            if (next >= 0)
            {
                p[b] = next;
                for (var later = b + 1; later < p.Length; later++) { p[later] = Lowest(_discovery.SiteMasks[later], -1); }
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// p is flat across branches and flat is the current branch's offset. Returns true when a
    /// cross-lane endpoint shares its site with another endpoint of the same branch; endpoints of
    /// different branches are never compared.
    /// </summary>
    bool CrossLaneShared(int[] p)
    {
        var flat = 0;
        foreach (var branch in _discovery.Branches)
        {
            for (var a = 0; a < branch.Length; a++)
            {
                for (var c = 0; c < branch.Length; c++)
                {
                    if (a != c && _discovery.CrossLane[flat + a] && p[flat + a] == p[flat + c]) { return true; }
                }
            }
            flat += branch.Length;
        }
        return false;
    }

    /// <summary>
    /// Site 0 is never counted, however many endpoints it holds.
    /// </summary>
    int DirectSides(int[] p)
    {
        var count = 0;
        var flat = 0;
        foreach (var branch in _discovery.Branches)
        {
            for (var side = 1; side < 3; side++) { if (Count(p, flat, branch.Length, side) == 1) { count++; } }
            flat += branch.Length;
        }
        return count;
    }

    static int Count(int[] p, int flat, int length, int site)
    {
        var count = 0;
        for (var i = flat; i < flat + length; i++) { if (p[i] == site) { count++; } }
        return count;
    }

    bool RowWidthExceeds(int[] p)
    {
        var frame = _adapted.Request.Map;
        var box = frame.ToPlan(_adapted.Sizes.Inner);
        var available = Add(box.MaxX, -box.MinX);
        // E.g. departure 4 gives max(12,16,14)=16, and departure 10 gives 18.
        var gap = Max(Max(Add(_departure, Dyadic.FromInteger(8)), Dyadic.FromInteger(16)), Dyadic.FromInteger(14));
        var flat = 0;
        for (var branch = 0; branch < _discovery.Decisions.Length; branch++)
        {
            var edges = _discovery.Branches[branch];
            // Each branch starts from its decision node's width and adds a label room or gap plus
            // the target node width for each endpoint alone on site 1 or 2.
            var width = frame.ToPlan(_adapted.Sizes.Nodes[_discovery.Decisions[branch]]).Width;
            for (var i = 0; i < edges.Length; i++)
            {
                var site = p[flat + i];
                if (site == 0 || Count(p, flat, edges.Length, site) != 1) { continue; }
                var edge = _adapted.Request.Edge(edges[i]);
                // Labelled edges get the room PrivateLabelCentring computes from the label width
                // with default start and end; unlabelled edges take the gap.
                var label = edge.HasLabel ? PrivateLabelCentring.Room(frame.ToPlan(_adapted.Sizes.Labels[edge.Id]).Width, default(PrivateLabelCentring.Start), default(PrivateLabelCentring.End), _departure) : gap;
                width = Add(Add(width, label), frame.ToPlan(_adapted.Sizes.Nodes[edge.To]).Width);
            }
            // Each branch is checked separately against the inner box width; branch widths are not
            // summed.
            if (width > available) { return true; }
            flat += edges.Length;
        }
        return false;
    }

    /// <summary>
    /// One tuple per branch site that holds at least two endpoints: <c>PlusSite</c> is true when that site is
    /// site 0, and <c>Size</c> is its endpoint multiplicity. A single-endpoint site places no set partition.
    /// </summary>
    List<(bool PlusSite, int Size)> TreesOf(int[] p)
    {
        // Tuples follow branch order, then site order, which fixes the order of topologies in
        // Vector and Stop.
        var result = new List<(bool, int)>();
        var flat = 0;
        foreach (var branch in _discovery.Branches)
        {
            for (var side = 0; side < 3; side++)
            {
                var size = Count(p, flat, branch.Length, side);
                if (size >= 2) { result.Add((side == 0, size)); }
            }
            flat += branch.Length;
        }
        return result;
    }

    /// <summary>
    /// The last tree changes fastest; a tree whose NextTopology fails is reset to its first
    /// topology before the tree before it advances.
    /// </summary>
    static bool NextTopologies(List<List<int>> t, List<(bool PlusSite, int Size)> trees)
    {
        for (var x = t.Count - 1; x >= 0; x--)
        {
            if (MultiwayDomain.NextTopology(t[x], trees[x].PlusSite, trees[x].Size, () => { })) { return true; }
            t[x] = MultiwayDomain.FirstTopology(trees[x].PlusSite, trees[x].Size);
        }
        return false;
    }

    /// <summary>
    /// Yields the default pair first, then, for each site assignment over incoming edges, every
    /// combination of supported entry-lane values. Exit holds one value per nonempty site within
    /// each group, group by group. A false third item follows a refused charge and ends the stream.
    /// </summary>
    IEnumerable<(OrdinalVector Entry, OrdinalVector Exit, bool Charged)> Incoming(Func<long, bool> charge)
    {
        yield return (default, default, true);
        var n = IncomingEdges;
        if (n == 0) { yield break; }
        // With laned incoming edges a single site per edge suffices; otherwise each edge may take any of the
        // three sites.
        var sitesPer = _discovery.IncomingLaned ? 1 : 3;
        // With sitesPer 1 every edge stays at site 0, so there is a single assignment.
        var sites = new int[n];
        do
        {
            if (!charge(1 + 3L * n)) { yield return (default, default, false); yield break; }
            // Build the per-site-group supported entry-lane values.
            var values = new List<int[]>();
            var edge = 0;
            var ok = true;
            foreach (var size in _discovery.IncomingSizes)
            {
                for (var site = 0; site < 3; site++)
                {
                    var count = 0;
                    for (var i = edge; i < edge + size; i++) { count += sites[i] == site ? 1 : 0; }
                    if (count == 0) { continue; }
                    var lanes = StructuralProducer.IncomingSupportedValues(site, count, _discovery.IncomingLaned);
                    // The group loop still finishes before the whole assignment is dropped.
                    if (lanes.Length == 0) { ok = false; }
                    values.Add(lanes);
                }
                edge += size;
            }
            // The continue jumps to the outer Odometer condition, so the next assignment is still
            // tried.
            if (!ok) { continue; }
            if (!charge(values.Sum(x => (long)x.Length) + 2L * values.Count)) { yield return (default, default, false); yield break; }
            // Enumerate the cross-product of per-group entry-lane choices.
            var pick = new int[values.Count];
            do
            {
                if (!charge(1 + 2L * values.Count + n)) { yield return (default, default, false); yield break; }
                var entry = new int[values.Count];
                for (var i = 0; i < values.Count; i++) { entry[i] = values[i][pick[i]]; }
                // The collection expressions copy the arrays, so later odometer steps do not alter
                // vectors already yielded.
                yield return (new([.. sites]), new([.. entry]), true);
            } while (Odometer(pick, values.Select(x => x.Length).ToArray()));
        } while (Odometer(sites, Enumerable.Repeat(sitesPer, n).ToArray()));
    }

    /// <summary>
    /// Increments the last digit below its domain and zeroes the digits after it; e.g. with domains
    /// (2,3), (0,2) becomes (1,0). After the last value it returns false and leaves v unchanged.
    /// </summary>
    static bool Odometer(int[] v, int[] domains)
    {
        for (var i = v.Length - 1; i >= 0; i--)
        {
            if (v[i] + 1 < domains[i]) { v[i]++; for (var j = i + 1; j < v.Length; j++) { v[j] = 0; } return true; }
        }
        return false;
    }

    /// <summary>
    /// An overflow becomes an ArithmeticException, which escapes Slots through RowWidthExceeds.
    /// </summary>
    static Dyadic Add(Dyadic a, Dyadic b) =>
        Dyadic.TryAdd(a, b, out var sum) ? sum : throw new ArithmeticException("a multiway bound left the Dyadic domain");

    static Dyadic Max(Dyadic a, Dyadic b) => a >= b ? a : b;
}
