namespace Flowcharts.Core.Models;

/// <summary>
/// Theme role assignments for a built-in <see cref="FlowchartShapeType"/>. Each theme index
/// is a 1-based Office theme cell index (1=Dark1, 2=Light1, 3=Dark2, 4=Light2, 5..10=Accent1..6).
/// </summary>
/// <remarks>
/// Bright backgrounds default to warm near-neutral theme Light2-based fills with theme Dark2
/// outlines and Accent5 (index 9) foundational semantic accents. Terminator pills use
/// Accent6 (index 10) as explicit standout callouts; decision diamonds use Accent2 (index 6).
/// </remarks>
public sealed record FlowchartShapeThemeSpec(
    int FillThemeIndex,
    float FillBrightness,
    int LineThemeIndex,
    float LineBrightness,
    int FontThemeIndex,
    float FontBrightness)
{
    /// <summary>Theme cell index for Dark1 (primary text, theme.xml clrScheme).</summary>
    public const int Dark1 = 1;
    /// <summary>Theme cell index for Light1 (primary background).</summary>
    public const int Light1 = 2;
    /// <summary>Theme cell index for Dark2 (minor text / outlines).</summary>
    public const int Dark2 = 3;
    /// <summary>Theme cell index for Light2 (minor background).</summary>
    public const int Light2 = 4;
    /// <summary>Theme cell index for Accent1.</summary>
    public const int Accent1 = 5;
    /// <summary>Theme cell index for Accent2.</summary>
    public const int Accent2 = 6;
    /// <summary>Theme cell index for Accent3.</summary>
    public const int Accent3 = 7;
    /// <summary>Theme cell index for Accent4.</summary>
    public const int Accent4 = 8;
    /// <summary>Theme cell index for Accent5.</summary>
    public const int Accent5 = 9;
    /// <summary>Theme cell index for Accent6.</summary>
    public const int Accent6 = 10;

    /// <summary>
    /// Fill brightness used by <see cref="AccentTinted"/>; the line takes the same accent
    /// at brightness 0.
    /// </summary>
    public const float AccentTintBrightness = 0.6f;

    /// <summary>Default for neutral process rects: warm near-neutral body, theme-dark 2 outline, theme-dark body text.</summary>
    public static readonly FlowchartShapeThemeSpec ProcessDefault = new(
        FillThemeIndex: Light2, FillBrightness: 0.0f,
        LineThemeIndex: Dark2, LineBrightness: 0.6f,
        FontThemeIndex: Dark1, FontBrightness: 0.0f);

    /// <summary>Text labels: Light1 fill, Dark2 outline, theme-dark body-text.</summary>
    public static readonly FlowchartShapeThemeSpec LabelDefault = new(
        FillThemeIndex: Light1, FillBrightness: 0.0f,
        LineThemeIndex: Dark2, LineBrightness: 0.6f,
        FontThemeIndex: Dark1, FontBrightness: 0.0f);

    /// <summary>Swim lanes: visible accent fill to draw the eye, accent line.</summary>
    public static readonly FlowchartShapeThemeSpec LaneDefault = new(
        FillThemeIndex: Accent1, FillBrightness: 0.6f,
        LineThemeIndex: Accent1, LineBrightness: 0.0f,
        FontThemeIndex: Dark1, FontBrightness: 0.0f);

    /// <summary>Subgraphs: Light2 fill so the subgraph sits beneath its child nodes.</summary>
    public static readonly FlowchartShapeThemeSpec SubgraphDefault = new(
        FillThemeIndex: Light2, FillBrightness: 0.0f,
        LineThemeIndex: Dark2, LineBrightness: 0.4f,
        FontThemeIndex: Dark1, FontBrightness: 0.0f);

    /// <summary>Groups: Light2 fill, subtle border.</summary>
    public static readonly FlowchartShapeThemeSpec GroupDefault = new(
        FillThemeIndex: Light2, FillBrightness: 0.0f,
        LineThemeIndex: Dark2, LineBrightness: 0.4f,
        FontThemeIndex: Dark1, FontBrightness: 0.0f);

    /// <summary>Build a spec with single accent index for fill and line, with Dark1 text.</summary>
    public static FlowchartShapeThemeSpec AccentTinted(int accentIndex) =>
        new(
            FillThemeIndex: accentIndex, FillBrightness: AccentTintBrightness,
            LineThemeIndex: accentIndex, LineBrightness: 0.0f,
            FontThemeIndex: Dark1, FontBrightness: 0.0f);

    /// <summary>
    /// Maps each built-in shape type to its theme roles. Accent-tinted types share one rule: fill
    /// at brightness 0.6 over the accent, line on the same accent at 0, Dark1 text. Decision uses
    /// Accent2 (index 6), Terminator Accent6 (index 10), data and storage shapes Accent5 (index 9),
    /// manual shapes Accent4 (index 8), predefined and alternate processes Accent3 (index 7).
    /// Process, Card and any type without its own arm fall back to ProcessDefault, so a newly added
    /// enum value gets the neutral palette until it is listed here. Each call to AccentTinted
    /// builds a fresh record, while the Default specs are shared static instances; because records
    /// compare by value, two specs built for the same accent are still equal. Lane, Subgraph, Group
    /// and Label defaults are not reached from this switch and must be picked by callers directly.
    /// </summary>
    public static FlowchartShapeThemeSpec GetSpec(FlowchartShapeType type) => type switch
    {
        // Process-style rectangles — warm near-neutral body with theme-dark outlines.
        FlowchartShapeType.Process => ProcessDefault,
        FlowchartShapeType.Card => ProcessDefault,
        // Decisions: Accent2.
        FlowchartShapeType.Decision => AccentTinted(Accent2),
        // Terminators: Accent6 standout callout (start/end pill variant).
        FlowchartShapeType.Terminator => AccentTinted(Accent6),
        // Data I/O and storage:
        FlowchartShapeType.Document => AccentTinted(Accent5),
        FlowchartShapeType.Data => AccentTinted(Accent5),
        FlowchartShapeType.MagneticDisk => AccentTinted(Accent5),
        FlowchartShapeType.StoredData => AccentTinted(Accent5),
        FlowchartShapeType.InternalStorage => AccentTinted(Accent5),
        // Manual input and operation: Accent4.
        FlowchartShapeType.ManualInput => AccentTinted(Accent4),
        FlowchartShapeType.ManualOperation => AccentTinted(Accent4),
        // Predefined and alternate processes: Accent3.
        FlowchartShapeType.PredefinedProcess => AccentTinted(Accent3),
        FlowchartShapeType.AlternateProcess => AccentTinted(Accent3),
        // Everything else falls back to the default process palette.
        _ => ProcessDefault,
    };
}
