namespace Torsavan.Layout.Routing.Exact;

/// <summary>How a stroke's ink ends at a segment end.</summary>
internal enum CapStyle
{
    Butt,
    Square,
    Flat,
}
