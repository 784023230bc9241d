namespace Torsavan.Layout.Scoring;

using Torsavan.Layout.Solver;

/// <summary>The internal consumer-computed measurement for a semantic leaf — a navigation list. It carries the measurement the scorer needs to charge the node's keeper, replacing the current synthesizable unit. <c>NeedWidth</c> is the node's content-derived required width (longest unbreakable label-text extent); <c>NeedHeight</c> is its total box height as <c>Lines</c> wrapped lines of one line thickness each. The consumer's freedom here is the FORM (what the lines say, and so how many there are) — not the geometry, population, scoring, search, or emission, all of which stay BorderLayout's.</summary>
public sealed record NodeSizing(Dyadic Width, Dyadic Height, Dyadic NeedWidth, Dyadic NeedHeight, int Lines);
