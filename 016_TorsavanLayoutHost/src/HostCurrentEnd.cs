/*
 * Immutable positional records holding geometry: nodes, lanes, edge routes, edge labels and slide
 * size, plus drawn node boxes. Routes and labels refer to an edge by EdgeId, and route ends refer
 * to a node by NodeId; records compare by value.
 */
namespace Torsavan.Layout.Host;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Search;


public sealed record HostCurrentEnd(string NodeId, HostSide Side);


public sealed record HostCurrentRoute(string EdgeId, HostCurrentEnd From, HostCurrentEnd To, IReadOnlyList<HostPoint> Points);


/// <summary>
/// FontPt is null when omitted.
/// </summary>
public sealed record HostCurrentLabel(string EdgeId, HostRect Box, float? FontPt = null);


public sealed record HostCurrentGeometry(IReadOnlyList<HostCurrentNode> Nodes, IReadOnlyList<HostCurrentLane> Lanes, IReadOnlyList<HostCurrentRoute> Routes, IReadOnlyList<HostCurrentLabel> Labels, float SlideWidth, float SlideHeight);


/// <summary>
/// Icon and Margins default to null when omitted; LineCount is nullable but must be passed.
/// </summary>
public sealed record HostDrawnNode(string Id, HostRect Box, float FontPt, long? LineCount, HostDrawnIcon? Icon = null, HostMargins? Margins = null);


public sealed record HostMargins(float Left, float Right, float Top, float Bottom);
