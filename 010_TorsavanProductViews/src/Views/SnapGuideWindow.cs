namespace Torsavan.Product.Views.Views;

/// <summary>The alignment guides drawn while a shape is dragged: thin dashed lines in the brand colour.</summary>
public sealed class SnapGuideWindow : SnapGuideWindowBase
{
    protected override string GuideLineColorHex => "#2D00AC";

    protected override double GuideLineThickness => 1.0;

    protected override double GuideLineDashLength => 4.0;
}
