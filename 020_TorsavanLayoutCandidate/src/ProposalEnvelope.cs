using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// <para>
/// Everything a checker needs to certify one candidate, bound together (blueprint-0289 §True),
/// and nothing a proposer could set afterwards. Reading is the only way out of it; every
/// optimiser that follows may read it and may not reach past it for a geometry, a target or a
/// size.
/// </para>
/// </summary>
/// <remarks>
/// Proposal input only (chapter 27 §Operational limits); not published. The member set is one
/// the candidate hashes commit to (chapter 22 §Family `candidate`) — adding one is a new
/// version, not an editorial change. The routes are not a member: they are part of the
/// candidate's own canonical key, so a drawing and an envelope cannot drift apart without the
/// key changing (chapter 19 §Family `candidate`).
/// </remarks>
public sealed class ProposalEnvelope {
    private ProposalEnvelope(ProposalFamily family, Candidate candidate, FoldPlan plan, ImmutableArray<ControlRestriction> controls, AdmittedSizes sizes, string policy, ImmutableArray<ReturnEvidence> returns, ImmutableArray<EdgeCommitment> commitments, HardInputs hard, ImmutableArray<MetricRestriction> restrictions, string checker, string objective) {
        Checker = checker;
        Objective = objective;
        Family = family;
        Candidate = candidate;
        FoldPlan = plan;
        Controls = controls;
        Sizes = sizes;
        Policy = policy;
        Returns = returns;
        Commitments = commitments;
        HardInputs = hard;
        Restrictions = restrictions;
        // Computed last because Encode reads every property set above; calling it earlier would
        // read unset members and either throw or write a different key.
        CanonicalKey = Encode();
    }

    /// <summary>The proposal set this candidate belongs to.</summary>
    public ProposalFamily Family { get; }

    /// <summary>
    /// <para>
    /// The budget checker that certifies it (chapter 22 §Family `candidate`): which obstacles a
    /// candidate may not cross, what an end may meet. It is bound here and hashed with the
    /// envelope, because two checkers can accept different drawings of one pair of candidates
    /// and a drawing is what the document is (blueprint-0291 §8).
    /// </para>
    /// </summary>
    public string Checker { get; }

    /// <summary>
    /// <para>
    /// The optimiser's objective, which fixes what it reports as max/mean/total. Bound for the
    /// same reason the checker is (chapter 22 §Family `candidate`):
    /// <c>route-length/1</c> and <c>line-length/1</c> are not interchangeable, because the
    /// numbers a document prints depend on which one ran — two runs of one scene under different
    /// objectives are two documents, and both hash under the version tag they ran under
    /// (blueprint-0292 §7).
    /// </para>
    /// </summary>
    public string Objective { get; }

    /// <summary>The candidate the size merge produced and the certificate check passed.</summary>
    public Candidate Candidate { get; }

    /// <summary>
    /// <para>
    /// The structural fold this candidate was built from, when it was built from one and
    /// <c>null</c> when the reproduction is still the fallback (blueprint-0294 §M-1, chapter 22
    /// §Family `candidate`). Bound here, inside the <c>candidate</c> family's record, because a
    /// band shift is why a candidate's link loses its place in the registry (chapter 18 §1) and
    /// two plans with the same bands are not the same candidate — which is why a claim records
    /// bands, not shifts (blueprint-0293 §3).
    /// </para>
    /// </summary>
    public FoldPlan FoldPlan { get; }

    /// <summary>
    /// <para>
    /// The control restrictions the packed constructor is bound carrying (blueprint-0285 §4,
    /// ratified): each is a closed <c>âˆ’0x/0y/0w</c> for an unfixed control on some line, carried by
    /// its node and axis rather than by a parent edge and a direction word. A control on a line
    /// that is not <c>restriction</c> is a reference line and carries none.
    /// </para>
    /// </summary>
    public ImmutableArray<ControlRestriction> Controls { get; }

    /// <summary>
    /// <para>
    /// The sizes the packed constructor is permitted to use — the admitted product, nothing
    /// measured by a worker (chapter 27 §Operational limits, blueprint-0283 §Out of scope). The
    /// certificate decides serialisation; this decides the geometry, so without it bound to the
    /// candidate its size merge repeats and its reading is open.
    /// </para>
    /// </summary>
    public AdmittedSizes Sizes { get; }

    /// <summary>
    /// The warm-start context this envelope was admitted under (blueprint-0285
    /// §`context_identity`).
    /// </summary>
    public string ContextIdentity => Sizes.ContextIdentity;

    /// <summary>
    /// <para>
    /// The packed constructor's policy (blueprint-0285 §Policy): the terms and their numeric
    /// values exactly as the grammar writes them, or <c>phase-zero-default</c> when the inputs
    /// drew no corner and no term was in force. Bound here and hashed with the envelope, so one
    /// reading cannot be reproduced under two policies — defaults would mask provenance drift
    /// (chapter 24 §False reasons).
    /// </para>
    /// </summary>
    public string Policy { get; }

    /// <summary>
    /// <para>
    /// The restriction return evidence the constructor is bound carrying (blueprint-0288 §4,
    /// chapter 15 §Route family, ratified): one per admitted group, naming an edge, the header the
    /// evidence came from, and which scope proved the width — the metrics re-derive each fact from
    /// this record and its own header, so the optimiser and the budget look up one identity
    /// (chapter 17 §Restriction return and the header budget).
    /// </para>
    /// </summary>
    public ImmutableArray<ReturnEvidence> Returns { get; }

    /// <summary>
    /// <para>
    /// The commitments the packed engine keeps declared (blueprint-0283 §Relocation policy):
    /// every elision and straight through, each record replacing what it hid by a node the engine
    /// routes as its own, so the metrics measure the drawing — a committed end is drawn at the
    /// whole label box, with the stub coming from the instance next door (chapter 17 §The
    /// commitment policy: Detour costs).
    /// </para>
    /// </summary>
    public ImmutableArray<EdgeCommitment> Commitments { get; }

    /// <summary>
    /// The hard placement and shape inputs the envelope is bound to — pins, obstacles, text
    /// boxes, font floor (blueprint-0293 §5). The packed reproduction reads them; the comb
    /// constructor reads what concerns it; every restriction loop reads the same box, because a
    /// control the envelope names is the only thing a proposer may move (chapter 27 §Operational
    /// limits).
    /// </summary>
    public HardInputs HardInputs { get; }

    /// <summary>
    /// The constraints and matches the proposals were bound carrying (blueprint-0293 §5). A
    /// checker warrants from them, a shaper fits under them, and both read one bound reading
    /// instead of two fact lists retyped in a constructor call. Canonically ordered, so two
    /// envelopes over the same facts write the same bytes (chapter 17 §4 key, chapter 21).
    /// </summary>
    public ImmutableArray<MetricRestriction> Restrictions { get; }

    /// <summary>
    /// <para>
    /// The length-delimited key the serialiser canonicalises and every metric hash is taken over
    /// (blueprint-0285 §5, chapter 17 §4 key): the proposal family, version and policy
    /// discriminators, then each constituent by value (chapter 19 §Family `candidate`). Two
    /// envelopes are the same drawing only when these bytes are.
    /// </para>
    /// <para>
    /// One observer may ask it, chapter 21 §metric_hashes and nothing else: the metrics paper
    /// names every pair of candidates it compares by the hash of exactly these bytes
    /// (blueprint-0296 §2), so that paper is a constituent of the key — drop a row of it and this
    /// string changes. Pinned in the first domain by
    /// <c>ProposalEnvelopeTest.Key_restricted_to_chapter_21_quantities_is_byte_pinned</c>; the
    /// other quantities there are unset on purpose, because a full key hashes one lane's own
    /// length and naming the whole thing would pin a number the runner round then moves.
    /// </para>
    /// </summary>
    public string CanonicalKey { get; }

    /// <summary>The commitment record for an edge, or <c>null</c> when the candidate keeps it.</summary>
    public EdgeCommitment CommitmentOf(EdgeId e) => Commitments.FirstOrDefault(c => c.Edge.Equals(e));

    /// <summary>
    /// <para>
    /// Binds only requests the family admits and the checker certifies (chapter 22 §structural,
    /// blueprint-0292 §8): a family no released checker certifies is not bindable, and a checker
    /// does not run on a family it rejects — the refusal names the mismatch, whereas a
    /// certificate against a request it never read would be the warmer certifying what it never
    /// saw (chapter 24 §8 Evidence).
    /// </para>
    /// </summary>
    public static ProposalOutcome Bind(ProposalFamily family, Candidate candidate, AdmittedSizes sizes, string policy, FoldPlan? plan = null, IEnumerable<ControlRestriction>? controls = null, IEnumerable<ReturnEvidence>? returns = null, IEnumerable<EdgeCommitment>? commitments = null, HardInputs? hardInputs = null, IEnumerable<MetricRestriction>? restrictions = null, string? checker = null, string? objective = null) {
        // The four required inputs are refused as a group before any other rule, so later checks
        // can dereference them.
        if (family == null || candidate == null || sizes == null || policy == null) return ProposalOutcome.Refuse(ProposalRefusal.NullInput, "a null input");
        // The name, then the version: chapter 19 §M12 names three refusals and each ends a rule
        // a warmer could otherwise take (chapter 24 §M12 Family mismatch).
        if (!ProposalFamilies.IsKnownName(family.Name)) return ProposalOutcome.Refuse(ProposalRefusal.UnknownFamily, $"the proposal family '{family.Name}' is not known");
        // The name is checked before the version, so the refusal says whether the family is
        // unknown altogether or only at this version.
        if (!ProposalFamilies.IsKnown(family)) return ProposalOutcome.Refuse(ProposalRefusal.UnknownFamily, $"the proposal family {family} is not known at this version");
        // An omitted list and an empty list become the same empty array, so both encode as a count
        // of "0;" and give the same key.
        var ctrl = controls != null ? controls.ToImmutableArray() : ImmutableArray<ControlRestriction>.Empty;
        var rets = returns != null ? returns.ToImmutableArray() : ImmutableArray<ReturnEvidence>.Empty;
        var comm = commitments != null ? commitments.ToImmutableArray() : ImmutableArray<EdgeCommitment>.Empty;
        var restr = restrictions != null ? restrictions.ToImmutableArray() : ImmutableArray<MetricRestriction>.Empty;
        var hard = hardInputs ?? HardInputs.None;
        // Refuses a null element, or a null field that Encode writes, before construction. The
        // hard input arrays must also be initialised, because reading Length on a default
        // ImmutableArray throws. Without this check a malformed request would fail inside Encode
        // instead of getting a Malformed refusal.
        if (ctrl.Any(x => x == null) || rets.Any(x => x?.Edge == null || x.Header == null || x.Scope == null) || comm.Any(x => x?.Edge == null) || restr.Any(x => x?.Target == null || x.Reference == null || x.Name == null) || hard.Pins.IsDefault || hard.Obstacles.IsDefault || hard.TextBounds.IsDefault) return ProposalOutcome.Refuse(ProposalRefusal.Malformed, "a list holds null");
        var structural = family == ProposalFamilies.Structural;
        // With no checker given, the family's default is used. That default still has to pass the
        // checks below, the same as an explicit checker.
        var checkerId = checker ?? Checkers.DefaultFor(family);
        if (!Checkers.IsKnown(checkerId)) return ProposalOutcome.Refuse(ProposalRefusal.UnknownChecker, $"the checker '{checkerId}' is not known");
        // The structural family is never bound to first-domain/1, even though that checker is
        // known.
        if (structural && checkerId == "first-domain/1") return ProposalOutcome.Refuse(ProposalRefusal.UnknownChecker, "the structural family cannot be checked in the first domain");
        // A structural request must be admitted under NaturalReturns or SharedInk. The rule that
        // follows also ties SharedInk to the link-compact-lanes checkers in both directions: each
        // one requires the other.
        if (structural && candidate.Request.Capability is not (AdmissionCapability.NaturalReturns or AdmissionCapability.SharedInk)) return ProposalOutcome.Refuse(ProposalRefusal.FamilyCapabilityMismatch, $"the structural family needs a request admitted under {AdmissionCapabilities.NameOf(AdmissionCapability.NaturalReturns)}");
        // link-compact-lanes/3 and /4 read comb trees, so they bind only under their own
        // capability; over a request's own candidate the check runs as it always did
        // (chapter 21 §Forward-compatibility, ratified by the bridge finding).
        if (structural && (candidate.Request.Capability == AdmissionCapability.SharedInk) != (checkerId == "link-compact-lanes/3" || checkerId == "link-compact-lanes/4" || checkerId == "link-compact-lanes/4+structural/1")) return ProposalOutcome.Refuse(ProposalRefusal.FamilyCapabilityMismatch, $"a request admitted under {AdmissionCapabilities.NameOf(AdmissionCapability.SharedInk)} is checked under link-compact-lanes/3 and only there");
        // Per-edge comb lanes exist only under the capability that admitted them (blueprint-0324
        // §2): under any other, link lanes ride the shared corridor and a lane key names none of
        // them, so a binding there would leave its warrant with no route to check (chapter 30
        // §objective).
        if (!candidate.Trees.IsEmpty && candidate.Request.Capability != AdmissionCapability.SharedInk) return ProposalOutcome.Refuse(ProposalRefusal.FamilyCapabilityMismatch, $"a candidate with comb trees needs a request admitted under {AdmissionCapabilities.NameOf(AdmissionCapability.SharedInk)}");
        // Only the structural family may carry return evidence, commitments or metric
        // restrictions. A reproduction request that carries any of them is refused rather than
        // having them silently dropped. Controls are still allowed for the reproduction family.
        if (!structural && (rets.Length > 0 || comm.Length > 0 || restr.Length > 0)) return ProposalOutcome.Refuse(ProposalRefusal.FamilyCapabilityMismatch, "the reproduction family carries no return evidence, commitments or metric restrictions");
        // Every list is sorted here so that the order a caller passes them in does not change the
        // key. Controls sort by node then axis, returns and commitments by edge, and restrictions
        // by name, target text and axis. The sort is stable and removes nothing, so duplicates
        // stay and keep their input order. Each sorted array is new and wrapped without a copy,
        // and nothing else holds it. When no objective is given it falls back to route-length/1,
        // which is then bound and hashed like any other objective.
        return ProposalOutcome.Ok(new ProposalEnvelope(family, candidate, plan, ImmutableCollectionsMarshal.AsImmutableArray(ctrl.OrderBy(x => x.Node, NodeId.Ordinal).ThenBy(x => (byte)x.Axis, Comparer<int>.Create((p, q) => p.CompareTo(q))).ToArray()), sizes, policy, ImmutableCollectionsMarshal.AsImmutableArray(rets.OrderBy(x => x.Edge, EdgeId.Ordinal).ToArray()), ImmutableCollectionsMarshal.AsImmutableArray(comm.OrderBy(x => x.Edge, EdgeId.Ordinal).ToArray()), hard, ImmutableCollectionsMarshal.AsImmutableArray(restr.OrderBy(x => x.Name, StringComparer.Ordinal).ThenBy(x => x.Target.ToString(), StringComparer.Ordinal).ThenBy(x => (byte)x.Axis, Comparer<int>.Create((p, q) => p.CompareTo(q))).ToArray()), checkerId, objective ?? "route-length/1"));
    }

    // The canonical key (blueprint-0285 §5). Every constituent the serialiser also writes,
    // length-delimited: a record decoded from unbounded text must measure the same on every
    // machine (chapter 5 §Memory accounting).
    private string Encode() {
        var w = new StringBuilder();
        // T writes the length, a colon, the text and a semicolon, so "abc" becomes "3:abc;".
        // Because of the length prefix, a colon or semicolon inside a value cannot be taken for a
        // boundary, and two different lists of strings never write the same bytes.
        void T(string @in) { w.Append(Inv.S(@in.Length)).Append(':').Append(@in).Append(';'); }
        void I(long @is) { w.Append(Inv.S(@is)).Append(';'); }
        // A fixed tag comes first, so a key in this layout cannot match bytes written under
        // another tag.
        T("torsavan-proposal/1");
        T(Family.Name);
        I(Family.Version);
        T(Policy);
        // Fixed labels are written before each value. A missing or reordered section therefore
        // moves the bytes, and cannot let one field's text be read as another's.
        T("checker");
        T(Checker);
        T("objective");
        T(Objective);
        T(Sizes.ContextIdentity);
        T("sizes");
        I(Sizes.Nodes.Count);
        // Dictionaries have no stable order, so entries are sorted by ordinal id here. Sizes are
        // written as fractions, so the same value writes the same text on every machine.
        foreach (var (id, s) in Sizes.Nodes.OrderBy(kv => kv.Key, NodeId.Ordinal)) { T(id.Value); T(s.Width.ToFractionString()); T(s.Height.ToFractionString()); }
        I(Sizes.Labels.Count);
        foreach (var (id, s) in Sizes.Labels.OrderBy(kv => kv.Key, EdgeId.Ordinal)) { T(id.Value); T(s.Width.ToFractionString()); T(s.Height.ToFractionString()); }
        I(Sizes.HeaderThickness.Count);
        foreach (var (h, t) in Sizes.HeaderThickness.OrderBy(kv => kv.Key, LaneId.Ordinal)) { T(h.Value); T(t.ToFractionString()); }
        I(Sizes.HeaderMinimumCross.Count);
        foreach (var (h, t) in Sizes.HeaderMinimumCross.OrderBy(kv => kv.Key, LaneId.Ordinal)) { T(h.Value); T(t.ToFractionString()); }
        T(Sizes.Inner.MinX.ToFractionString());
        T(Sizes.Inner.MinY.ToFractionString());
        T(Sizes.Inner.MaxX.ToFractionString());
        T(Sizes.Inner.MaxY.ToFractionString());
        // The loose scene is written only when it is present, and its "loose-scene" tag marks that
        // it is there. The band order has its own tag and is left out when empty, so an empty band
        // order and an absent one write the same bytes.
        if (Sizes.LooseTwo != null) { T("loose-scene"); T(Sizes.LooseTwo.Key); T("attachments"); I(Sizes.LooseTwo.Attachments.Length); foreach (var a in Sizes.LooseTwo.Attachments.Items) I(a); if (!Sizes.LooseTwo.BandOrder.IsEmpty) { T("band-order"); I(Sizes.LooseTwo.BandOrder.Length); foreach (var b in Sizes.LooseTwo.BandOrder.Items) I(b); } }
        T(Candidate.Request.Capability.ToString());
        T("candidate");
        T(Candidate.CanonicalKey);
        // "no-fold" and "fold" mark whether a plan is present, so a missing plan cannot encode
        // like a plan with no bands.
        if (FoldPlan == null) T("no-fold"); else {
            T("fold");
            T(FoldPlan.Form.ToString());
            I(FoldPlan.BandCount);
            foreach (var b in FoldPlan.BandOrder) I(b);
            foreach (var (n, b) in FoldPlan.Bands.OrderBy(kv => kv.Key, NodeId.Ordinal)) { T(n.Value); I(b); }
            if (FoldPlan.Structural is { } s) {
                T("fold/2");
                // Forms and Origins are read at each index of Signs. If either is shorter than
                // Signs, this throws.
                for (var i = 0; i < s.Signs.Length; i++) { I(s.Signs[i]); T(s.Forms[i]); T(s.Origins[i].Item1.ToFractionString()); T(s.Origins[i].Item2.ToFractionString()); }
                I(s.Turns.Length);
                foreach (var t in s.Turns) { T(t.Edge.Value); I(t.From); T(t.Shape); }
            }
        }
        T("controls");
        I(Controls.Length);
        foreach (var x in Controls) { T(x.Node.Value); T(x.Axis.ToString()); T(x.Value.ToFractionString()); }
        T("returns");
        I(Returns.Length);
        foreach (var x in Returns) { T(x.Edge.Value); T(x.Header.Value); T(x.Scope); }
        T("commitments");
        I(Commitments.Length);
        foreach (var x in Commitments) { T(x.Edge.Value); T(x.Relation.ToString()); I(x.WholeEdgeStraight ? 1 : 0); }
        T("pins");
        I(HardInputs.Pins.Length);
        // Pins, obstacles and text bounds are not sorted when the envelope is bound. They are
        // sorted here instead, so the order they were given in still does not change the key.
        foreach (var p in HardInputs.Pins.OrderBy(p => p.Node, NodeId.Ordinal)) { T(p.Node.Value); T(p.CentreX.ToFractionString()); T(p.CentreY.ToFractionString()); }
        T("obstacles");
        I(HardInputs.Obstacles.Length);
        foreach (var o in HardInputs.Obstacles.OrderBy(o => o.Id, StringComparer.Ordinal)) { T(o.Id); T(o.X.ToFractionString()); T(o.Y.ToFractionString()); T(o.Width.ToFractionString()); T(o.Height.ToFractionString()); }
        T("text");
        I(HardInputs.TextBounds.Length);
        foreach (var (key, w2, h2) in HardInputs.TextBounds.OrderBy(t => t.Item1, StringComparer.Ordinal)) { T(key); T(w2.ToFractionString()); T(h2.ToFractionString()); }
        T("font-floor");
        // "-" stands for no font floor, which keeps that case distinct from any floor written as a
        // fraction.
        T(HardInputs.FontFloorPt?.ToFractionString() ?? "-");
        T("restrictions");
        I(Restrictions.Length);
        // Restrictions are written in the order Bind sorted them into; no further sort happens
        // here.
        foreach (var r in Restrictions) { T(r.Name); T(r.Axis.ToString()); T(r.Target.ToString()); T(r.Reference.ToString()); T(r.Offset.ToFractionString()); }
        return w.ToString();
    }
}
