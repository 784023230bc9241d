namespace Torsavan.Layout.Candidate;

/// <summary>A batch claim-count screen for the two-role multi-offer region search: the
/// exact result of granting each edge's 0/1/.../cap-1 and packed-role decision claims with
/// position 0's decision last (0 = off). A decision claims both lanes of its edge's
/// orbit-constant role vector at its cut ends, stepped off toward that side's shape; an
/// own-edge end drops from the predicate, and only the roles no end reaches screen both
/// decisions at its own orbit-constant unordered multiset - any collision drops that whole
/// end's group for the candidate. A "no region side" verdict is exactly "this end's
/// resolved noses, plus their shared seals on the shape's two sides, are already covered"
/// with exact-node noses; closedness is the end count being a shipped pin's (§5.1). Covered
/// is monotone over the running claims (the facts only grow), so the verdict is position
/// order's first sealing claim's position, else -1. <see cref="WithSplit"/> relabels the
/// claim events for the multiset extension: every role after the earliest split one claims
/// its own pair of lane-fixed classes.</summary>
public sealed class RegionSideScreen
{
    private readonly int[] _sources;   // the held noses at the end, by code
    private readonly int[] _headers;   // the lane placements, over the seal pack
    private readonly int[] _cross;     // of those, the off-lane ones
    private readonly int[] _any;       // of those, the own-lane ones (headers minus cross)
    private readonly int[][][] _claims; // position -> value -> the code * 2 + cross packs it claims
    private readonly int[] _addCross, _addAny, _stamp;
    private int _generation;

    internal RegionSideScreen(int[] sources, int[] headers, int[] cross, int[] any,
        int[][][] claims, bool closed)
        => (_sources, _headers, _cross, _any, _claims, _addCross, _addAny, _stamp, Closed)
           = (sources, headers, cross, any, claims,
              new int[sources.Length], new int[sources.Length], new int[sources.Length], closed);

    /// <summary>Whether the end count is a shipped pin's count.</summary>
    public bool Closed { get; }

    /// <summary>The wired position count (§4.1); read-only over the already-wired screen.</summary>
    public int Positions => _claims.Length;

    /// <summary>The first position whose cumulative decisions make some end's screen
    /// sealed; -1 when none does - the criterion's "no region side". Null when the
    /// budget cannot cover it (never from the direct criterion's effect lane; the plan
    /// extends the budget and the same monotone screen completes).</summary>
    public int? Screen(ReadOnlySpan<int> values, StageBudget b)
    {
        ArgumentNullException.ThrowIfNull(b);
        try
        {
            // A new generation marks every stamped end as stale, so the per-end counters need no
            // clearing between calls. They reset lazily on first touch.
            _generation++;
            for (var i = 0; i < values.Length && i < _claims.Length; i++)
            {
                b.Step();
                // The value indexes the position's row directly, so it must lie in 0 to the row
                // length minus 1, or the index throws.
                foreach (var pre in _claims[i][values[i]])
                {
                    b.Step();
                    // Each packed claim is the end code times 2 plus a cross bit. For example, 7
                    // gives end 3 with cross set.
                    var e = pre >> 1;
                    if (_stamp[e] != _generation)
                    {
                        _stamp[e] = _generation;
                        _addCross[e] = 0;
                        _addAny[e] = 0;
                    }
                    // Every claim adds to the any count, and only cross claims also add to the
                    // cross count.
                    _addAny[e]++;
                    if ((pre & 1) == 1) _addCross[e]++;
                    // Counts only grow within one call, so the first position where Short holds is
                    // the answer. Later positions cannot undo it.
                    if (Short(_sources[e], _headers[e], _cross[e] + _addCross[e], _any[e] + _addAny[e]))
                        return i;
                }
            }
            // Only positions covered by both the values and the wired claims are examined. Extra
            // values are ignored.
            return -1; // no end sealed any position's cumulative decisions
        }
        catch (StageBudget.StopException)
        {
            return null;
        }
    }

    /// <summary>Whether an end lacks the full two sides (the criterion's binding end, §4.1):
    /// its held nose with one lane claimed off plus one per output role - every role when
    /// unsplit, else only the roles up to the split (a low decision is "id", identifier
    /// headers only on the incoming side) - outnumbers the output lanes two - its own
    /// noses plus the one shared seal's two headers.</summary>
    internal static bool Short(int sources, int headers, int cross, int any)
        => sources + headers > 0 && (sources > 2 - cross || sources + headers > 3 - any);

    /// <summary>A compiled copy relabelled for the multiset extension: the roles at
    /// <c>firstRole + k</c> get value <c>decisions[k]</c>, an invariant lane-off claim plus
    /// the identifier one - contradictory only under a colliding decision vector.</summary>
    internal RegionSideScreen WithSplit(int firstRole, int[] decisions, StageBudget b)
    {
        // Rows before firstRole are shared with this screen, not copied, so both screens alias the
        // same arrays.
        var claims = new int[_claims.Length][][];
        for (var p = 0; p < _claims.Length; p++)
        {
            b.Step();
            if (p < firstRole)
            {
                claims[p] = _claims[p];
                continue;
            }
            // Each row at or after firstRole gains two extra values, and each extra value claims
            // the cross pack of decisions[p - firstRole].
            var row = new int[_claims[p].Length + 2][];
            for (var k = 0; k < row.Length; k++)
            {
                b.Step();
                row[k] = k < _claims[p].Length
                    ? _claims[p][k]
                    : [decisions[p - firstRole] << 1 | 1];
            }
            claims[p] = row;
        }
        // The per-call scratch arrays are not passed on. The constructor allocates fresh ones, so
        // the two screens can run independently.
        return new RegionSideScreen(_sources, _headers, _cross, _any, claims, Closed);
    }
}

/// <summary>The grown candidate's compiled two-ends criterion: the coverage screen
/// compiled once at the family's seal nose (§6.2; §6.3's starter classes fixed across
/// every cut end, and the criterion identical per source), over whichever decision set
/// the caller screens.</summary>
public sealed class RegionSplitTable
{
    internal RegionSplitTable(int firstRole, int roles,
        System.Collections.Immutable.ImmutableArray<(int Lo, int Hi, int Pos, int Lane)> clashes,
        RegionSideScreen sides)
        => (FirstRole, Roles, Clashes, Sides) = (firstRole, roles, clashes, sides);

    /// <summary>Roles before it keep both lanes as named classes in every end; the ranges
    /// from it on are that role's decision slots (the canonical alphabet exhausted but for
    /// the one node that reads both ranges as its steps off and drops out - the point of
    /// splitting).</summary>
    public int FirstRole { get; }

    /// <summary>The split's roles - each pays two ranges from its end.</summary>
    public int Roles { get; }

    /// <summary>The unordered pairs claiming the same lane off the same end at the same role
    /// position but the two distinct start vectors - impossible decision-vector pairs, with an
    /// explicit 1-based start position.</summary>
    public System.Collections.Immutable.ImmutableArray<(int Lo, int Hi, int Pos, int Lane)> Clashes { get; }

    /// <summary>The pair recipe's two sides' compiled side screen; the screen receives each
    /// candidate's ordered anchors at the probed places.</summary>
    public RegionSideScreen Sides { get; }
}

/// <summary>One end's two-edge criterion over both places' orbit-constant decisions
/// (proofs/CANDIDATE_FAMILY.md §6.2-6.3): whether the end's pair of held noses - one of
/// them its own edge's (§6.1) - with at most one matching strict positive header
/// placement each, leaves one of the six lane-headers busy, which - every property being
/// orbit-constant - is the end's every candidate. The end's held noses and the two sides'
/// physical noses exist already, so this is pure data: the end is covered iff one of those
/// seven exact facts (each held as a bit by the caller's per-offer screen) is held now or
/// earlier in its group's run. Closedness is not a condition: the placement facts add
/// noses to the fixed pair, which only covers more. The group owner runs the screen
/// in order and prunes at the first verdict - 0/1/.../k-1 (proofs/CANDIDATE_FAMILY.md §6.3
/// and the compile order) - and only the group-complete optima's (𝒱, 𝒮) side the owner's
/// count band; the §5.3 pair claim is this screen's rejection side.
/// Compared to the general BFS, an offer state is never stored, a group's end never
/// expanded, and an edge's own vertex expanded at most once (its cohort's run-0 one).</summary>
public sealed class RegionPairScreen
{
    private readonly bool[] _held;
    private readonly int[][][] _claims; // position -> value -> the role codes it grants
    private readonly int[] _ends;       // code * 2 + lane per held nose
    /// <summary>
    /// A code counts as held for this call when its stamp equals the current generation, so no
    /// clearing is needed between calls.
    /// </summary>
    private readonly int[] _stamp;
    private int _generation;
    internal RegionPairScreen(bool[] held, int[][][] claims, int[] ends)
        => (_held, _claims, _ends, _stamp) = (held, claims, ends, new int[held.Length]);

    /// <summary>Whether the wider pair criterion leaves an open end: every held nose's two
    /// sides are covered by the final facts alone - no expansion. Only correct for a count
    /// that has run its claim order to the end.</summary>
    public bool Closed { get; private set; }

    /// <summary>The wired position count (§4.1).</summary>
    public int Positions => _claims.Length;

    internal RegionPairScreen Seal(StageBudget b)
    {
        // The bump invalidates all stamps, so Seal checks only the permanently held codes.
        _generation++;
        for (var e = 0; e < _ends.Length; e += 2)
        {
            b.Step();
            // The OR keeps Closed true once any end pair passes. Repeated Seal calls can never
            // reset it.
            Closed |= NoSide(_ends[e], _ends[e + 1]);
        }
        return this;
    }

    /// <summary>The first position whose cumulative decisions leave some held pair's two
    /// sides not jointly covered; -1 when none does - the criterion invoked. Null when the
    /// budget cannot cover it (never from the direct criterion's own lane; the plan extends
    /// the budget and the same monotone screen completes).</summary>
    public int? Screen(ReadOnlySpan<int> values, StageBudget b)
    {
        ArgumentNullException.ThrowIfNull(b);
        try
        {
            _generation++;
            for (var i = 0; i < values.Length && i < _claims.Length; i++)
            {
                b.Step();
                // Values outside the row range are skipped, not rejected, unlike
                // RegionSideScreen.Screen.
                if (values[i] >= 0 && values[i] < _claims[i].Length)
                {
                    var row = _claims[i][values[i]];
                    // An empty row adds no facts, so the end check it would trigger is skipped.
                    if (row.Length == 0) continue;
                    foreach (var code in row)
                    {
                        b.Step();
                        _stamp[code] = _generation;
                    }
                    // Held only grows during the run, so the first position where a pair becomes
                    // covered is returned. _ends is read in pairs, so its length must be even.
                    for (var e = 0; e < _ends.Length; e += 2)
                    {
                        b.Step();
                        if (NoSide(_ends[e], _ends[e + 1])) return i;
                    }
                }
            }
            return -1;
        }
        catch (StageBudget.StopException)
        {
            return null;
        }
    }

    /// <summary>Whether a code is held already or earlier in the current count (the run
    /// order: earlier groups' nasty ends expanded in full, the region order's earlier
    /// decision vectors in full) - the arm exactness's "held in this count so far".</summary>
    private bool Held(int code) => _held[code] || _stamp[code] == _generation;

    /// <summary>
    /// An end pair is covered when, on each of the two sides, either u's place is held or both h's
    /// place and h's shared place are held.
    /// </summary>
    private bool NoSide(int u, int h)
    {
        // The shared place of h does not depend on the side, so it is computed once for both
        // sides.
        var place2 = Torsavan.Layout.Candidate.StructuralProducer.PairPlace(h, PairFace.Above);
        foreach (var side in Sides)
        {
            if (Held(Torsavan.Layout.Candidate.StructuralProducer.PairPlace(u, side))) continue;
            if (Held(Torsavan.Layout.Candidate.StructuralProducer.PairPlace(h, side)) && Held(place2)) continue;
            return false;
        }
        return true;
    }

    private static readonly PairFace[] Sides =
        [PairFace.Upstream, PairFace.Downstream];
}
