using System.Collections.Immutable;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    /// The clearance between two junctions on one run, and between a junction and the label
    /// of a branch leaving it (the same measures the multiway rows use).
    private static readonly Dyadic JunctionSpacing = Dyadic.FromInteger(19);
    private static readonly Dyadic LabelToJunction = Dyadic.Create(27, -1);

    /// <summary>
    /// The region positions in canonical order (branches and chains, then merges, then roles,
    /// their count in <paramref name="roles"/>). Without <paramref name="lanes"/> a laned
    /// request has no region positions.
    /// </summary>
    private static List<RegionPosition> RegionPositions(DomainRequest request, StageBudget b,
        out RegionTree tree, out int roles, bool lanes)
    {
        var (positions, _) = RegionPositionsOf(request, request.Analysis, b, out tree, out roles, b.Spent);
        if (!lanes && request.Lanes.Length != 0)
        {
            roles = 0;
            return [];
        }
        return positions;
    }

    private sealed partial class Run
    {
        /// <summary>The slot names the staggered-regions family by its own arrangement.</summary>
        private bool Regional => _slot.Arrangement == RegionArrangement;

        /// <summary>Role sites read from the arrangement walks; every step of a walk drops them.</summary>
        private Dictionary<NodeId, (Side Into, EdgeId Edge)>? _roleSites;

        // Fresh empty values for the run's per-arrangement maps, so a run that fills one never
        // writes into another's.
        private static HashSet<NodeId> NoDecisions => [];
        private static Dictionary<NodeId, (BendLicence Licence, EdgePlan Corner, EdgePlan Return)> NoShared => [];
        private static Dictionary<EdgeId, BendLicence> NoBends => [];
        private static Dictionary<NodeId, BendLicence> NoSpaceBends => [];
        private static Dictionary<NodeId, Ladder> NoLadders => [];
        private static HashSet<EdgeId> NoEdges => [];
        private static PendantColumns NoPendants => new();
        private static Dictionary<NodeId, int> NoColumns => [];
        private static Fourth? NoFourth => null;

        /// <summary>
        /// One edge end that a place unit may move: the edge, the node it sits on, the partner
        /// node of a same-lane return that moves with it, the straight place a decision branch
        /// keeps, and the header of a cross-lane return keyed on its source.
        /// </summary>
        private sealed partial record Mover(EdgeId Edge, NodeId Node, NodeId? Coupled, Side? Straight, NodeId? Header)
        {
            /// <summary>Every node the mover occupies: its own, and its coupled partner's.</summary>
            public IEnumerable<NodeId> Nodes => Coupled is { } c ? [Node, c] : [Node];
        }

        private static readonly IComparer<NodeId> NodeOrder = NodeId.Ordinal;

        /// <summary>A node's four places in the order they are offered.</summary>
        private static readonly Side[] PlaceOrder = [Side.Top, Side.Left, Side.Right, Side.Bottom];

        /// <summary>
        /// A label's two ends across the tracks, at the settled track offsets of the nodes its
        /// box is measured from; null while either is unsettled.
        /// </summary>
        private (Dyadic, Dyadic)? Label(EdgePlan p, Dictionary<NodeId, Dyadic> y, Dictionary<NodeId, int> columns)
        {
            if (Label(p, y) is not { } t) return null;
            if (!_trackOff.TryGetValue(t.Item1.Node, out var a) || !_trackOff.TryGetValue(t.Item2.Node, out var c)) return null;
            return (Add(a, t.Item1.Offset), Add(c, t.Item2.Offset));
        }

        /// <summary>Names the sink already holding a sub-column position, for a refusal's detail.</summary>
        private string HeldBy(int position) =>
            _subColumns?.FirstOrDefault(c => c.Item4 == position) is { Item3: { } holder }
                ? ", and " + holder.Value + " already holds that position"
                : "";

        /// <summary>Raises an optional demand to at least <paramref name="v"/>.</summary>
        private static void Raise(ref Dyadic? need, Dyadic v) => need = need is { } n ? Max(n, v) : v;

        /// <summary>A member of the bundle between <paramref name="p"/>'s two ends, p itself included.</summary>
        private static bool IsSibling(EdgePlan p, EdgePlan q) =>
            !q.Return && q.Spec.From.Equals(p.Spec.From) && q.Spec.To.Equals(p.Spec.To);

        private static string JoinPort(Side side) => side.ToString().ToLowerInvariant();

        /// <summary>
        /// The shape that joins a target at <paramref name="place"/> from the
        /// <paramref name="departure"/> side of its source: into Top straight down or through a
        /// side arm, into a side down then across or straight across; anything else runs a join
        /// corridor.
        /// </summary>
        private static Shape JoinShape(Side place, Side departure) => (place, departure) switch
        {
            (Side.Top, Side.Bottom) => Shape.Down,
            (Side.Top, _) => Shape.SideDown,
            (Side.Left or Side.Right, Side.Bottom) => Shape.DownSide,
            (Side.Left or Side.Right, _) when departure == Opposite(place) => Shape.Across,
            _ => Shape.JoinCorridor,
        };

        /// <summary>Entering on the Left travels +1, on the Right -1; Top and Bottom +1.</summary>
        private static int Sign(Side place) => place == Side.Right ? -1 : 1;

        /// <summary>
        /// The centre of a label of <paramref name="extent"/> on a private leg of
        /// <paramref name="length"/>, between the leg's start and end trims; a leg too short or a
        /// label too near its junction or source refuses.
        /// </summary>
        private Dyadic Leg(Dyadic length, Dyadic extent, PrivateLabelCentring.Start start, PrivateLabelCentring.End end)
        {
            var c = PrivateLabelCentring.Centre(length, extent, start, end, _d);
            return c.Centre ?? throw new Failure(c.Refusal!, "a label of " + extent.ToFractionString()
                + " on a leg of " + length.ToFractionString() + " has the range "
                + c.Low.ToFractionString() + " to " + c.High.ToFractionString());
        }

        /// <summary>The flow position of a term, given the node centres.</summary>
        private static Dyadic TermY(Term t, Dictionary<NodeId, Dyadic> y) => Add(y[t.Node], t.Offset);

        /// <summary>The two ends of an extent centred on a term.</summary>
        private static (Term, Term) Centred(Term at, Dyadic extent) =>
            (new Term(at.Node, Sub(at.Offset, Half(extent))), new Term(at.Node, Add(at.Offset, Half(extent))));

        /// <summary>
        /// The two ends, low first, of an extent centred <paramref name="centre"/> along a run
        /// leaving <paramref name="from"/> in the direction <paramref name="sign"/>.
        /// </summary>
        private static (Term, Term) Along(Term from, int sign, Dyadic centre, Dyadic extent) =>
            Centred(new Term(from.Node, sign < 0 ? Sub(from.Offset, centre) : Add(from.Offset, centre)), extent);
    }
}
