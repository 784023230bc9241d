namespace Flowcharts.Core.Models;

/// <summary>Preset arrangement of a shape's icon relative to its text.</summary>
public enum IconPosition
{
    /// <summary>Icon on top, text below.</summary>
    Above,

    /// <summary>Icon on the right, text on the left.</summary>
    Right,

    /// <summary>Icon on bottom, text above.</summary>
    Below,

    /// <summary>Icon on the left, text on the right.</summary>
    Left,
}
