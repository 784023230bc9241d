namespace Torsavan.Layout.Scoring;

/// <summary>The measurement contract of a semantic text carrier — the band a header strip says, or one of a navigation rail's entries. It is by rendering's span liturgy: BorderLayout never measures text and never takes a backend value, so the consumer hands over the COMPUTED extent under one fixed convention.</summary>
/// <param name="Width">The RETAINED-SURFACE width (retained span minus Source inset), the SAME value BorderLayout itself computes as <c>width - ink</c>.</param>
/// <param name="Height">The SCHEMA-CONFORMANT header height: cap-height-like ascent + descender depth + the block's padding.Vertical, measured in the kept line of a conformance header schema and computed back from the retained height. The retained height, the compose surface, and the achieved crop will NOT equal this number.</param>
/// <param name="LineCount">The wrapped line count, which fills <c>NeedWidth</c>'s availability demand (<c>LineCount · wrap width</c>) and <c>BlockHeight</c>.</param>
public sealed record MeasuredText(float Width, float Height, int LineCount);
