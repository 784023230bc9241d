namespace Torsavan.Layout.Validation;

/// <summary>The side of a node a place lies on.</summary>
public enum PlaceName
{
    /// <summary>The left side.</summary>
    Left = 0,

    /// <summary>The right side.</summary>
    Right = 1,

    /// <summary>The top side.</summary>
    Top = 2,

    /// <summary>The bottom side.</summary>
    Bottom = 3,
}
