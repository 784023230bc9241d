using Torsavan.Layout.Routing.Geometry;

namespace Torsavan.Layout.Routing.Model;

/// <summary>Source-lane cross interval, cross-lane flag, and optional target-lane cross interval.</summary>
internal sealed record EffectiveReturnLanes(ExactInterval Source, bool CrossLane, ExactInterval? Target);
