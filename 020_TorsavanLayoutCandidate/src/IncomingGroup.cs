using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

public static partial class StructuralProducer
{
    /// <summary>The forward arrivals one incoming-groups/2 participant takes at one site (0 back,
    /// 1 right, 2 left, 3 flow), in slot order, with the construction value the vector gives the
    /// group. A side group's value is the 1-based position of its collinear member; a side
    /// singleton's value 0 enters straight across and 1 drops and turns in.</summary>
    private sealed class IncomingGroup
    {
        public required NodeId Target { get; init; }
        public required int Site { get; init; }
        public required List<EdgePlan> Members { get; init; }
        public int Value { get; set; }

        public bool Singleton => Members.Count == 1;

        /// <summary>The target's side, in the planning frame, the group enters.</summary>
        public Side Place => Site switch
        {
            0 => Side.Top,
            1 => Side.Right,
            2 => Side.Left,
            _ => Side.Bottom,
        };

        /// <summary>The member that runs straight across the target's row into a side, or null.</summary>
        public EdgePlan? Collinear => !Singleton && Site is 1 or 2 && Value >= 1 && Value <= Members.Count
            ? Members[Value - 1]
            : null;

        /// <summary>The construction the group's site and value name.</summary>
        public string Construction => !Singleton
            ? Site is 1 or 2 && Value >= 1 ? IncomingConstructions.SideAligned : IncomingConstructions.Bank
            : Site is 1 or 2 && Value != 0 ? IncomingConstructions.Bent : IncomingConstructions.Straight;
    }

    /// <summary>One target's forward arrivals, the site each takes and the groups they form.</summary>
    private sealed class IncomingParticipant(NodeId target, System.Collections.Immutable.ImmutableArray<EdgeId> edges,
        int[] sites, List<IncomingGroup> groups)
    {
        public NodeId Target { get; } = target;
        public System.Collections.Immutable.ImmutableArray<EdgeId> Edges { get; } = edges;
        public int[] Sites { get; } = sites;
        public List<IncomingGroup> Groups { get; } = groups;
    }
}
