using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>One node of the neutral request: its id, its shape kind, and its owning lane
/// (<c>null</c> for a node outside every lane).</summary>
public sealed record NodeSpec(NodeId Id, ShapeKind Kind, LaneId Lane);

/// <summary>One lane of the neutral request: its id and the side its header sits on,
/// <c>null</c> for a headerless lane.</summary>
public sealed record LaneSpec(LaneId Id, PhysicalPlace? HeaderSide)
{
    /// <summary>Whether the lane has a header.</summary>
    public bool HasHeader => HeaderSide is not null;
}

/// <summary>One edge of the neutral request: endpoints and attachment sides.</summary>
public sealed record EdgeSpec(EdgeId Id, NodeId From, NodeId To, PhysicalPlace? FromSide, PhysicalPlace? ToSide, bool HasLabel);
