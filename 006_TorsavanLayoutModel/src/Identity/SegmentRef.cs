using Torsavan.Layout.Model.Frames;

namespace Torsavan.Layout.Model.Identity;

/// <summary>The reference to a visual step segment: its edge and the step index.</summary>
public sealed record SegmentRef : ModelIdentity
{
    private SegmentRef(EdgeId edge, int k)
    {
        Edge = edge;
        K = k;
    }

    /// <summary>The referenced edge.</summary>
    public EdgeId Edge { get; }

    /// <summary>The step index k; never negative.</summary>
    public int K { get; }

    /// <summary>Creates a reference, rejecting a null edge and a negative step index.</summary>
    public static ModelOutcome<SegmentRef> Create(EdgeId edge, int k)
    {
        if (edge is null)
        {
            return ModelOutcome<SegmentRef>.Reject(ModelRejection.NullValue, nameof(edge));
        }

        // Zero is a valid step index; only negatives are rejected.
        return k < 0
            ? ModelOutcome<SegmentRef>.Reject(ModelRejection.NegativeIndex, nameof(k))
            : ModelOutcome<SegmentRef>.Accept(new SegmentRef(edge, k));
    }

    /// <summary>The SegmentRef identity kind.</summary>
    public override IdentityKind Kind => IdentityKind.SegmentRef;

    internal override void WriteFields(CanonicalWriter writer)
    {
        // The nested edge writes its own kind byte and fields, so the encoding is self-delimiting.
        writer.WriteIdentity(Edge);
        writer.WriteInt32(K);
    }

    internal override int CompareFields(ModelIdentity other)
    {
        var typed = (SegmentRef)other;
        // Orders by edge first, then by step index, so one edge's segments sort together by k.
        var edgeOrder = Edge.CompareTo(typed.Edge);
        return edgeOrder != 0 ? edgeOrder : K.CompareTo(typed.K);
    }
}
