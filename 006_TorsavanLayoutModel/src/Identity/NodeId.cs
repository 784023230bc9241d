/*
 * Identifies a node by user-supplied text. Create returns a rejection naming the field or an
 * accepted id, and equality, hashing and ordering all go through OrdinalText on Value.
 */
namespace Torsavan.Layout.Model.Identity;

public sealed record NodeId : ModelIdentity,
    IComparable<NodeId>, IEquatable<NodeId>
{
    /// <summary>
    /// Computed once from the immutable Value, so it always matches the ordinal Equals.
    /// </summary>
    private readonly int _hash;

    public string Value { get; }

    private NodeId(string value)
    {
        Value = value;
        _hash = OrdinalText.Hash(value);
    }

    public static ModelOutcome<NodeId> Create(string value) =>
        UserIdRule.Check(value) is { } rejection
            ? ModelOutcome<NodeId>.Reject(rejection, field: nameof(value))
            : ModelOutcome<NodeId>.Accept(new NodeId(value));

    public static IOrdinalComparer<NodeId> Ordinal { get; } = new OrdinalIdComparer<NodeId>();

    public override IdentityKind Kind => IdentityKind.NodeId;

    internal override void WriteFields(CanonicalWriter writer) =>
        writer.WriteString(Value);

    /// <summary>
    /// The cast assumes other is a NodeId; any other type throws InvalidCastException.
    /// </summary>
    internal override int CompareFields(ModelIdentity other) =>
        CompareTo((NodeId)other);

    public bool Equals(NodeId? other) =>
        other is not null && (ReferenceEquals(this, other) || OrdinalText.Equal(Value, other.Value));

    public override int GetHashCode() => _hash;

    /// <summary>
    /// A null argument sorts before every id.
    /// </summary>
    public int CompareTo(NodeId? other) =>
        other is null ? 1 : OrdinalText.Compare(Value, other.Value);
}
