using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>A resolved arrangement: a rank per node and, per rank and lane, the
/// node order.</summary>
public sealed class Arrangement
{
    /// <summary>Canonical order: ranks and orders are sorted, so nothing is left
    /// to construction order.</summary>
    internal Arrangement(IEnumerable<(NodeId Node, int Rank)> ranks,
                         IEnumerable<(int Rank, LaneId Lane, IReadOnlyList<NodeId> Order)> orders)
    {
        // Ranks are sorted by node, so two arrangements built from the same pairs in a different
        // order compare equal element by element.
        Ranks = ranks.OrderBy(r => r.Node, NodeId.Ordinal).ToArray().ToImmutableArray();
        // Sorted by rank and then lane. The node order inside each entry is kept exactly as given,
        // since that sequence is the arrangement itself.
        Orders = orders.Select(o => new RankOrder(o.Rank, o.Lane, o.Order.ToArray().ToImmutableArray()))
                       .OrderBy(o => o, Comparer<RankOrder>.Create(RankOrder.Compare))
                       .ToArray().ToImmutableArray();
    }

    public ImmutableArray<(NodeId Node, int Rank)> Ranks { get; }

    public ImmutableArray<RankOrder> Orders { get; }

    public sealed record RankOrder(int Rank, LaneId Lane, ImmutableArray<NodeId> Order)
    {
        internal static int Compare(RankOrder a, RankOrder b)
        {
            int c = a.Rank.CompareTo(b.Rank);
            return c != 0 ? c : ModelIdentity.Order.Compare(a.Lane, b.Lane);
        }
    }
}

/// <summary>One edge's route choice: its endpoints and routing word.</summary>
public sealed record EdgeChoice(EdgeId Edge, Model.Frames.PhysicalPlace From,
                                Model.Frames.PhysicalPlace To, RouteWord Word);
