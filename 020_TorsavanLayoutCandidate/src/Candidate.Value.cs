using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// One candidate drawing, the stage's value <c>Candidate&lt;C&gt;</c>: every choice the enumerator
/// varies except arrangement and separation, so scoring reads, gates check, and optimization
/// mutates one concrete value (OG-6), and each side of the cut (OG-1) sees the same carrier. The
/// domain request is embedded read-only; the choice collections are already canonically ordered
/// (OG-12), so the canonical key is a fold over exact tokens and decimals -- never a rendered
/// double (T-1) and never hash-iteration order.
/// </summary>
public sealed class Candidate : IEquatable<Candidate>
{
    /// <summary>
    /// Fields behind init-only properties: each init re-folds CanonicalKey, so the key always
    /// matches the full set of records on board.
    /// </summary>
    private PlacementChoice? _placement;
    private LanedFoldChoice? _lanedFold;
    private LaneColumnsChoice? _laneColumns;
    /// <summary>
    /// Builds a candidate through the stage, which is why every argument is read. Any contradiction
    /// -- two words for one edge, two orders of one lane at one rank, a gap listed twice -- is
    /// refused rather than merged, and the domain request travels in the same carrier.
    /// </summary>
    public static CandidateOutcome Create(
        DomainRequest request, IEnumerable<(NodeId, int)>? ranks,
        IEnumerable<(int Rank, LaneId? Lane, IReadOnlyList<NodeId> Order)>? orders,
        IEnumerable<EdgeChoice> edges, IEnumerable<TrackGap> gaps,
        IEnumerable<SeparationChoice> separations, IEnumerable<CrossingPermission> crossings,
        IEnumerable<AlignmentWindow> windows, IEnumerable<LabelChoice> labels,
        StageBudget? budget = null, Dyadic? departureLength = null,
        ConventionProfile profile = ConventionProfile.R4,
        IEnumerable<TreeChoice>? trees = null,
        IEnumerable<UsedLicence>? licences = null, LicenceBinding? binding = null,
        IEnumerable<PairChoice>? pairs = null,
        IEnumerable<RoleChoice>? roles = null, PlacementChoice? placement = null,
        IEnumerable<IncomingPartitionChoice>? incoming = null,
        IEnumerable<MultiwayPartitionChoice>? multiway = null,
        RegionPlacementChoice? regions = null,
        IEnumerable<EdgeId>? around = null)
    {
        // Without a caller budget the factory still runs through the same charging path, under an
        // unlimited budget.
        var b = budget ?? StageBudget.Unlimited();
        // Every copy and step below may throw StopException; it is caught once at the end and
        // turned into an Interrupted refusal, so the caller gets an outcome and never an
        // exception.
        try
        {
            // The phase is entered before any check, so a stop report names Factory even when the
            // request itself is refused.
            b.Enter(StagePhase.Factory);
            // Checked before anything reads the request: the terminator scan and MultiwayOf both
            // dereference it.
            if (request is null) { return CandidateOutcome.Refuse(CandidateRefusal.NullRequest, "the request is null"); }
            // A cast integer outside the enum would otherwise reach ConventionProfiles and the key
            // fold with no defined vocabulary.
            if (!Enum.IsDefined(profile))
            {
                return CandidateOutcome.Refuse(CandidateRefusal.UndefinedProfile,
                    $"the convention profile {(int)profile} is not defined");
            }
            // A terminator's rule is beyond the R4 recursion, so a profile that does not admit
            // one refuses it here, by name, and every later stage meets a carrier whose drawable
            // nodes the profile admits (BL-06).
            if (!ConventionProfiles.AdmitsTerminator(profile)
                && request.Nodes.FirstOrDefault(n => n.Kind == ShapeKind.Terminator) is { } terminator)
            {
                // Only the first terminator in node order is named; one is enough to refuse.
                return CandidateOutcome.Refuse(CandidateRefusal.UnsupportedNodeKind,
                    $"node {terminator.Id.Value} is a Terminator, admitted only under R8 and R9, not {profile}");
            }
            // An arrangement needs both halves: ranks alone or orders alone is refused, and both
            // null means no arrangement and a "no-arrangement" token in the key.
            if ((ranks is null) != (orders is null))
            {
                return CandidateOutcome.Refuse(CandidateRefusal.NullCollection,
                    "ranks and orders must both be given or both be null");
            }
            // These six are required; the later optional sources (trees, licences, pairs, roles,
            // incoming, multiway, around) default to empty when null.
            if (edges is null || gaps is null || separations is null || crossings is null
                || windows is null || labels is null)
            {
                return CandidateOutcome.Refuse(CandidateRefusal.NullCollection, "every choice collection must be non-null");
            }
            // Each source is enumerated exactly once, here, so a lazy or single-pass enumerable is
            // not re-run by the null checks and the constructor's sorts.
            var rankList = ranks is null ? null : Copy(b, ranks);
            var orderList = orders is null ? null : Copy(b, orders);
            var edgeList = Copy(b, edges);
            var gapList = Copy(b, gaps);
            var sepList = Copy(b, separations);
            var crossList = Copy(b, crossings);
            var windowList = Copy(b, windows);
            var labelList = Copy(b, labels);
            var treeList = trees is null ? [] : Copy(b, trees);
            // A concrete List rather than a collection expression, because its Count and ToArray
            // are used on every construction path below.
            var usedLicences = licences is null ? new List<UsedLicence>() : Copy(b, licences);
            // Licences are granted only against their binding, so licences with no binding are
            // refused; a binding with no licences is dropped instead (Binding is set only when
            // Count > 0).
            if (usedLicences.Count > 0 && binding is null)
            {
                return CandidateOutcome.Refuse(CandidateRefusal.NullEntry, "bend licences without their binding");
            }
            // Item1 is the node; a null one would fail later in the key fold at node.Value.
            if (rankList is not null && rankList.Any(p => p.Item1 is null))
            {
                return CandidateOutcome.Refuse(CandidateRefusal.NullEntry, "a rank names a null node");
            }
            if (orderList is not null && orderList.Any(p => p.Order is null || p.Order.Any(n => n is null)))
            {
                return CandidateOutcome.Refuse(CandidateRefusal.NullEntry, "an order holds a null node");
            }
            // The c?.X form also refuses a null choice itself. Default ImmutableArrays are refused
            // alongside nulls because enumerating a default array throws.
            if (edgeList.Any(c => c?.Edge is null || c.Word is null) || gapList.Any(c => c?.Name is null
                    || c.Order.IsDefault || c.Order.Any(q => q is null))
                || sepList.Any(c => c?.A is null || c.B is null) || crossList.Any(c => c?.A is null || c.B is null)
                || windowList.Any(c => c?.A is null || c.B is null) || labelList.Any(c => c?.Edge is null)
                || treeList.Any(c => c?.Node is null || c.Members.IsDefault || c.Members.Any(m => m is null)))
            {
                return CandidateOutcome.Refuse(CandidateRefusal.NullEntry, "a choice holds a null entry");
            }
            // Null when ranks and orders were both omitted; the earlier paired check rules out a
            // half-stated arrangement.
            var arrangement = rankList is null ? null : new Arrangement(rankList, orderList);
            // Runs after the trees and edges are copied and null-checked, because the multiway
            // rule matches tree members against edge words.
            var multiwayChoices = MultiwayOf(b, request, multiway, treeList, edgeList, out var multiwayRefusal);
            if (multiwayRefusal is not null) { return multiwayRefusal; }
            // The around list comes back sorted and duplicate-free, ready for the key.
            var aroundChoices = AroundOf(b, around, out var aroundRefusal);
            if (aroundRefusal is not null) { return aroundRefusal; }
            // Copied here, but only null-checked by the next test; the constructor stores it as
            // is.
            var partitions = incoming is null ? [] : Copy(b, incoming);
            if (partitions.Any(c => c?.Target is null || c.Arrivals.IsDefault || c.Groups.IsDefault
                || c.Arrivals.Any(a => a?.Edge is null) || c.Groups.Any(g => g?.Construction is null
                    || g.Members.IsDefault || g.Members.Any(m => m is null))))
            {
                return CandidateOutcome.Refuse(CandidateRefusal.NullEntry, "an incoming partition holds a null entry");
            }
            // With roles present the candidate is built here and pairs, placement and roles are
            // attached directly; the role-less case goes through the branch below.
            if (roles is not null)
            {
                // Copied under the budget like every other source, so a long role list can
                // interrupt the factory.
                var roleList = Copy(b, roles);
                if (roleList.Any(c => c?.Decision is null || c.Sideways.IsDefault || c.Sideways.Any(m => m is null)))
                {
                    return CandidateOutcome.Refuse(CandidateRefusal.NullEntry, "a role choice holds a null entry");
                }
                // The arrival list gates what each port names in the scorer, so a wholly
                // unstated arrival list and a present null port refuse at construction rather
                // than throwing on the first score or dereferencing inside the checker.
                if (roleList.Any(c => c.Incoming.IsDefault || c.Branches.IsDefault
                    || c.Incoming.Any(p => p?.Edge is null) || c.Branches.Any(p => p?.Edge is null)))
                {
                    // A default Incoming or Branches array would throw when the key fold reads
                    // Length for a complete record.
                    return CandidateOutcome.Refuse(CandidateRefusal.NullEntry,
                        "a role choice holds a default port list or a null port");
                }
                var pairList = pairs is null ? [] : Copy(b, pairs);
                if (pairList.Any(p => p?.First is null || p.Second is null))
                {
                    return CandidateOutcome.Refuse(CandidateRefusal.NullEntry, "a pair choice holds a null entry");
                }
                // The object initializer runs each init accessor in order, and each one re-folds
                // the key, so the last assignment leaves the key covering every record.
                return CandidateOutcome.Ok(new Candidate(request, arrangement!, edgeList, gapList, sepList, crossList,
                    windowList, labelList, departureLength ?? Convention.DepartureDefault, profile, treeList)
                {
                    Licences = ImmutableCollectionsMarshal.AsImmutableArray(usedLicences.ToArray()),
                    Binding = usedLicences.Count > 0 ? binding : null,
                    PairChoices = pairs is null ? ImmutableArray<PairChoice>.Empty : ImmutableCollectionsMarshal.AsImmutableArray(pairList.ToArray()),
                    RoleChoices = ImmutableCollectionsMarshal.AsImmutableArray(roleList.ToArray()),
                    Placement = placement,
                    IncomingPartitions = ImmutableCollectionsMarshal.AsImmutableArray(partitions.ToArray()),
                    MultiwayPartitions = multiwayChoices,
                    RegionPlacement = regions,
                    AroundRoutes = aroundChoices,
                });
            }
            // Without pairs no pair list is attached and PairChoices stays empty; with pairs,
            // Paired checks the entries before building.
            return pairs is null
                ? CandidateOutcome.Ok(new Candidate(request, arrangement!, edgeList, gapList, sepList, crossList,
                    windowList, labelList, departureLength ?? Convention.DepartureDefault, profile, treeList)
                {
                    Licences = ImmutableCollectionsMarshal.AsImmutableArray(usedLicences.ToArray()),
                    Binding = usedLicences.Count > 0 ? binding : null,
                    Placement = placement,
                    IncomingPartitions = ImmutableCollectionsMarshal.AsImmutableArray(partitions.ToArray()),
                    MultiwayPartitions = multiwayChoices,
                    RegionPlacement = regions,
                    AroundRoutes = aroundChoices,
                })
                : Paired(request, arrangement!, edgeList, gapList, sepList, crossList, windowList, labelList,
                    departureLength ?? Convention.DepartureDefault, profile, treeList, usedLicences, binding,
                    Copy(b, pairs), partitions, multiwayChoices, regions, aroundChoices, placement);
        }
        catch (StageBudget.StopException stop)
        {
            // The refusal text is the phase and the stop reason, so an interrupted factory can be
            // told apart from a refused input.
            return CandidateOutcome.Refuse(CandidateRefusal.Interrupted, $"{stop.Phase} {stop.Stop}");
        }
    }

    /// <summary>
    /// The pair-carrying and pair-less candidates share everything but the pair list, so the
    /// routed pair lanes (A4 R4.1) lower from either one rather than forking the choice model.
    /// </summary>
    private static CandidateOutcome Paired(DomainRequest request, Arrangement arrangement,
        List<EdgeChoice> e, List<TrackGap> g, List<SeparationChoice> s, List<CrossingPermission> x,
        List<AlignmentWindow> w, List<LabelChoice> l, Dyadic departure, ConventionProfile profile,
        List<TreeChoice> t, List<UsedLicence> u, LicenceBinding? binding, List<PairChoice> pc,
        List<IncomingPartitionChoice> ip, ImmutableArray<MultiwayPartitionChoice> mw,
        RegionPlacementChoice? regions, ImmutableArray<EdgeId> ar, PlacementChoice? placement)
    {
        // A null pair, or a pair with either side null, refuses before any candidate is built.
        foreach (var pair in pc)
        {
            if (pair?.First is null || pair.Second is null)
            {
                return CandidateOutcome.Refuse(CandidateRefusal.NullEntry, "a pair choice holds a null entry");
            }
        }
        // An empty pair list builds the same candidate as the pair-less path in Create, so both
        // yield equal keys.
        var candidate = pc.Count == 0
            ? new Candidate(request, arrangement, e, g, s, x, w, l, departure, profile, t)
            {
                Licences = ImmutableCollectionsMarshal.AsImmutableArray(u.ToArray()),
                Binding = u.Count > 0 ? binding : null,
                Placement = placement,
                IncomingPartitions = ImmutableCollectionsMarshal.AsImmutableArray(ip.ToArray()),
                MultiwayPartitions = mw, RegionPlacement = regions, AroundRoutes = ar,
            }
            : new Candidate(request, arrangement, e, g, s, x, w, l, departure, profile, t)
            {
                Licences = ImmutableCollectionsMarshal.AsImmutableArray(u.ToArray()),
                Binding = u.Count > 0 ? binding : null,
                PairChoices = ImmutableCollectionsMarshal.AsImmutableArray(pc.ToArray()),
                Placement = placement,
                IncomingPartitions = ImmutableCollectionsMarshal.AsImmutableArray(ip.ToArray()),
                MultiwayPartitions = mw, RegionPlacement = regions, AroundRoutes = ar,
            };
        // The pair list is attached as given; it is not sorted here, so its order enters the key
        // as the caller stated it.
        return CandidateOutcome.Ok(candidate);
    }

    /// <summary>
    /// Materialises one candidate source under the factory budget, so a source from another run or
    /// profile cannot grow the copy past the declared bound (OG-15): the stage meets its own ask.
    /// </summary>
    private static List<T> Copy<T>(StageBudget b, IEnumerable<T> source)
    {
        // Charges 2 per MoveNext attempt, including the final one that finds the end: n items cost
        // 2n + 2 units (3 items cost 8). An empty source still costs 2.
        var list = new List<T>();
        using var e = source.GetEnumerator();
        while (true)
        {
            // The charge comes before MoveNext, so an endless source is stopped by the budget
            // rather than by memory.
            b.Charge(2);
            if (!e.MoveNext()) { break; }
            list.Add(e.Current);
        }
        return list;
    }

    /// <summary>
    /// The one constructor: every choice collection is put into its canonical order (OG-12)
    /// and the canonical key is folded once the carrier is complete.
    /// </summary>
    internal Candidate(DomainRequest request, Arrangement? arrangement, IEnumerable<EdgeChoice> edges,
        IEnumerable<TrackGap> gaps, IEnumerable<SeparationChoice> separations,
        IEnumerable<CrossingPermission> crossings, IEnumerable<AlignmentWindow> windows,
        IEnumerable<LabelChoice> labels, Dyadic departureLength,
        ConventionProfile profile = ConventionProfile.R4, IEnumerable<TreeChoice>? trees = null)
    {
        // The request is stored by reference; Equals relies on that identity.
        Request = request;
        DepartureLength = departureLength;
        Profile = profile;
        Arrangement = arrangement;
        // Canonical order (OG-12) makes the key independent of the order the producer listed its
        // choices in. Edges are ordered by edge identity.
        Edges = ImmutableCollectionsMarshal.AsImmutableArray(edges.OrderBy(e => e.Edge, EdgeId.Ordinal).ToArray());
        Gaps = ImmutableCollectionsMarshal.AsImmutableArray(gaps.OrderBy(g => g.Name, StringComparer.Ordinal).ToArray());
        // Each separation is normalised before sorting, so the same pair stated either way round
        // sorts and encodes the same.
        Separations = ImmutableCollectionsMarshal.AsImmutableArray(separations.Select(s => s.Normalized())
            .OrderBy(s => s, Comparer<SeparationChoice>.Create(CompareSeparation)).ToArray());
        Crossings = ImmutableCollectionsMarshal.AsImmutableArray(crossings.Select(c => c.Normalized())
            .OrderBy(c => c, Comparer<CrossingPermission>.Create(CompareCrossing)).ToArray());
        Windows = ImmutableCollectionsMarshal.AsImmutableArray(windows.Select(w => w.Normalized())
            .OrderBy(w => w, Comparer<AlignmentWindow>.Create(CompareWindow)).ToArray());
        Labels = ImmutableCollectionsMarshal.AsImmutableArray(labels.OrderBy(l => l.Edge, EdgeId.Ordinal).ToArray());
        // Null trees mean empty, so a candidate built with no tree list equals one built with an
        // empty list.
        Trees = trees is null
            ? ImmutableArray<TreeChoice>.Empty
            : ImmutableCollectionsMarshal.AsImmutableArray(trees.OrderBy(t => t.Id, StringComparer.Ordinal).ToArray());
        // Encode reads the record fields as well; their field initializers run before this body,
        // so they are empty here, never default, and the optional sections are skipped.
        CanonicalKey = Encode();
    }

    /// <summary>The domain request this candidate draws, embedded read-only.</summary>
    public DomainRequest Request { get; }

    /// <summary>The ranks and per-rank orders, or null when no arrangement was stated.</summary>
    public Arrangement? Arrangement { get; }

    /// <summary>The route word of each edge, ordered by edge identity.</summary>
    public ImmutableArray<EdgeChoice> Edges { get; }

    /// <summary>The track gaps, ordered by name.</summary>
    public ImmutableArray<TrackGap> Gaps { get; }

    /// <summary>The normalised separations in canonical order.</summary>
    public ImmutableArray<SeparationChoice> Separations { get; }

    /// <summary>The normalised crossing permissions in canonical order.</summary>
    public ImmutableArray<CrossingPermission> Crossings { get; }

    /// <summary>The normalised alignment windows in canonical order.</summary>
    public ImmutableArray<AlignmentWindow> Windows { get; }

    /// <summary>The label placements, ordered by edge identity.</summary>
    public ImmutableArray<LabelChoice> Labels { get; }

    /// <summary>The tree choices, ordered by identifier.</summary>
    public ImmutableArray<TreeChoice> Trees { get; }

    /// <summary>
    /// f-set M (DEC-005): every A2 mutation targets this one value object, so adding bend licences
    /// keeps the carrier Ω-consumed rather than forking it into a sibling candidate type -- that
    /// fork would cross the Ω cut. The default is the empty arrangement-and-licences candidate,
    /// preserving every existing construction seam.
    /// </summary>
    private ImmutableArray<UsedLicence> _licences = ImmutableArray<UsedLicence>.Empty;

    /// <summary>The bend licences in force, the third axis of the candidate lattice (DEC-005).</summary>
    public ImmutableArray<UsedLicence> Licences
    {
        // A default value given to this init is stored as is; unlike MultiwayPartitions and
        // AroundRoutes it is not mapped to empty.
        get => _licences;
        // Setting the property recomputes the whole key, so its cost grows with the candidate's
        // size.
        init { _licences = value; CanonicalKey = Encode(); } // @coverage-exempt E-3
    }

    /// <summary>The binding separation that justified each licence, carried so the checker can grant it.</summary>
    public LicenceBinding? Binding { get; init; }

    /// <summary>The paired states under comparison, each step's state by identity (A4 R4.1); empty when the run lanes none.</summary>
    public ImmutableArray<PairChoice> PairChoices
    {
        get => _pairs;
        init { _pairs = value; CanonicalKey = Encode(); } // @coverage-exempt E-3
    }

    /// <summary>The asymmetric records (BL-12 §10.5), each keyed by the decision it answers (OG-12).</summary>
    public ImmutableArray<RoleChoice> RoleChoices
    {
        get => _roles;
        init { _roles = value; CanonicalKey = Encode(); } // @coverage-exempt E-3
    }

    /// <summary>The explicit placement record (G-04/G-05), keyed by identity: stated columns and rises.</summary>
    public PlacementChoice? Placement
    {
        get => _placement;
        init { _placement = value; CanonicalKey = Encode(); } // @coverage-exempt E-3
    }

    /// <summary>The R4.9 arrival partitions, keyed by their target (OG-12, DEC-011).</summary>
    public ImmutableArray<IncomingPartitionChoice> IncomingPartitions
    {
        get => _incoming;
        init { _incoming = value; CanonicalKey = Encode(); } // @coverage-exempt E-3
    }

    /// <summary>The folded-wire choice (A5, R5.3), absent on the unfolded and unfold-refused runs.</summary>
    public LanedFoldChoice? LanedFold
    {
        get => _lanedFold;
        init { _lanedFold = value; CanonicalKey = Encode(); } // @coverage-exempt E-3
    }

    /// <summary>
    /// A copy carrying the folded-wire record (null when the record is absent or incomplete):
    /// the same value object and key protocol as the other record axes, so scoring reads and
    /// the gates check the record from the one carrier.
    /// </summary>
    // @coverage-exempt E-2
    internal Candidate? WithLanedFold(LanedFoldChoice record)
    {
        // An absent or incomplete record gives null rather than a copy. The casts feed the already
        // ordered arrays back through the constructor, whose sorts then keep their order. Every
        // other record is carried over, so only the folded-wire record differs from this
        // candidate.
        return record is not { Complete: true } ? null : new Candidate(Request, Arrangement,
            (IEnumerable<EdgeChoice>)Edges, (IEnumerable<TrackGap>)Gaps, (IEnumerable<SeparationChoice>)Separations,
            (IEnumerable<CrossingPermission>)Crossings, (IEnumerable<AlignmentWindow>)Windows,
            (IEnumerable<LabelChoice>)Labels, DepartureLength, Profile, (IEnumerable<TreeChoice>)Trees)
        {
            Licences = _licences, Binding = Binding, PairChoices = _pairs, RoleChoices = _roles,
            Placement = _placement, IncomingPartitions = _incoming, LanedFold = record,
            LaneColumns = _laneColumns,
            MultiwayPartitions = _multiway, RegionPlacement = _regions, AroundRoutes = _around,
        };
    }

    /// <summary>The R5.7/R5.8 serpentine-laned record (§3.3, R3.D6), absent on every other run.</summary>
    public LaneColumnsChoice? LaneColumns
    {
        get => _laneColumns;
        init { _laneColumns = value; CanonicalKey = Encode(); } // @coverage-exempt E-3
    }

    /// <summary>
    /// A copy carrying the serpentine-laned record (null when the record is absent or
    /// incomplete), mirroring the folded-wire shape above.
    /// </summary>
    // @coverage-exempt E-2
    internal Candidate? WithLaneColumns(LaneColumnsChoice record)
    {
        // Same shape as WithLanedFold: every other record is kept, and only the serpentine-laned
        // record is replaced.
        return record is not { Complete: true } ? null : new Candidate(Request, Arrangement,
            (IEnumerable<EdgeChoice>)Edges, (IEnumerable<TrackGap>)Gaps, (IEnumerable<SeparationChoice>)Separations,
            (IEnumerable<CrossingPermission>)Crossings, (IEnumerable<AlignmentWindow>)Windows,
            (IEnumerable<LabelChoice>)Labels, DepartureLength, Profile, (IEnumerable<TreeChoice>)Trees)
        {
            Licences = _licences, Binding = Binding, PairChoices = _pairs, RoleChoices = _roles,
            Placement = _placement, IncomingPartitions = _incoming, LanedFold = _lanedFold,
            LaneColumns = record,
            MultiwayPartitions = _multiway, RegionPlacement = _regions, AroundRoutes = _around,
        };
    }

    /// <summary>The stated aggregation columns, empty when no sink record is in force.</summary>
    public ImmutableArray<EdgeId> SinkArrivals => _placement?.SinkArrivals ?? [];

    /// <summary>The physical spine the edge lies on, or null: one rule across scorer, checker and driver.</summary>
    public TreeChoice? TreeOf(EdgeId e)
    {
        // Trees are in identifier order, so when an edge belongs to several trees the one with the
        // smallest identifier wins.
        foreach (var tree in Trees)
        {
            foreach (var member in tree.Members)
            {
                // Returns at the first match; there is no check that an edge lies on one tree
                // only.
                if (member.Equals(e)) { return tree; }
            }
        }
        return null;
    }

    /// <summary>
    /// The leading-pair departure length (R4.3, DEC-004), carried rather than defaulted so the
    /// scorer and the gates both reach exactly the value the enumerator had; the convention
    /// default applies only when the producer stated none.
    /// </summary>
    public Dyadic DepartureLength { get; }

    /// <summary>
    /// The declared convention profile, carried so scorer, checker and driver apply the same
    /// vocabulary (R8.1/R9.1): a profile the value does not also carry could be run under a
    /// different prohibition set than the one that elaborated it.
    /// </summary>
    public ConventionProfile Profile { get; }

    /// <summary>The exact canonical key: request, arrangement, words, track order, separations, grants.</summary>
    public string CanonicalKey { get; private set; }

    /// <summary>Equality is value equality over the canonical key and the identical request.</summary>
    public bool Equals(Candidate? other) =>
        other is not null && ReferenceEquals(Request, other.Request) && string.Equals(CanonicalKey, other.CanonicalKey, StringComparison.Ordinal);

    /// <summary>Value equality against any candidate.</summary>
    public override bool Equals(object? obj) => obj is Candidate other && Equals(other);

    /// <summary>The hash of the canonical key.</summary>
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(CanonicalKey);

    /// <summary>
    /// The order is A, then B, then axis, then direction, so two separations that differ only in
    /// direction still sort apart.
    /// </summary>
    private static int CompareSeparation(SeparationChoice a, SeparationChoice b)
    {
        var cmp = a.A.CompareTo(b.A);
        if (cmp == 0) { cmp = a.B.CompareTo(b.B); }
        if (cmp == 0) { cmp = a.Axis.CompareTo(b.Axis); }
        return cmp == 0 ? a.ABeforeB.CompareTo(b.ABeforeB) : cmp;
    }

    /// <summary>
    /// Crossing permissions tie-break on B only after A, using the model's shared identity order.
    /// </summary>
    private static int CompareCrossing(CrossingPermission a, CrossingPermission b)
    {
        var cmp = ModelIdentity.Order.Compare(a.A, b.A);
        return cmp == 0 ? ModelIdentity.Order.Compare(a.B, b.B) : cmp;
    }

    /// <summary>
    /// Windows compare their node ends ordinally, then their axis.
    /// </summary>
    private static int CompareWindow(AlignmentWindow a, AlignmentWindow b)
    {
        var cmp = NodeId.Ordinal.Compare(a.A, b.A);
        if (cmp == 0) { cmp = NodeId.Ordinal.Compare(a.B, b.B); }
        return cmp == 0 ? a.Axis.CompareTo(b.Axis) : cmp;
    }

    /// <summary>
    /// A fold over length-prefixed tokens. Tok("abc") writes "3:abc;" and Num(-5) writes "-5;", so
    /// a value that holds ':' or ';' cannot run into its neighbour, and each section writes its
    /// count first so list boundaries stay unambiguous.
    /// </summary>
    private string Encode()
    {
        var sb = new StringBuilder();
        // The length is counted in UTF-16 code units, the same units the value is written in, so
        // the prefix delimits the text exactly.
        void Tok(string s) => sb.Append(Inv.S(s.Length)).Append(':').Append(s).Append(';');
        void Num(long v) => sb.Append(Inv.S(v)).Append(';');
        // Format and convention tags come first, so keys from another encoding cannot compare
        // equal to these.
        Tok("torsavan-candidate/a3");
        Tok("drawing-convention-v4.5-r4");
        if (Arrangement is null) { Tok("no-arrangement"); }
        else
        {
            Tok("ranks");
            Num(Arrangement.Ranks.Length);
            foreach (var (node, rank) in Arrangement.Ranks) { Tok(node.Value); Num(rank); }
            Tok("orders");
            Num(Arrangement.Orders.Length);
            foreach (var o in Arrangement.Orders)
            {
                Num(o.Rank);
                // The trailing flag separates an absent lane from a present one, because both
                // cases write a lane token.
                Tok(o.Lane?.Value ?? ""); Num(o.Lane is null ? 0 : 1);
                Num(o.Order.Length); foreach (var n in o.Order) { Tok(n.Value); }
            }
        }
        Tok("edges");
        Num(Edges.Length);
        // Edge endpoints and words enter the key through their own text forms; two choices whose
        // text forms match encode alike.
        foreach (var c in Edges) { Tok(c.Edge.Value); Tok(c.From.ToString()); Tok(c.To.ToString()); Tok(c.Word.Text); }
        Tok("gaps");
        Num(Gaps.Length);
        foreach (var gap in Gaps)
        {
            Tok(gap.Name); Tok(gap.TrackAxis.ToString()); Num(gap.Order.Length);
            foreach (var r in gap.Order) { Tok(r.Edge.Value); Num(r.K); }
        }
        Tok("separations");
        Num(Separations.Length);
        // Direction is written as 1 or 0, so the opposite order of the same pair changes the key.
        foreach (var s in Separations) { Tok(s.A.ToString()); Tok(s.B.ToString()); Tok(s.Axis.ToString()); Num(s.ABeforeB ? 1 : 0); }
        Tok("crossings");
        Num(Crossings.Length);
        foreach (var c in Crossings) { Tok(c.A.Edge.Value); Num(c.A.K); Tok(c.B.Edge.Value); Num(c.B.K); }
        Tok("windows");
        Num(Windows.Length);
        foreach (var wnd in Windows) { Tok(wnd.A.Value); Tok(wnd.B.Value); Tok(wnd.Axis.ToString()); }
        Tok("labels");
        Num(Labels.Length);
        // Label positions are written as exact fractions, never as rendered doubles (T-1).
        foreach (var l in Labels) { Tok(l.Edge.Value); Num(l.Carrier); Tok(l.Along.ToFractionString()); Num(l.Side); Tok(l.Across.ToFractionString()); }
        Tok("departure");
        Tok(DepartureLength.ToFractionString());
        var convention = ConventionProfiles.IdOf(Profile);
        // A profile with no convention identifier writes no convention section at all.
        if (convention is not null)
        {
            Tok("convention");
            Tok(convention);
        }
        // Each optional section is written only when it holds something, so adding a record type
        // leaves the keys of candidates without it unchanged.
        if (!Trees.IsEmpty)
        {
            Tok("trees");
            Num(Trees.Length);
            foreach (var tree in Trees)
            {
                Tok(tree.Id);
                Num(tree.Members.Length); foreach (var member in tree.Members) { Tok(member.Value); }
                if (tree.Bundle) { Tok("bundle"); }
                // An absent Straight writes a token in its place, so the tokens after it keep
                // their position.
                if (tree.Family is not null) { Tok(tree.Family); Tok(tree.Straight?.Value ?? ""); }
                if (tree.Construction is not null) { Tok(tree.Construction); }
                if (tree.Multiway) { Tok("multiway"); Tok(tree.Topology ?? ""); Tok(tree.Straight?.Value ?? ""); }
            }
        }
        if (!_licences.IsEmpty)
        {
            Tok("licences");
            Num(_licences.Length);
            foreach (var used in _licences)
            {
                Tok(used.Licence.Kind.ToString()); Tok(used.Bent.Value);
                Num(used.Licence.Branches.Length); foreach (var end in used.Licence.Branches) { Tok(end.Value); }
            }
        }
        if (!_pairs.IsEmpty)
        {
            Tok("pairs");
            Num(_pairs.Length);
            foreach (var pair in _pairs) { Tok(pair.First.Value); Num(pair.FirstNormal ? 1 : 0); Tok(pair.Second.Value); Num(pair.SecondNormal ? 1 : 0); }
        }
        if (!_roles.IsEmpty)
        {
            Tok("roles");
            Num(_roles.Length);
            foreach (var c in _roles) { Tok(c.Decision.Value); Num(c.Sideways.Length); foreach (var m in c.Sideways) { Tok(m.Value); } }
            // Complete role records add a second pass with their ports, so the same decision with
            // and without ports gives different keys.
            foreach (var c in _roles)
            {
                if (!c.Complete) { continue; }
                Tok("complete");
                Tok(c.Decision.Value);
                Num(c.Incoming.Length); foreach (var p in c.Incoming) { Tok(p.Edge.Value); Tok(p.Side.ToString()); }
                Num(c.Branches.Length); foreach (var p in c.Branches) { Tok(p.Edge.Value); Tok(p.Side.ToString()); }
            }
        }
        var placement = _placement;
        if (placement is not null)
        {
            Tok("placement");
            Num(placement.SubColumns.Length);
            foreach (var sub in placement.SubColumns)
            {
                Tok(sub.Lane.Value); Tok(sub.Creator.Value); Num(sub.Position);
                Num(sub.Members.Length); foreach (var m in sub.Members) { Tok(m.Value); }
            }
            Num(placement.SinkRows.Length);
            foreach (var row in placement.SinkRows) { Tok(row.Sink.Value); Num(row.Choice); Num(row.Row); }
            Num(placement.SinkArrivals.Length); foreach (var a in placement.SinkArrivals) { Tok(a.Value); }
            // The "laned-roles/1" rule is left out of the key, so only a rule other than that one
            // adds a token.
            if (!string.Equals(placement.Rule, "laned-roles/1", StringComparison.Ordinal)) { Tok(placement.Rule); }
        }
        if (!_incoming.IsEmpty)
        {
            Tok("incoming");
            Num(_incoming.Length);
            foreach (var c in _incoming)
            {
                Tok(c.Target.Value);
                Num(c.Arrivals.Length); foreach (var a in c.Arrivals) { Tok(a.Edge.Value); Tok(a.Site.ToString()); }
                Num(c.Groups.Length);
                foreach (var g in c.Groups)
                {
                    Tok(g.Site.ToString()); Tok(g.Construction); Num(g.Tree ? 1 : 0);
                    Num(g.Members.Length); foreach (var m in g.Members) { Tok(m.Value); }
                }
            }
        }
        var laned = _lanedFold;
        if (laned is not null)
        {
            // Section tags carry a version suffix, so a change to the record layout can be given a
            // new tag.
            Tok("laned-fold/1");
            Num(laned.Bands.Length);
            foreach (var band in laned.Bands)
            {
                Num(band.Index); Num(band.Sign); Tok(band.Form);
                Num(band.Nodes.Length); foreach (var node in band.Nodes) { Tok(node.Value); }
            }
            Num(laned.Regions.Length);
            foreach (var region in laned.Regions)
            {
                Tok(region.Lane.Value); Num(region.Band); Num(region.SubColumn);
                Num(region.Members.Length); foreach (var member in region.Members) { Tok(member.Value); }
            }
            Num(laned.Rows.Length);
            foreach (var row in laned.Rows)
            {
                Num(row.Band); Num(row.Row);
                Num(row.Members.Length); foreach (var member in row.Members) { Tok(member.Value); }
            }
            Num(laned.Turns.Length);
            foreach (var turn in laned.Turns)
            {
                Tok(turn.Edge.Value); Num(turn.FromBand); Num(turn.ToBand); Tok(turn.Shape);
            }
        }
        var columns = _laneColumns;
        if (columns is not null)
        {
            Tok("lane-serpentine/1");
            Num(columns.Columns.Length);
            foreach (var column in columns.Columns)
            {
                Tok(column.Lane.Value); Num(column.Index); Num(column.Sign);
                Num(column.Members.Length); foreach (var member in column.Members) { Tok(member.Value); }
            }
            Num(columns.Edges.Length);
            foreach (var cut in columns.Edges)
            {
                Tok(cut.Edge.Value); Tok(cut.Construction);
                // A 1 or 0 flag marks whether a corridor follows, keeping the key unambiguous when
                // the corridor is absent.
                if (cut.Corridor is { } corridor)
                {
                    Num(1); Tok(corridor.Lane.Value); Num(corridor.Column); Tok(corridor.Side);
                }
                else { Num(0); }
                Num(cut.Crossings.Length);
                foreach (var crossing in cut.Crossings)
                {
                    Tok(crossing.Lane.Value); Num(crossing.Column); Num(crossing.Gap);
                }
            }
        }
        // These three sections are written by helpers that share the same StringBuilder; they
        // append after every section above.
        if (!_multiway.IsEmpty) { EncodeMultiway(sb); }
        if (_regions is not null) { EncodeRegions(sb); }
        if (!_around.IsEmpty) { EncodeAround(sb); }
        return sb.ToString();
    }

    /// <summary>
    /// Whether a structural record is on board (R7.10).  Multiway and region choices are built by
    /// the enumerator from carrier facts and never by arbitrary construction, so they enter the
    /// key here but not the construction-time request checks below.
    /// </summary>
    public bool CarriesStructuralRecord => !_multiway.IsEmpty || _regions is not null;

    /// <summary>The multiway partition choices, keyed by decision (R7.9); empty away from multiway.</summary>
    public ImmutableArray<MultiwayPartitionChoice> MultiwayPartitions
    {
        get => _multiway;
        // A default array is stored as empty, so Encode and CarriesStructuralRecord can call
        // IsEmpty without throwing.
        init { _multiway = value.IsDefault ? [] : value; CanonicalKey = Encode(); } // @coverage-exempt E-3
    }

    /// <summary>
    /// These fields start empty, not default, because Encode runs in the constructor before any
    /// init accessor sets them.
    /// </summary>
    private ImmutableArray<MultiwayPartitionChoice> _multiway = [];
    private ImmutableArray<PairChoice> _pairs = [];
    private ImmutableArray<RoleChoice> _roles = [];
    private ImmutableArray<IncomingPartitionChoice> _incoming = [];

    private static ImmutableArray<MultiwayPartitionChoice> MultiwayOf(StageBudget b, DomainRequest request,
        IEnumerable<MultiwayPartitionChoice>? source, List<TreeChoice> trees, List<EdgeChoice> edges,
        out CandidateOutcome? refusal)
    {
        // Success leaves refusal null; any refusal returns an empty array alongside it, and the
        // caller checks only refusal.
        refusal = null;
        // A multiway tree must agree with its own words: the site is the Fit-plan
        // embedding of the word (BL-05) and the through member is the word's single
        // segment (BL-14), else no admitted rule could have drawn it.  The factory is
        // the one construction path, so the arbitrary surface holds every candidate to
        // this rule (R7.10); the stage's own choices satisfy it by construction.
        foreach (var tree in trees)
        {
            // The != true test also skips a null tree entry.
            if (tree?.Multiway != true) { continue; }
            b.Step();
            EdgeId? through = null;
            foreach (var member in tree.Members)
            {
                foreach (var edge in edges)
                {
                    // If several members have single-segment words, the last one found is taken as
                    // the through member.
                    if (edge is not null && edge.Edge.Equals(member) && edge.Word is { Segments: 1 }) { through = member; }
                }
            }
            var sideResult = PlaceMap.ToPlan(request.Map, tree.Place);
            // A place that does not map to a plan side counts as not South.
            var expectedSpine = sideResult.TryGetValue(out var planSide) && planSide == Side.Bottom;
            // Both must agree: the stated Straight must equal the derived through member (both
            // null also agree), and the topology must be "bus" when the place maps to South and
            // "spine" otherwise.
            if (Equals(through, tree.Straight)
                && string.Equals(tree.Topology, expectedSpine ? "bus" : "spine", StringComparison.Ordinal))
            {
                continue;
            }
            refusal = CandidateOutcome.Refuse(CandidateRefusal.ContradictoryChoice,
                $"multiway tree {tree.Id} states its through member or its topology unlike its words and its place");
            // Refuses at the first tree that disagrees; the trees after it are not checked.
            return [];
        }
        if (source is null) { return []; }
        var list = Copy(b, source);
        // One multiway partition per decision; a second partition for the same decision is a
        // contradiction.
        var seen = new HashSet<NodeId>();
        foreach (var c in list)
        {
            if (c?.Decision is null || c.Branches.IsDefault || c.Sites.IsDefault || c.Branches.Any(x => x?.Edge is null)
                || c.Sites.Any(x => x is null || x.Members.IsDefault || x.Members.Any(m => m is null)))
            {
                refusal = CandidateOutcome.Refuse(CandidateRefusal.NullEntry, "a multiway partition holds a null entry");
                return [];
            }
            // Only the first contradiction found in a partition is reported; the later checks
            // still run but leave broken unchanged.
            string? broken = null;
            if (!seen.Add(c.Decision)) { broken = "states the decision twice"; }
            var branchSite = new Dictionary<EdgeId, PhysicalPlace>();
            foreach (var branch in c.Branches)
            {
                b.Step();
                // TryAdd keeps the first site for a repeated branch, and the repeat is reported.
                if (!branchSite.TryAdd(branch.Edge, branch.Site) && broken is null)
                { broken = $"lists the branch {branch.Edge.Value} twice"; }
            }
            var sites = new HashSet<PhysicalPlace>();
            var placed = 0;
            foreach (var site in c.Sites)
            {
                b.Step();
                if (!sites.Add(site.Site) && broken is null) { broken = $"states the site {site.Site} twice"; }
                foreach (var member in site.Members)
                {
                    placed++;
                    // A site member must be a listed branch whose own entry names this same site.
                    if (!branchSite.TryGetValue(member, out var at) || at != site.Site)
                    {
                        if (broken is null) { broken = $"states {member.Value} at {site.Site} unlike its branch entry"; }
                    }
                }
                // A site flagged as a tree needs a multiway tree at the same decision and place
                // with exactly its members, counted by length and checked by containment.
                if (site.Tree && !trees.Any(t => t is not null && t.Multiway && t.Node.Equals(c.Decision)
                        && t.Place == site.Site && t.Members.Length == site.Members.Length
                        && t.Members.All(site.Members.Contains)) && broken is null)
                {
                    broken = $"states a tree at {site.Site} that no multiway tree of exactly its members draws";
                }
            }
            // Placed members are counted with repeats, so every branch must be placed exactly
            // once: 3 branches with 4 placed members is refused, and so is 3 with 2.
            if (placed != branchSite.Count && broken is null) { broken = $"places {Inv.S(placed)} site member(s) for {Inv.S(branchSite.Count)} branch(es)"; }
            if (broken is not null)
            {
                refusal = CandidateOutcome.Refuse(CandidateRefusal.ContradictoryChoice,
                    $"the multiway partition of {c.Decision.Value} {broken}");
                return [];
            }
        }
        // Kept in the caller's order; unlike around routes, the partitions are not sorted here.
        return ImmutableCollectionsMarshal.AsImmutableArray(list.ToArray());
    }

    /// <summary>The region placement choices, keyed by identity (R7.17); empty away from multiway.</summary>
    public RegionPlacementChoice? RegionPlacement
    {
        get => _regions;
        init { _regions = value; CanonicalKey = Encode(); } // @coverage-exempt E-3
    }

    private RegionPlacementChoice? _regions;

    private void EncodeRegions(StringBuilder w)
    {
        // Called only when _regions is not null (see Encode).
        var p = _regions!;
        w.Append("regions;").Append(Inv.S(p.Regions.Length)).Append(';');
        foreach (var region in p.Regions)
        {
            // An absent entry or root merge is written as "-".
            w.Append(region.Id).Append(';').Append(region.Entry?.Value ?? "-").Append(';')
                .Append(region.RootMerge?.Value ?? "-").Append(';').Append(Inv.S(region.Members.Length)).Append(';');
            foreach (var n in region.Members) { w.Append(Inv.S(n.Value.Length)).Append(':').Append(n.Value).Append(';'); }
        }
        w.Append(Inv.S(p.Columns.Length)).Append(';');
        foreach (var c in p.Columns)
        {
            w.Append(c.Region).Append(';').Append(Inv.S(c.Index)).Append(';').Append(Inv.S(c.Nodes.Length)).Append(';');
            foreach (var n in c.Nodes) { w.Append(Inv.S(n.Value.Length)).Append(':').Append(n.Value).Append(';'); }
        }
    }

    /// <summary>The around routes, a sorted identity set (R7.21); empty away from around.</summary>
    public ImmutableArray<EdgeId> AroundRoutes
    {
        get => _around;
        init { _around = value.IsDefault ? [] : value; CanonicalKey = Encode(); } // @coverage-exempt E-3
    }

    private ImmutableArray<EdgeId> _around = [];

    private static ImmutableArray<EdgeId> AroundOf(StageBudget b, IEnumerable<EdgeId>? around, out CandidateOutcome? refusal)
    {
        refusal = null;
        if (around is null) { return []; }
        var list = Copy(b, around);
        foreach (var e in list)
        {
            if (e is null)
            {
                refusal = CandidateOutcome.Refuse(CandidateRefusal.NullEntry, "an around route is null");
                return [];
            }
        }
        // Sorting first puts duplicates next to each other, so one pass over neighbours finds
        // them, and the key sees one order however the caller listed the routes.
        list.Sort(EdgeId.Ordinal);
        for (var i = 1; i < list.Count; i++)
        {
            // A repeat is refused rather than merged, like the other contradictions.
            if (list[i].Equals(list[i - 1]))
            {
                refusal = CandidateOutcome.Refuse(CandidateRefusal.ContradictoryChoice,
                    $"the around route {list[i].Value} is listed twice");
                return [];
            }
        }
        return ImmutableCollectionsMarshal.AsImmutableArray(list.ToArray());
    }

    private void EncodeAround(StringBuilder w)
    {
        w.Append("around;").Append(Inv.S(_around.Length)).Append(';');
        foreach (var e in _around) { w.Append(Inv.S(e.Value.Length)).Append(':').Append(e.Value).Append(';'); }
    }

    private void EncodeMultiway(StringBuilder w)
    {
        // The same length-prefixed token format as Encode, so this section folds into the one key
        // on the same terms.
        void Tok(string s) => w.Append(Inv.S(s.Length)).Append(':').Append(s).Append(';');
        void Num(long v) => w.Append(Inv.S(v)).Append(';');
        Tok("multiway");
        Num(_multiway.Length);
        foreach (var c in _multiway)
        {
            Tok(c.Decision.Value); Num(c.Branches.Length);
            foreach (var b in c.Branches) { Tok(b.Edge.Value); Tok(b.Site.ToString()); }
            Num(c.Sites.Length);
            foreach (var s in c.Sites)
            {
                Tok(s.Site.ToString()); Num(s.Tree ? 1 : 0); Num(s.Members.Length);
                foreach (var m in s.Members) { Tok(m.Value); }
            }
        }
    }
}
