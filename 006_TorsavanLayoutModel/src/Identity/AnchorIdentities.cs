using Torsavan.Layout.Model.Frames;

namespace Torsavan.Layout.Model.Identity;

/// <summary>The reference to an edge's arrow anchor.</summary>
public sealed record ArrowRef : ModelIdentity
{
    private ArrowRef(EdgeId edge) => Edge = edge;

    /// <summary>The referenced edge.</summary>
    public EdgeId Edge { get; }

    /// <summary>Creates a reference, rejecting a null edge.</summary>
    public static ModelOutcome<ArrowRef> Create(EdgeId edge) => edge is null
        ? ModelOutcome<ArrowRef>.Reject(ModelRejection.NullValue, nameof(edge))
        : ModelOutcome<ArrowRef>.Accept(new ArrowRef(edge));

    /// <summary>The ArrowRef identity kind.</summary>
    public override IdentityKind Kind => IdentityKind.ArrowRef;

    /// <summary>
    /// Same field layout as LabelRef; only the leading kind byte separates the two encodings.
    /// </summary>
    internal override void WriteFields(CanonicalWriter writer) => writer.WriteIdentity(Edge);

    /// <summary>
    /// Only called with another ArrowRef, since the base order compares kind first.
    /// </summary>
    internal override int CompareFields(ModelIdentity other) => Edge.CompareTo(((ArrowRef)other).Edge);
}

/// <summary>The reference to an edge's label.</summary>
public sealed record LabelRef : ModelIdentity
{
    private LabelRef(EdgeId edge) => Edge = edge;

    /// <summary>The referenced edge.</summary>
    public EdgeId Edge { get; }

    /// <summary>Creates a reference, rejecting a null edge.</summary>
    public static ModelOutcome<LabelRef> Create(EdgeId edge) => edge is null
        ? ModelOutcome<LabelRef>.Reject(ModelRejection.NullValue, nameof(edge))
        : ModelOutcome<LabelRef>.Accept(new LabelRef(edge));

    /// <summary>The LabelRef identity kind.</summary>
    public override IdentityKind Kind => IdentityKind.LabelRef;

    /// <summary>
    /// Same field layout as ArrowRef; only the leading kind byte separates the two encodings.
    /// </summary>
    internal override void WriteFields(CanonicalWriter writer) => writer.WriteIdentity(Edge);

    /// <summary>
    /// Only called with another LabelRef, since the base order compares kind first.
    /// </summary>
    internal override int CompareFields(ModelIdentity other) => Edge.CompareTo(((LabelRef)other).Edge);
}

/// <summary>The reference to a lane's header anchor.</summary>
public sealed record HeaderRef : ModelIdentity
{
    private HeaderRef(LaneId lane) => Lane = lane;

    /// <summary>The referenced lane.</summary>
    public LaneId Lane { get; }

    /// <summary>Creates a reference, rejecting a null lane.</summary>
    public static ModelOutcome<HeaderRef> Create(LaneId lane) => lane is null
        ? ModelOutcome<HeaderRef>.Reject(ModelRejection.NullValue, nameof(lane))
        : ModelOutcome<HeaderRef>.Accept(new HeaderRef(lane));

    /// <summary>The HeaderRef identity kind.</summary>
    public override IdentityKind Kind => IdentityKind.HeaderRef;

    /// <summary>
    /// The nested lane identity writes its own kind byte ahead of its fields.
    /// </summary>
    internal override void WriteFields(CanonicalWriter writer) => writer.WriteIdentity(Lane);

    /// <summary>
    /// Only called with another HeaderRef, since the base order compares kind first.
    /// </summary>
    internal override int CompareFields(ModelIdentity other) => Lane.CompareTo(((HeaderRef)other).Lane);
}

/// <summary>The reference to a reserved lane boundary i.</summary>
public sealed record LaneBoundary : ModelIdentity
{
    /// <summary>
    /// Reached only through Create, so i is never negative.
    /// </summary>
    private LaneBoundary(int i) => I = i;

    /// <summary>The boundary index i.</summary>
    public int I { get; }

    /// <summary>Creates a reference, rejecting a negative boundary index.</summary>
    public static ModelOutcome<LaneBoundary> Create(int i) => i < 0
        ? ModelOutcome<LaneBoundary>.Reject(ModelRejection.NegativeIndex, nameof(i))
        : ModelOutcome<LaneBoundary>.Accept(new LaneBoundary(i));

    /// <summary>The LaneBoundary identity kind.</summary>
    public override IdentityKind Kind => IdentityKind.LaneBoundary;

    /// <summary>
    /// Fixed four bytes, so every LaneBoundary encoding is one kind byte plus four.
    /// </summary>
    internal override void WriteFields(CanonicalWriter writer) => writer.WriteInt32(I);

    /// <summary>
    /// Numeric order: boundary 2 sorts before boundary 10.
    /// </summary>
    internal override int CompareFields(ModelIdentity other) => I.CompareTo(((LaneBoundary)other).I);
}

/// <summary>The reference to one physical place of a gateway node.</summary>
public sealed record PlaceRef : ModelIdentity
{
    private PlaceRef(NodeId node, PhysicalPlace place)
    {
        Node = node;
        Place = place;
    }

    /// <summary>The gateway node.</summary>
    public NodeId Node { get; }

    /// <summary>The physical place.</summary>
    public PhysicalPlace Place { get; }

    /// <summary>Creates a reference, rejecting a null node and an unknown place.</summary>
    public static ModelOutcome<PlaceRef> Create(NodeId node, PhysicalPlace place)
    {
        if (node is null)
        {
            return ModelOutcome<PlaceRef>.Reject(ModelRejection.NullValue, nameof(node));
        }

        // Rejects values cast from unnamed integers, so only named places are encoded.
        return Enum.IsDefined(place)
            ? ModelOutcome<PlaceRef>.Accept(new PlaceRef(node, place))
            : ModelOutcome<PlaceRef>.Reject(ModelRejection.UnknownEnumValue, nameof(place));
    }

    /// <summary>The PlaceRef identity kind.</summary>
    public override IdentityKind Kind => IdentityKind.PlaceRef;

    internal override void WriteFields(CanonicalWriter writer)
    {
        writer.WriteIdentity(Node);
        // One byte per place: the encoding assumes PhysicalPlace values fit in a byte.
        writer.WriteEnumByte((byte)Place);
    }

    internal override int CompareFields(ModelIdentity other)
    {
        var typed = (PlaceRef)other;
        var nodeOrder = Node.CompareTo(typed.Node);
        // Node first, then place by underlying numeric value, so one node's places sort together.
        return nodeOrder != 0 ? nodeOrder : ((int)Place).CompareTo((int)typed.Place);
    }
}

/// <summary>The reference to an endpoint of an edge.</summary>
public sealed record EndRef : ModelIdentity
{
    private EndRef(EdgeId edge, End end)
    {
        Edge = edge;
        End = end;
    }

    /// <summary>The referenced edge.</summary>
    public EdgeId Edge { get; }

    /// <summary>The endpoint role.</summary>
    public End End { get; }

    /// <summary>Creates a reference, rejecting a null edge and an unknown endpoint.</summary>
    public static ModelOutcome<EndRef> Create(EdgeId edge, End end)
    {
        if (edge is null)
        {
            return ModelOutcome<EndRef>.Reject(ModelRejection.NullValue, nameof(edge));
        }

        // Rejects values cast from unnamed integers, so only named endpoint roles are encoded.
        return Enum.IsDefined(end)
            ? ModelOutcome<EndRef>.Accept(new EndRef(edge, end))
            : ModelOutcome<EndRef>.Reject(ModelRejection.UnknownEnumValue, nameof(end));
    }

    /// <summary>The EndRef identity kind.</summary>
    public override IdentityKind Kind => IdentityKind.EndRef;

    internal override void WriteFields(CanonicalWriter writer)
    {
        writer.WriteIdentity(Edge);
        // One byte per role, so End values must fit in a byte for the encoding to hold.
        writer.WriteEnumByte((byte)End);
    }

    internal override int CompareFields(ModelIdentity other)
    {
        var typed = (EndRef)other;
        var edgeOrder = Edge.CompareTo(typed.Edge);
        // Edge first, then role by byte value, so both ends of one edge sort together.
        return edgeOrder != 0 ? edgeOrder : ((byte)End).CompareTo((byte)typed.End);
    }
}
