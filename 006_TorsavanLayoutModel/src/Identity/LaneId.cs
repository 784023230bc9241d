/*
 * Identifies a lane by user-supplied text that UserIdRule checks in Create. Equality, hashing and
 * ordering compare Value through OrdinalText.
 */
namespace Torsavan.Layout.Model.Identity;

public sealed record LaneId : ModelIdentity,
    IComparable<LaneId>, IEquatable<LaneId>
{
    public string Value { get; }

    private LaneId(string value) => Value = value;

    public static ModelOutcome<LaneId> Create(string value) =>
        UserIdRule.Check(value) is { } rejection
            ? ModelOutcome<LaneId>.Reject(rejection, field: nameof(value))
            : ModelOutcome<LaneId>.Accept(new LaneId(value));

    public static IOrdinalComparer<LaneId> Ordinal { get; } = new OrdinalIdComparer<LaneId>();

    public override IdentityKind Kind => IdentityKind.LaneId;

    internal override void WriteFields(CanonicalWriter writer) =>
        writer.WriteString(Value);

    /// <summary>
    /// The cast assumes other is a LaneId; any other type throws InvalidCastException.
    /// </summary>
    internal override int CompareFields(ModelIdentity other) =>
        CompareTo((LaneId)other);

    public bool Equals(LaneId? other) =>
        other is not null && OrdinalText.Equal(Value, other.Value);

    /// <summary>
    /// Recomputed from Value on each call; ordinal-equal values give equal hashes.
    /// </summary>
    public override int GetHashCode() => OrdinalText.Hash(Value);

    /// <summary>
    /// A null argument sorts before every id.
    /// </summary>
    public int CompareTo(LaneId? other) =>
        other is null ? 1 : OrdinalText.Compare(Value, other.Value);
}
