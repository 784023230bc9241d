using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Search;

namespace Torsavan.Layout.Host;

/// <summary>
/// One element drawn in the host's own coordinate space.
/// </summary>
/// <param name="Box">The drawn element's box.</param>
/// <param name="SizePt">The side length the element is drawn at.</param>
/// <param name="MarginLeft">Its left margin.</param>
/// <param name="MarginRight">Its right margin.</param>
/// <param name="MarginTop">Its top margin.</param>
/// <param name="MarginBottom">Its bottom margin.</param>
public sealed record HostDrawnIcon(
    HostRect Box,
    float SizePt,
    float MarginLeft,
    float MarginRight,
    float MarginTop,
    float MarginBottom);

/// <summary>
/// One connection, drawn as the route the solver chose.
/// </summary>
/// <param name="EdgeId">The connection this drawn route belongs to.</param>
/// <param name="From">The node the connection leaves.</param>
/// <param name="FromSide">The side of the node the connection leaves from.</param>
/// <param name="To">The node the connection arrives at.</param>
/// <param name="ToSide">The side of the node the connection arrives at.</param>
/// <param name="Points">The consecutive points the host joins to draw it.</param>
public sealed record HostDrawnRoute(
    string EdgeId,
    string From,
    HostSide FromSide,
    string To,
    HostSide ToSide,
    IReadOnlyList<HostPoint> Points);

/// <summary>
/// One drawn label belonging to a connection's route.
/// </summary>
/// <param name="EdgeId">The connection the label belongs to.</param>
/// <param name="Box">Where the label is drawn, in the host's coordinate space.</param>
/// <param name="FontPt">The size the label is drawn at.</param>
public sealed record HostDrawnLabel(string EdgeId, HostRect Box, float FontPt);

/// <summary>
/// A caption that stands for more than one connection, drawn once.
/// </summary>
/// <param name="Carrier">The connection whose label carries the caption.</param>
/// <param name="Owners">The connections the caption belongs to, itself among them.</param>
public sealed record HostSharedCaption(string Carrier, IReadOnlyList<string> Owners);

/// <summary>
/// One lane as it is drawn: its bounds and, when it has one, its header.
/// </summary>
/// <param name="Id">The lane this belongs to.</param>
/// <param name="Bounds">Where the lane is drawn.</param>
/// <param name="Header">Where its header is drawn, or <see langword="null" /> for none.</param>
/// <param name="HeaderFontPt">The header's drawn size, or <see langword="null" /> for none.</param>
public sealed record HostDrawnLane(
    string Id,
    HostRect Bounds,
    HostRect? Header,
    float? HeaderFontPt);

/// <summary>
/// How a layout was read, in counts.
/// </summary>
/// <param name="Bends">The bends written in the result.</param>
/// <param name="LinesWithTwoOrMoreBends">Lines with two or more bends.</param>
/// <param name="ExtraBends">The bends those lines carry past one each.</param>
/// <param name="LinesOverMinimum">Lines that could have no fewer and have more.</param>
/// <param name="LabelsOff">Labels not in the clear of an obstacle.</param>
public sealed record HostRouteCounts(
    int Bends,
    int LinesWithTwoOrMoreBends,
    int ExtraBends,
    int LinesOverMinimum,
    int LabelsOff);
