/*
 * Holds the value types StructuralProducer uses to describe split and fan-in offers, region
 * positions, one region walk's kept evidence, an ordering comparer, and probe keys with their
 * recorded entries. The offer records carry a Refusal string; when it is set, FanInOffer's
 * readable name shows it in place of the member listing. KeptPositions, ProbeKey and ProbeEntry
 * keep their values in readonly fields behind init-only properties. Their private copy
 * constructors copy each field as is, so a `with` copy shares any referenced list or array with
 * its source. OrderingPriority is one shared, stateless comparer that sorts ordering entries by
 * descending weight and then by ascending turn.
 */
using System.Collections.Immutable;
using System.Linq;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Model.Frames;
using System.Text;
using Torsavan.Layout.Scoring;
namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer {
    private sealed partial record SplitOffer {
        /// <summary>
        /// Folds the hashes of the runtime type, Decision, Trunk, Members, Others and Refusal in
        /// that order: each step multiplies the running value by the same constant and adds the
        /// next hash, and overflow wraps under the default unchecked context. A null Refusal adds
        /// 0. ImmutableArray hashes by its backing array, so two offers whose member lists hold
        /// equal items in different arrays usually hash differently.
        /// </summary>
        public override int GetHashCode() {
            return ((((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(this.EqualityContract) * -1521134295
                + System.Collections.Generic.EqualityComparer<Torsavan.Layout.Model.Identity.NodeId>.Default.GetHashCode(this.Decision)) * -1521134295
                + System.Collections.Generic.EqualityComparer<Torsavan.Layout.Model.Frames.Side>.Default.GetHashCode(this.Trunk)) * -1521134295
                + System.Collections.Generic.EqualityComparer<System.Collections.Immutable.ImmutableArray<StructuralProducer.TreeMember>>.Default.GetHashCode(this.Members)) * -1521134295
                + System.Collections.Generic.EqualityComparer<System.Collections.Immutable.ImmutableArray<StructuralProducer.TreeMember>>.Default.GetHashCode(this.Others)) * -1521134295
                + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.Refusal);
        }
        /// <summary>
        /// The reference check makes an offer equal to itself without comparing fields. Otherwise
        /// the other offer must be non-null, of the same runtime type, and match field by field;
        /// the first mismatch stops the comparison. Members and Others count as equal only when
        /// they wrap the same backing array, not merely equal contents.
        /// </summary>
        public bool Equals(StructuralProducer.SplitOffer? other) {
            return (object)this == (object)other || ((object)other != null && this.EqualityContract == other.EqualityContract && System.Collections.Generic.EqualityComparer<Torsavan.Layout.Model.Identity.NodeId>.Default.Equals(this.Decision, other.Decision) && System.Collections.Generic.EqualityComparer<Torsavan.Layout.Model.Frames.Side>.Default.Equals(this.Trunk, other.Trunk) && System.Collections.Generic.EqualityComparer<System.Collections.Immutable.ImmutableArray<StructuralProducer.TreeMember>>.Default.Equals(this.Members, other.Members) && System.Collections.Generic.EqualityComparer<System.Collections.Immutable.ImmutableArray<StructuralProducer.TreeMember>>.Default.Equals(this.Others, other.Others) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.Refusal, other.Refusal));
        }
        /// <summary>
        /// Copy constructor used by `with`. It copies each field as is, so the copy shares the
        /// source's Members and Others arrays, which is harmless because ImmutableArray cannot be
        /// changed.
        /// </summary>
        private SplitOffer(StructuralProducer.SplitOffer original) {
            this.Decision = original.Decision;
            this.Trunk = original.Trunk;
            this.Members = original.Members;
            this.Others = original.Others;
            this.Refusal = original.Refusal;
        }
        /// <summary>
        /// The out parameters follow the positional order Decision, Trunk, Members, Others,
        /// Refusal, so tuple-style deconstruction must list its variables in that order.
        /// </summary>
        public void Deconstruct(out NodeId Decision, out Side Trunk, out System.Collections.Immutable.ImmutableArray<StructuralProducer.TreeMember> Members, out System.Collections.Immutable.ImmutableArray<StructuralProducer.TreeMember> Others, out string Refusal) {
            Decision = this.Decision;
            Trunk = this.Trunk;
            Members = this.Members;
            Others = this.Others;
            Refusal = this.Refusal;
        }
    }

    /// A tail side lane and its merging members in trunk order.
    private sealed record FanInOffer(Torsavan.Layout.Model.Identity.NodeId Target, Torsavan.Layout.Model.Frames.Side Tail, System.Collections.Immutable.ImmutableArray<StructuralProducer.TreeMember> Members, string Refusal) {
        /// <summary>
        /// Builds a readable label from the target node's value. A refused offer shows only its
        /// refusal text; otherwise the label lists the tail side and each member's edge, role,
        /// shape and from&gt;to sides.
        /// </summary>
        public string Name {
            get {
                string text = "laned-fan-in/1 at " + this.Target.Value;
                // A non-null Refusal takes priority, so the tail and members never appear in a
                // refused offer's name, even when they are set.
                if (this.Refusal != null) {
                    return text + " " + this.Refusal;
                }

                // Members keep their stored order and are joined with ", ". For example, two
                // members give "... tail T: e1 R S A>B, e2 R S C>D". An empty Members array leaves
                // nothing after the colon.
                return text + " tail " + this.Tail.ToString() + ": "
                    + string.Join(", ", this.Members.Select(m => m.Edge.Value + " "
                        + m.Role.ToString() + " " + m.Shape.ToString() + " " + m.From.ToString() + ">" + m.To.ToString()));
            }
        }
    }

    /// A solved interior region's design position [006 implementation-agenda.md]
    /// and its ordering domain [007 compiled-policy.md].
    internal sealed class RegionPosition {
        /// <summary>
        /// A fixed value of 0, read the same way on every access.
        /// </summary>
        public static int Canonical => 0;
        /// <summary>
        /// Stores the four values exactly as given, with no checks on them. Every property is
        /// get-only, so a position cannot change after construction.
        /// </summary>
        public RegionPosition(RegionPositionKind kind, Torsavan.Layout.Model.Identity.NodeId node, Torsavan.Layout.Model.Identity.EdgeId edge, int domain) {
            this.Kind = kind;
            this.Node = node;
            this.Edge = edge;
            this.Domain = domain;
        }
        public RegionPositionKind Kind { get; }
        public Torsavan.Layout.Model.Identity.NodeId Node { get; }
        public Torsavan.Layout.Model.Identity.EdgeId Edge { get; }
        public int Domain { get; }

    }

    /// One region tree probe's whole evidence [006 implementation-agenda.md,
    /// authorized post-probe widening; verification architecture
    /// step 5]: the positions the walk kept [design/G/V.6], the canonical
    /// tree [004 compliance-and-resources, the Base tree form]
    /// the model walk produced on the way, the native term roles it owned,
    /// and the tree and label-consideration steps its ledgers charged. One
    /// walk per design radius serves every terminal crossing
    /// [006 implementation-agenda.md]; its charges join that
    /// crossing's ledgers.
    private sealed record KeptPositions : System.IEquatable<StructuralProducer.KeptPositions> {
        /// <summary>
        /// A mutable List held by reference. Anyone who holds the same list sees changes made to
        /// it, including `with` copies of this record.
        /// </summary>
        private readonly System.Collections.Generic.List<StructuralProducer.RegionPosition> positions;
        private readonly RegionTree tree;
        private readonly int roles;
        private readonly long treeSteps;
        private readonly long ownSteps;

        /// <summary>
        /// Keeps the caller's list itself rather than a copy of it. The counts are stored
        /// unchecked, so negative values are not rejected.
        /// </summary>
        public KeptPositions(System.Collections.Generic.List<StructuralProducer.RegionPosition> Positions, RegionTree Tree, int Roles, long TreeSteps, long OwnSteps) {
            positions = Positions;
            tree = Tree;
            roles = Roles;
            treeSteps = TreeSteps;
            ownSteps = OwnSteps;
        }

        /// <summary>
        /// Returns the exact runtime type. Record equality compares it, so only two KeptPositions
        /// values can ever be equal to each other.
        /// </summary>
        private System.Type EqualityContract => typeof(StructuralProducer.KeptPositions);
        public System.Collections.Generic.List<StructuralProducer.RegionPosition> Positions { get => positions; init => positions = value; }
        public RegionTree Tree { get => tree; init => tree = value; }

        /// Native term role records the walk sealed [design/G/V.6].
        public int Roles { get => roles; init => roles = value; }

        /// Tree and label-consideration work the walk charged (labels-deferred included)
        /// [006 implementation-agenda.md].
        public long TreeSteps { get => treeSteps; init => treeSteps = value; }

        /// Own lane/label work the walk charged [006 implementation-agenda.md].
        public long OwnSteps { get => ownSteps; init => ownSteps = value; }
        /// <summary>
        /// Writes "KeptPositions { ", then the members, then "}". The space before the brace is
        /// added only when PrintMembers reports that it wrote something, so a record with no
        /// members prints as "KeptPositions { }".
        /// </summary>
        public override string ToString() {
            System.Text.StringBuilder stringBuilder = new();
            stringBuilder.Append(nameof(StructuralProducer.KeptPositions));
            stringBuilder.Append(" { ");
            if (this.PrintMembers(stringBuilder)) {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }
        /// <summary>
        /// A shallow copy: the new record holds the same Positions list and Tree instance as the
        /// original.
        /// </summary>
        private KeptPositions(StructuralProducer.KeptPositions original) {
            this.positions = original.positions;
            this.tree = original.tree;
            this.roles = original.roles;
            this.treeSteps = original.treeSteps;
            this.ownSteps = original.ownSteps;
        }
        /// <summary>
        /// The out parameters are read through the properties, in constructor order: Positions,
        /// Tree, Roles, TreeSteps, OwnSteps.
        /// </summary>
        public void Deconstruct(out System.Collections.Generic.List<StructuralProducer.RegionPosition> Positions, out RegionTree Tree, out int Roles, out long TreeSteps, out long OwnSteps) {
            Positions = this.Positions;
            Tree = this.Tree;
            Roles = this.Roles;
            TreeSteps = this.TreeSteps;
            OwnSteps = this.OwnSteps;
        }
    }

    /// The ordering family [007 compiled-policy.md,
    /// produced families] the spirit runs on the default
    /// and embedded labels graphs at their settings-labeled normalizations
    /// [005 implementation-decomposition.md]: the terms' pure
    /// turn distributions over node sides, descending by mass with turns
    /// breaking ties [reference-solver.md], sizing the residual band's
    /// grown stack lanes and tracks.
    private sealed class OrderingPriority : System.Collections.Generic.IComparer<Torsavan.Layout.Scoring.OrderingEntry> {
        /// <summary>
        /// One shared instance is enough because Compare keeps no state between calls.
        /// </summary>
        public static readonly StructuralProducer.OrderingPriority Instance = new();
        /// <summary>
        /// A larger Weight sorts first, and among equal weights the smaller Turn sorts first. For
        /// example, weight 5 goes before weight 3, and at weight 4, turn 1 goes before turn 2. The
        /// result is 0 only when both Weight and Turn are equal.
        /// </summary>
        public int Compare(Torsavan.Layout.Scoring.OrderingEntry p, Torsavan.Layout.Scoring.OrderingEntry q)
            => q.Weight != p.Weight ? q.Weight.CompareTo(p.Weight) : p.Turn.CompareTo(q.Turn);
    }

    /// <summary>
    /// A key made of slot, admitted context, band view, profile and switches. Two keys are equal
    /// only when all five match under each member's own equality, and Profile is compared as an
    /// ordinal, case-sensitive string.
    /// </summary>
    internal sealed record ProbeKey : System.IEquatable<StructuralProducer.ProbeKey> {
        private readonly ProposalSlot slot;
        private readonly Torsavan.Layout.Scoring.AdmittedContext context;
        private readonly BandView view;

        // The authored profile name and step limit this whole
        // decision version is verified under [007 compiled-policy.md]
        // lineage/retired-2026-05-28/spec/reference-solver.md:608]:
        // the profile fixes every
        // ordering, lane, and tie rule of the band's evidence, so
        // two versions differing in either are different evaluations
        // and never share a key.
        private readonly string profile;
        private readonly long switches;

        /// <summary>
        /// Stores the arguments as given. A null Profile is allowed and equals only another null
        /// Profile.
        /// </summary>
        public ProbeKey(ProposalSlot Slot, Torsavan.Layout.Scoring.AdmittedContext Context, BandView View, string Profile, long Switches) {
            slot = Slot;
            context = Context;
            view = View;
            profile = Profile;
            switches = Switches;
        }

        private System.Type EqualityContract => typeof(StructuralProducer.ProbeKey);
        public ProposalSlot Slot { get => slot; init => slot = value; }
        public Torsavan.Layout.Scoring.AdmittedContext Context { get => context; init => context = value; }
        public BandView View { get => view; init => view = value; }
        public string Profile { get => profile; init => profile = value; }
        public long Switches { get => switches; init => switches = value; }
        public override string ToString() {
            System.Text.StringBuilder stringBuilder = new();
            stringBuilder.Append(nameof(StructuralProducer.ProbeKey));
            stringBuilder.Append(" { ");
            if (this.PrintMembers(stringBuilder)) {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }
        /// <summary>
        /// Copies each field as is, so a `with` copy that changes one value still shares the same
        /// slot, context and view objects.
        /// </summary>
        private ProbeKey(StructuralProducer.ProbeKey original) {
            this.slot = original.slot;
            this.context = original.context;
            this.view = original.view;
            this.profile = original.profile;
            this.switches = original.switches;
        }
        public void Deconstruct(out ProposalSlot Slot, out Torsavan.Layout.Scoring.AdmittedContext Context, out BandView View, out string Profile, out long Switches) {
            Slot = this.Slot;
            Context = this.Context;
            View = this.View;
            Profile = this.Profile;
            Switches = this.Switches;
        }
    }

    /// <summary>
    /// The recorded result for one probe: its charge, its verdict, the sink-row counts, and Runs.
    /// The values are stored without checks and cannot change after construction.
    /// </summary>
    internal sealed record ProbeEntry : System.IEquatable<StructuralProducer.ProbeEntry> {
        private readonly long charge;
        private readonly bool verdict;

        // The live alternatives of the sink side's representative
        // row toward the remaining free side lines, first
        // hit order [006 implementation-agenda.md]; the
        // domains those alternatives branch over, the clear+est
        // then existing probe and entry missing-carriers
        // [007 compiled-policy.md], and the iterations
        // the count-driven gap credit charged for a await,
        // carried to replay.
        private readonly int sinkRowAlternatives;

        /// <summary>
        /// Equality on this array is by backing array, so two entries with equal domain lists in
        /// different arrays do not compare equal.
        /// </summary>
        private readonly System.Collections.Immutable.ImmutableArray<int> sinkRowDomains;

        private readonly int runs;

        /// <summary>
        /// Stores each value unchanged and keeps the caller's SinkRowDomains array rather than
        /// copying it.
        /// </summary>
        public ProbeEntry(long Charge, bool Verdict, int SinkRowAlternatives, System.Collections.Immutable.ImmutableArray<int> SinkRowDomains, int Runs) {
            charge = Charge;
            verdict = Verdict;
            sinkRowAlternatives = SinkRowAlternatives;
            sinkRowDomains = SinkRowDomains;
            runs = Runs;
        }

        private System.Type EqualityContract => typeof(StructuralProducer.ProbeEntry);
        public long Charge { get => charge; init => charge = value; }
        public bool Verdict { get => verdict; init => verdict = value; }
        public int SinkRowAlternatives { get => sinkRowAlternatives; init => sinkRowAlternatives = value; }
        public System.Collections.Immutable.ImmutableArray<int> SinkRowDomains { get => sinkRowDomains; init => sinkRowDomains = value; }
        public int Runs { get => runs; init => runs = value; }
        public override string ToString() {
            System.Text.StringBuilder stringBuilder = new();
            stringBuilder.Append(nameof(StructuralProducer.ProbeEntry));
            stringBuilder.Append(" { ");
            if (this.PrintMembers(stringBuilder)) {
                stringBuilder.Append(' ');
            }
            stringBuilder.Append('}');
            return stringBuilder.ToString();
        }
        /// <summary>
        /// A `with` copy shares the original's SinkRowDomains backing array. The other four fields
        /// are plain values and are copied.
        /// </summary>
        private ProbeEntry(StructuralProducer.ProbeEntry original) {
            this.charge = original.charge;
            this.verdict = original.verdict;
            this.sinkRowAlternatives = original.sinkRowAlternatives;
            this.sinkRowDomains = original.sinkRowDomains;
            this.runs = original.runs;
        }
        /// <summary>
        /// The out parameters follow constructor order: Charge, Verdict, SinkRowAlternatives,
        /// SinkRowDomains, Runs.
        /// </summary>
        public void Deconstruct(out long Charge, out bool Verdict, out int SinkRowAlternatives, out System.Collections.Immutable.ImmutableArray<int> SinkRowDomains, out int Runs) {
            Charge = this.Charge;
            Verdict = this.Verdict;
            SinkRowAlternatives = this.SinkRowAlternatives;
            SinkRowDomains = this.SinkRowDomains;
            Runs = this.Runs;
        }
    }
}
