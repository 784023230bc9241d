namespace Flowcharts.Core.Families.Org.Layout;

/// <summary>
/// The org layout's sizes and thresholds, in points unless noted.
/// </summary>
public static class OrgLayoutConstants
{
    /// <summary>The base text point size — cards hold 12pt until something must give.</summary>
    public static readonly float BaseTextPt = 12f;
    /// <summary>The fit's comfort level — a rung whose text reaches it is taken.</summary>
    public static readonly float StopTextPt = 10f;
    /// <summary>The legibility floor — the smallest text may go below the stop, down to here.</summary>
    public static readonly float FloorPt = 8f;
    /// <summary>The largest scale the fit applies to a chart.</summary>
    public static readonly float MaxScale = 1.4f;
    /// <summary>Title and field text relative to the base text.</summary>
    public static readonly float TitleTextRatio = 0.85f;
    /// <summary>The line-height ratio.</summary>
    public static readonly float LineHeightRatio = 1.2f;
    /// <summary>At most two title lines.</summary>
    public static readonly int MaxTitleLines = 2;
    /// <summary>At most two name lines.</summary>
    public static readonly int MaxNameLines = 2;

    /// <summary>Horizontal card padding.</summary>
    public static readonly float CardPadX = 8f;
    /// <summary>Vertical card padding.</summary>
    public static readonly float CardPadY = 6f;
    /// <summary>The narrowest a card gets.</summary>
    public static readonly float MinCardWidth = 96f;
    /// <summary>The widest a card gets.</summary>
    public static readonly float MaxCardWidth = 180f;
    /// <summary>The gap between an avatar and the lines beside it.</summary>
    public static readonly float AvatarGap = 6f;
    /// <summary>The width a name wraps at.</summary>
    public static readonly float NameWrapWidth = 120f;
    /// <summary>Level-to-level gap.</summary>
    public static readonly float LevelGap = 30f;
    /// <summary>The horizontal sibling gutter.</summary>
    public static readonly float SiblingGap = 14f;
    /// <summary>The vertical gap between cards in a stack.</summary>
    public static readonly float StackGap = 8f;
    /// <summary>The stack indent.</summary>
    public static readonly float Indent = 20f;
    /// <summary>How far the chart keeps from an obstacle on each side.</summary>
    public static readonly float ObstacleGap = 6f;

    /// <summary>
    /// The shared straightness tolerance: 0.1pt.
    /// </summary>
    public static readonly float StraightLineTolerance = 0.1f;

    /// <summary>Four or more children stack under the parent; fewer lay in a row.</summary>
    public static readonly int StackFrom = 4;
    /// <summary>Six or more children use both sides.</summary>
    public static readonly int TwoSidedFrom = 6;
}
