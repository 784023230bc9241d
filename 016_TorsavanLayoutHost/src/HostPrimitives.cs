using System.Collections.Generic;

namespace Torsavan.Layout.Host;

// Host-owned geometric and measurement primitives. The host translates its own
// canvas surface to these primitives at the integration boundary and back.

/// <summary>
/// A point in the host's 2D coordinate system.
/// </summary>
public readonly record struct HostPoint(float X, float Y);

/// <summary>
/// An axis-aligned rectangle in the host's 2D coordinate system.
/// </summary>
public readonly record struct HostRect(float X, float Y, float Width, float Height);

/// <summary>
/// A text measurement result: width, height and line count.
/// </summary>
public readonly record struct HostMeasure(float Width, float Height, int LineCount);

/// <summary>
/// Host-owned identity of a measurement font (family name + size + style).
/// </summary>
public sealed record HostFont(
    string Family,
    float SizePt,
    bool Bold = false,
    bool Italic = false);

/// <summary>
/// Text content with its font, its measurement and optional per-font-pt
/// measurement records.
/// </summary>
public sealed record HostText(
    string Text,
    HostFont Font,
    HostMeasure Measured,
    IReadOnlyList<HostRung>? Rungs = null);
