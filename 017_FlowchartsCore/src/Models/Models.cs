using Torsavan.Product.Core.Connectors;

namespace Flowcharts.Core.Models;

/// <summary>
/// What this connector's line currently looks like — used for skipping redundant style writes.
/// </summary>
/// <remarks>
/// Equality is tolerant, not exact: renderers round-trip the width in points and the transparency fraction through
/// their native paint units and get back slightly different floats. Without the tolerance the change-skip would
/// almost never fire and every render would re-style every connector. A genuinely-changed line differs by far more
/// than the 0.01 pt / 0.001 fraction window. Colour and theme index must match exactly; the theme brightness is
/// compared within the fraction window, and two absent brightnesses match.
/// </remarks>
public sealed record ConnectorLineSnapshot(
    int BeginArrow,
    int EndArrow,
    float WeightPt,
    ConnectorDashStyle Dash,
    float Transparency,
    ArrowheadLength BeginLength,
    ArrowheadWidth BeginWidth,
    ArrowheadLength EndLength,
    ArrowheadWidth EndWidth,
    int? Rgb,
    int? ThemeIndex,
    float? ThemeBrightness)
{
    /// <summary>
    /// Compared with &lt;=, so weights of 1.00 and 1.01 pt still match while 1.00 and 1.02 pt do
    /// not.
    /// </summary>
    private const float WeightTolerancePt = 0.01f;
    /// <summary>
    /// Shared by Transparency and ThemeBrightness. For example, 0.5 and 0.5009 match while 0.5 and
    /// 0.502 do not.
    /// </summary>
    private const float FractionTolerance = 0.001f;

    /// <summary>
    /// Carries neither the arrow kinds nor Rgb, so anything applying only this style leaves those
    /// three values as they are.
    /// </summary>
    public ConnectorLineStyle Style => new(WeightPt, Dash, Transparency, BeginLength, BeginWidth, EndLength, EndWidth, ThemeIndex, ThemeBrightness);

    /// <summary>
    /// The expression is two alternatives joined by ||, since &amp;&amp; binds tighter. The first
    /// needs both brightnesses present and within FractionTolerance; the second needs both absent.
    /// So a snapshot with a brightness never matches one without, even if every other field agrees.
    /// </summary>
    public bool Matches(ConnectorLineSnapshot other)
        => BeginArrow == other.BeginArrow && EndArrow == other.EndArrow
           && MathF.Abs(WeightPt - other.WeightPt) <= WeightTolerancePt
           && Dash == other.Dash
           && MathF.Abs(Transparency - other.Transparency) <= FractionTolerance
           && BeginLength == other.BeginLength && BeginWidth == other.BeginWidth
           && EndLength == other.EndLength && EndWidth == other.EndWidth
           && Rgb == other.Rgb && ThemeIndex == other.ThemeIndex
           && ThemeBrightness is { } a && other.ThemeBrightness is { } b && MathF.Abs(a - b) <= FractionTolerance
           || Rgb == other.Rgb && ThemeIndex == other.ThemeIndex && ThemeBrightness is null && other.ThemeBrightness is null
           && BeginArrow == other.BeginArrow && EndArrow == other.EndArrow
           && MathF.Abs(WeightPt - other.WeightPt) <= WeightTolerancePt && Dash == other.Dash && MathF.Abs(Transparency - other.Transparency) <= FractionTolerance
           && BeginLength == other.BeginLength && BeginWidth == other.BeginWidth && EndLength == other.EndLength && EndWidth == other.EndWidth;
}

/// <summary>What a deck slide carries — its nodes, and optionally its shape names.</summary>
public sealed record DeckSlideInfo(
    string SlideId,
    IReadOnlyList<string> NodeNames,
    IReadOnlyList<string>? ShapeNames = null);

/// <summary>What one existing connector-label shape is.</summary>
public sealed record ExistingConnectorLabelInfo
{
    /// <summary>The label shape's name.</summary>
    public required string Name { get; init; }

    /// <summary>What the label says.</summary>
    public required string Text { get; init; }

    /// <summary>The label's size.</summary>
    public float Width { get; init; }
    /// <summary>
    /// Paired with Width above, in the same units.
    /// </summary>
    public float Height { get; init; }
    /// <summary>The label's position, slide space.</summary>
    public float SlideX { get; init; }
    /// <summary>
    /// Paired with SlideX above; both are in slide space, not relative to any node.
    /// </summary>
    public float SlideY { get; init; }
    /// <summary>Whether the shape is mirrored in x.</summary>
    public bool HorizontalFlip { get; init; }
    /// <summary>Whether the shape is mirrored in y.</summary>
    public bool VerticalFlip { get; init; }
    /// <summary>Whether the shape's text body wraps.</summary>
    public bool? WrapsText { get; init; }
    /// <summary>The shape's text width, if known.</summary>
    public float? TextWidth { get; init; }
    /// <summary>The shape's own rotation.</summary>
    public float Rotation { get; init; }
    /// <summary>The shape's id.</summary>
    public int ShapeId { get; init; }
}
