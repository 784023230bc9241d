using System.Collections.Immutable;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>A node component in viewer space.</summary>
public sealed record DrawnNode32(NodeId Id, Box32 Box, Dyadic FontPt, long? LineCount);

/// <summary>An edge component in viewer space — physical endpoints and a polyline.</summary>
/// <remarks>Route endpoints attach through <see cref="PhysicalPlace"/>, the viewer's own vocabulary.</remarks>
public sealed record DrawnRoute32(
    EdgeId Id,
    NodeId From, PhysicalPlace FromSide,
    NodeId To,   PhysicalPlace ToSide,
    ImmutableArray<(float X, float Y)> Points);

/// <summary>An edge label in viewer space.</summary>
public sealed record DrawnLabel32(EdgeId Id, Box32 Box, Dyadic FontPt);

/// <summary>
/// A shared caption as the viewer draws it.
/// </summary>
public sealed record SharedCaption32(EdgeId Carrier, ImmutableArray<EdgeId> Owners, Box32 Box);

/// <summary>A lane component: its declared frame boundary and optional header label.</summary>
public sealed record DrawnLane32(LaneId Id, Box32 Bounds, Box32? Header, Dyadic? HeaderFontPt);
