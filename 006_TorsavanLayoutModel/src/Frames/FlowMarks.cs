/*
 * Flow directions and four-way placements; Side, NativePlace and PhysicalPlace list the same
 * members in the same order.
 */
namespace Torsavan.Layout.Model.Frames;

public enum FlowDirection
{
    TopDown,
    BottomUp,
    LeftRight,
    RightLeft,
}

public enum Side
{
    Left,
    Right,
    Top,
    Bottom,
}

public enum NativePlace
{
    Left,
    Right,
    Top,
    Bottom,
}

public enum PhysicalPlace
{
    Left,
    Right,
    Top,
    Bottom,
}
