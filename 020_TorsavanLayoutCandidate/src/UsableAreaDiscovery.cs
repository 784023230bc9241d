/*
 * Bundles one immutable result: a stop reason with detail, obstacle readings, keepouts, grid size,
 * rectangle counts and the usable rectangles.
 */
using System.Collections.Immutable;
using Torsavan.Layout.Model;
using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// Record equality compares each ImmutableArray by array reference, so equal contents in separate
/// arrays compare unequal.
/// </summary>
public sealed record UsableAreaDiscovery(
    UsableAreaStop Stop,
    string Detail,
    ImmutableArray<ObstacleReading> Obstacles,
    ImmutableArray<string> Facts,
    ImmutableArray<string> Ignored,
    ImmutableArray<UsableAreaKeepout> Keepouts,
    int GridX,
    int GridY,
    long GridRectangles,
    long FreeRectangles,
    ImmutableArray<UsableRectangle> Rectangles,
    long Spent);
