/*
 * Identifies an edge by user-supplied text. Create returns a rejection naming the field or an
 * accepted id, and equality, hashing and ordering all go through OrdinalText on Value.
 */
namespace Torsavan.Layout.Model.Identity;

public sealed record EdgeId : ModelIdentity,
    IComparable<EdgeId>, IEquatable<EdgeId>
{
    /// <summary>
    /// Computed once from the immutable Value, so it always matches the ordinal Equals.
    /// </summary>
    private readonly int _hash;

    public string Value { get; }

    private EdgeId(string value)
    {
        Value = value;
        _hash = OrdinalText.Hash(value);
    }

    public static ModelOutcome<EdgeId> Create(string value) =>
        UserIdRule.Check(value) is { } rejection
            ? ModelOutcome<EdgeId>.Reject(rejection, field: nameof(value))
            : ModelOutcome<EdgeId>.Accept(new EdgeId(value));

    public static IOrdinalComparer<EdgeId> Ordinal { get; } = new OrdinalIdComparer<EdgeId>();

    public override IdentityKind Kind => IdentityKind.EdgeId;

    internal override void WriteFields(CanonicalWriter writer) =>
        writer.WriteString(Value);

    /// <summary>
    /// The cast assumes other is an EdgeId; any other type throws InvalidCastException.
    /// </summary>
    internal override int CompareFields(ModelIdentity other) =>
        CompareTo((EdgeId)other);

    public bool Equals(EdgeId? other) =>
        other is not null && (ReferenceEquals(this, other) || OrdinalText.Equal(Value, other.Value));

    public override int GetHashCode() => _hash;

    /// <summary>
    /// A null argument sorts before every id.
    /// </summary>
    public int CompareTo(EdgeId? other) =>
        other is null ? 1 : OrdinalText.Compare(Value, other.Value);
}
