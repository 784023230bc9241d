/*
 * Identifies an obstacle by user-supplied text that UserIdRule checks in Create. Equality, hashing
 * and ordering compare Value through OrdinalText.
 */
namespace Torsavan.Layout.Model.Identity;

public sealed record ObstacleId : ModelIdentity,
    IComparable<ObstacleId>, IEquatable<ObstacleId>
{
    public string Value { get; }

    private ObstacleId(string value) => Value = value;

    public static ModelOutcome<ObstacleId> Create(string value) =>
        UserIdRule.Check(value) is { } rejection
            ? ModelOutcome<ObstacleId>.Reject(rejection, field: nameof(value))
            : ModelOutcome<ObstacleId>.Accept(new ObstacleId(value));

    public static IOrdinalComparer<ObstacleId> Ordinal { get; } = new OrdinalIdComparer<ObstacleId>();

    public override IdentityKind Kind => IdentityKind.ObstacleId;

    internal override void WriteFields(CanonicalWriter writer) =>
        writer.WriteString(Value);

    /// <summary>
    /// The cast assumes other is an ObstacleId; any other type throws InvalidCastException.
    /// </summary>
    internal override int CompareFields(ModelIdentity other) =>
        CompareTo((ObstacleId)other);

    public bool Equals(ObstacleId? other) =>
        other is not null && OrdinalText.Equal(Value, other.Value);

    /// <summary>
    /// Recomputed from Value on each call; ordinal-equal values give equal hashes.
    /// </summary>
    public override int GetHashCode() => OrdinalText.Hash(Value);

    /// <summary>
    /// A null argument sorts before every id.
    /// </summary>
    public int CompareTo(ObstacleId? other) =>
        other is null ? 1 : OrdinalText.Compare(Value, other.Value);
}
