using System.Collections.Immutable;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>The candidates one context supplies: node sizes, label sizes, the lane header
/// thickness and the block's inner box, together with the loose problem they were measured for.
/// <paramref name="Inner"/> is the block's inner box in the loose problem's slide frame.
/// </summary>
public sealed record AdmittedSizes(
    ImmutableDictionary<NodeId, Size<Slide>> Nodes,
    ImmutableDictionary<EdgeId, Size<Slide>> Labels,
    ImmutableDictionary<LaneId, Dyadic> HeaderThickness,
    Rect<Slide> Inner)
{
    /// <summary>
    /// Context identity given to sizes built without a bound context; it is the default for
    /// ContextIdentity.
    /// </summary>
    public const string UnboundContext = "unbound:test-sizes";
    /// <summary>The minimum cross-section the header text needs, per lane.</summary>
    public ImmutableDictionary<LaneId, Dyadic> HeaderMinimumCross { get; init; } =
        ImmutableDictionary<LaneId, Dyadic>.Empty;
    /// <summary>The identity of the context every size here was derived against.</summary>
    /// <remarks>Defaults to the test identity so callers whose contract names no context
    /// construct without one.</remarks>
    public string ContextIdentity { get; init; } = UnboundContext;
    /// <summary>The loose problem these sizes were measured for.</summary>
    public LooseScene Loose { get; init; }
    /// <summary>
    /// Companion problem to Loose, kept internal; set through init like the other scene members.
    /// </summary>
    internal LooseTwoScene LooseTwo { get; init; }
    /// <summary>
    /// Uniform scale rung the sizes were measured at; internal, so only this assembly sets it.
    /// </summary>
    internal UniformScale Rung { get; init; }
}
