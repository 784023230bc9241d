using System.Collections.Immutable;
using System.Numerics;

// Phase 3/7 tail (proofs/CANDIDATE_FAMILY.md): which incoming and forked
// offers a grown family contributes, whether it is lane-split, and the
// caller's fork/placement counters.
namespace Torsavan.Layout.Candidate;

/// <summary>
/// Start is the first slot this family occupies. Names contributes one slot per entry, counted in
/// End and ForkStart.
/// </summary>
public sealed record NewFamilyOffers(int Start, List<(int Edge, string Target)> Names,
    List<(string Fork, string SideHash, int Extra)> Held)
{
    /// <summary>
    /// End is one past the last slot: names, then placements, then one slot for the role counts
    /// when there are any, then one slot shared by fork roots and incoming targets when either is
    /// non-empty. With Start 10, three names, two placements, roles present and no forks or
    /// targets, End is 16.
    /// </summary>
    public int End => Start + Names.Count + Placements
                      + (RoleCounts.IsEmpty ? 0 : 1) + (ForkRoots.Count == 0 && IncomingTargets.Count == 0 ? 0 : 1);
    public IReadOnlyList<string> ForkRoots { get; init; } = [];
    public IReadOnlyList<string> IncomingTargets { get; init; } = [];
    public IReadOnlyList<int> IncomingSizes { get; init; } = [];
    public bool IncomingLaned { get; init; }
    public IncomingChoiceCount IncomingCounts { get; init; }
    public BigInteger IncomingJoint { get; init; }
    public IReadOnlyList<string> ForkOverCapacity { get; init; } = [];
    public ImmutableArray<bool> ProofCovered { get; init; } = ImmutableArray<bool>.Empty;
    public int IncomingEdges { get; init; }
    public string IncomingUnsupported { get; init; } = null!;
    /// <summary>
    /// ForkStart is End without the trailing fork/incoming slot, so these two formulas must change
    /// together. Placement slot k sits at ForkStart + k.
    /// </summary>
    public int ForkStart => Start + Names.Count + Placements + (RoleCounts.IsEmpty ? 0 : 1);
    public string ForkUnsupported { get; init; } = null!;
    /// <summary>The roles (label orbits) the grown family's forks instantiate, with
    /// multiplicity, in a fixed order; the fork roles take the slots right after the
    /// incoming roles. Meaningful iff <see cref="RoleSinks"/> is non-null.</summary>
    public ImmutableArray<int> RoleCounts { get; init; } = ImmutableArray<int>.Empty;
    /// <summary>
    /// Left null by default. Callers must set it before use.
    /// </summary>
    public Func<OrdinalVector, string> RoleName { get; init; } = null!;
    /// <summary>The roles' packed noses (the shape's seal code).</summary>
    public BigInteger? RoleVectors { get; init; }
    /// <summary>Every fork's exact nose, one per fork (the shape's hashed seal), alongside the roles.</summary>
    public BigInteger? ForkVectors { get; init; }
    /// <summary>The roles' exact-noned neighbours, or null unless the streaming slot count is
    /// proven for every role: each role's stored sink with its shared seal at side lane -1,
    /// every other seal lane too - which is every lane only when the family is unsplit (§6.2
    /// and its splits extension).</summary>
    public IReadOnlyList<string>? RoleSinks { get; init; } = [];
    public string? RoleReport { get; init; }
    /// <summary>Extraction placements counted into this shape's width (the placements of §13.1).</summary>
    public int Placements { get; init; }
    /// <summary>Canonical hash per placement id (<see cref="StructuralProducer.PlacementName"/>),
    /// its slot being <see cref="ForkStart"/> + the 0-based index; null unless the placements'
    /// incoming-only hash-agreement is proven.</summary>
    public Func<long, string> PlacementName { get; init; } = null!;
    /// <summary>The exact-node-keyed neighbours per placement, with the shared seal at the
    /// placement's own closed lane only; null unless the exact hash is a per-placement
    /// invariant - the streaming joint count is proven and orbit-constant (§6.2 and its
    /// placement extension; the incoming-only floor P = hashes * max(roles, Q) stays).</summary>
    public IReadOnlyList<string>? PlacementSinks { get; init; } = [];
    /// <summary>
    /// Sums the Extra of every held entry. An empty list gives 0, and the sum throws on int
    /// overflow because it is checked.
    /// </summary>
    public int HeldOffers => Held.Sum(h => h.Extra);
}
