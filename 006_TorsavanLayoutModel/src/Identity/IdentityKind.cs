/*
 * Byte-sized identity kind tags numbered from 1, leaving zero unassigned.
 */
namespace Torsavan.Layout.Model.Identity;

public enum IdentityKind : byte
{
    NodeId = 1,
    EdgeId = 2,
    LaneId = 3,
    ObstacleId = 4,
    SegmentRef = 5,
    ArrowRef = 6,
    LabelRef = 7,
    HeaderRef = 8,
    LaneBoundary = 9,
    PlaceRef = 10,
    EndRef = 11,
    ObstacleSideRef = 12,
}
