namespace Flowcharts.Core.Models;

/// <summary>
/// Path-API overrides for a label's Visio formatting cells. Each property is optional:
/// set values are applied; <c>null</c> leaves the shape unchanged.
/// </summary>
public sealed record ConnectorLabelStyleInfo
{
    /// <summary><c>#RRGGBB</c>; null = leave FillForegnd unchanged.</summary>
    public string? FillColorHex { get; init; }

    /// <summary><c>#RRGGBB</c>; null = leave LineColor unchanged.</summary>
    public string? BorderColorHex { get; init; }

    /// <summary>
    /// Character foreground colour. ChangeStyle switches to a character-only path that does not touch the
    /// parent shape geometry or so_ABSOLUTE coordinate cells — required when changing only text colour on
    /// an existing label.
    /// </summary>
    public string? TextColorHex { get; init; }

    /// <summary>Font family name. Null = leave unchanged.</summary>
    public string? FontName { get; init; }

    /// <summary>Font size in points. Null = leave unchanged.</summary>
    public float? FontSizePt { get; init; }

    /// <summary>Border/line width in points. Null = leave unchanged.</summary>
    public float? BorderWidthPt { get; init; }

    /// <summary>Rounded-corner radius in points (Visio Rounding). Null = leave unchanged.</summary>
    public float? CornerRadiusPt { get; init; }

    /// <summary>
    /// Text margins in points, one per side. Like the other overrides, a null side leaves that
    /// margin unchanged. The sides are independent, so setting only the left margin keeps the
    /// right, top and bottom margins as the shape already has them.
    /// </summary>
    public float? TextMarginLeftPt { get; init; }
    public float? TextMarginRightPt { get; init; }
    public float? TextMarginTopPt { get; init; }
    public float? TextMarginBottomPt { get; init; }
}
