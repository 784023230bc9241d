using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// The pairwise ordinal comparison two identifier pairs share (INV-13): the first items in
/// <c>item</c>'s own comparer order, the second items likewise.
/// </summary>
internal sealed class PairOrder<T>(IOrdinalComparer<T> item) : IComparer<(T First, T Second)>, IEqualityComparer<(T First, T Second)>
{
    public int Compare((T First, T Second) x, (T First, T Second) y)
    {
        var f = item.Compare(x.First, y.First);
        // The second items decide only when the first items compare equal, so pairs sort by first
        // item, then by second.
        return f != 0 ? f : item.Compare(x.Second, y.Second);
    }

    public bool Equals((T First, T Second) x, (T First, T Second) y)
        => item.Equals(x.First, y.First) && item.Equals(x.Second, y.Second);

    public int GetHashCode((T First, T Second) obj)
        => HashCode.Combine(
            obj.First is null ? 0 : item.GetHashCode(obj.First),
            obj.Second is null ? 0 : item.GetHashCode(obj.Second));
}

/// <summary>The node-id instance of <see cref="PairOrder{T}"/> with the ordinal node comparison.</summary>
internal static class NodePairs
{
    public static readonly PairOrder<NodeId> Ordinal = new(NodeId.Ordinal);
}
