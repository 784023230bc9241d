namespace Torsavan.Layout.Scoring;

using Torsavan.Layout.Solver;

/// <summary>The internal consumer-computed measurement for a semantic header strip — the headline band. The consumer's freedom is the FORM: what the band says, so how many wrapped lines of text it carries and the resulting block height, all as whole <c>TextPixel</c>s; BorderLayout scores it, including conformability against whole-pixel seats.</summary>
public sealed record HeaderSizing(Dyadic Thickness, Dyadic LineLength, Dyadic BlockHeight, int Lines);
