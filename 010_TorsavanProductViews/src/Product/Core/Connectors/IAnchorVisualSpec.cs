using System.Drawing;

namespace Torsavan.Product.Core.Connectors;

/// <summary>
/// How anchor dots look and animate: radii, fills by theme, the hover ring and arrow, the delay
/// before dots first show and the length of the hover transition.
/// </summary>
public interface IAnchorVisualSpec
{
    /// <summary>Delay before a hidden overlay first shows; 0 shows at once.</summary>
    int ShowDelayMs { get; }

    double DefaultRadius { get; }

    double HoverRadius { get; }

    Color GetDefaultFill(bool darkMode);

    Color GetHoverFill(bool darkMode);

    Color GetRingColor(bool darkMode);

    /// <summary>Ring stroke in DIPs; 0 draws no ring.</summary>
    double RingThicknessDip { get; }

    bool ShowHoverArrow { get; }

    Color HoverArrowFill { get; }

    /// <summary>Length of the idle↔hover transition; 0 switches at once.</summary>
    double TransitionDurationMs { get; }
}
