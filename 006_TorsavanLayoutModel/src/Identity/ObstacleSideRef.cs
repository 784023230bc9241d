/*
 * Identifies one side of an obstacle by pairing an obstacle identity with a Side value, and Create
 * returns a rejection instead of throwing on bad input. Its canonical bytes are the obstacle's own
 * kind-prefixed encoding followed by one side byte, and it orders by obstacle first, then by side.
 */
using Torsavan.Layout.Model.Frames;

namespace Torsavan.Layout.Model.Identity;

/// <summary>The reference to one side of an obstacle.</summary>
public sealed record ObstacleSideRef : ModelIdentity
{
    private ObstacleSideRef(ObstacleId obstacle, Side side)
    {
        Obstacle = obstacle;
        Side = side;
    }

    /// <summary>The obstacle.</summary>
    public ObstacleId Obstacle { get; }

    /// <summary>The side.</summary>
    public Side Side { get; }

    /// <summary>Creates a reference, rejecting a null obstacle and an unknown side.</summary>
    public static ModelOutcome<ObstacleSideRef> Create(ObstacleId obstacle, Side side)
    {
        if (obstacle is null)
        {
            return ModelOutcome<ObstacleSideRef>.Reject(ModelRejection.NullValue, nameof(obstacle));
        }

        // Enum.IsDefined stops an integer cast to Side that names no member from being stored,
        // encoded and ordered like a real side.
        return Enum.IsDefined(side)
            ? ModelOutcome<ObstacleSideRef>.Accept(new ObstacleSideRef(obstacle, side))
            : ModelOutcome<ObstacleSideRef>.Reject(ModelRejection.UnknownEnumValue, nameof(side));
    }

    /// <summary>The ObstacleSideRef identity kind.</summary>
    public override IdentityKind Kind => IdentityKind.ObstacleSideRef;

    internal override void WriteFields(CanonicalWriter writer)
    {
        writer.WriteIdentity(Obstacle);
        writer.WriteEnumByte((byte)Side);
    }

    internal override int CompareFields(ModelIdentity other)
    {
        // The cast holds because the shared order calls CompareFields only after both kinds
        // compare equal.
        var typed = (ObstacleSideRef)other;
        var obstacleOrder = Obstacle.CompareTo(typed.Obstacle);
        // When the obstacles tie, the numeric Side values decide the order.
        return obstacleOrder != 0 ? obstacleOrder : ((int)Side).CompareTo((int)typed.Side);
    }
}
