/*
 * Immutable record of one drawn segment: start and end coordinates plus a First/Last pair.
 */
using System.Text.Json;

namespace Torsavan.Layout.Validation;

public sealed record DrawnTreeSegment(
    string SegmentId,
    float StartX, float StartY,
    float EndX, float EndY,
    long First, long Last);
