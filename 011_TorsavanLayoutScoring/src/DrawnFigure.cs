using System.Collections.Generic;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

// Slide-frame rendered records of the final drawing: every placed box and
// route polyline, converted once by Realise. Graph and lane boxes are plain
// slide-frame rectangles; polylines carry the §11.3 redundant Y-first normal
// form from Group's existing HEdge boundary. No text is carried (text-free
// emission).

internal sealed record DrawnNode(
    NodeId Id, SlideBox Box, Dyadic FontPt, long? LineCount);

/// <summary>
/// Each route runs from a named side of FromNode to a named side of ToNode; Points is the
/// slide-frame polyline between them, so scoring reads geometry without looking up the graph.
/// </summary>
internal sealed record DrawnRoute(
    EdgeId Id, NodeId FromNode, string FromSide, NodeId ToNode, string ToSide,
    IReadOnlyList<Pt<Slide>> Points);

/// <summary>
/// A label is keyed by the edge it annotates and carries its own font size, separate from the
/// edge's nodes.
/// </summary>
internal sealed record DrawnLabel(EdgeId Id, SlideBox Box, Dyadic FontPt);

// Header placement carries no header text: a header name is node id content
// (v0.9 §2.4.1) and the cross-artefact text rule (§11.1) keeps node content
// out of the layout artefact.
internal sealed record DrawnLane(
    LaneId Id, SlideBox Bounds, SlideBox Header, Dyadic? HeaderFontPt);

/// <summary>
/// BrokenOrdering is init-only and set apart from the constructor, so it stays null unless the
/// creator supplies it.
/// </summary>
internal sealed record FinalDrawing(
    IReadOnlyList<DrawnNode> Nodes,
    IReadOnlyList<DrawnRoute> Routes, IReadOnlyList<DrawnLabel> Labels,
    IReadOnlyList<DrawnLane> Lanes)
{
    public IReadOnlyList<BrokenOrderingEntry> BrokenOrdering { get; init; }
}
