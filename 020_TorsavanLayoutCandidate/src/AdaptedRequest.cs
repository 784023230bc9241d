using System.Collections.Immutable;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// The adapted request: the request with default hints and any adapter defaults applied, plus
/// the admitted sizes, the drawing's seeded facts and the identity of the context they come
/// from.
/// </summary>
public sealed record AdaptedRequest(
    DomainRequest Request, AdmittedSizes Sizes, DrawingFacts Facts, string ContextIdentity)
{
    /// <summary>
    /// The sized scene in its loose, unbanded form. Null when there is none.
    /// </summary>
    public LooseScene? Loose { get; init; }

    /// <summary>The admitted category-header extents by lane.</summary>
    public ImmutableDictionary<LaneId, Dyadic> HeaderExtentCross { get; init; } =
        ImmutableDictionary<LaneId, Dyadic>.Empty;

    /// <summary>
    /// Defaults to false when not set by the initializer.
    /// </summary>
    public bool CentredLanesOnly { get; init; }
    public ReferenceGeometry? Reference { get; init; }
    /// <summary>
    /// Defaults to empty rather than default, so enumerating it never throws when no ordering was
    /// supplied.
    /// </summary>
    internal ImmutableArray<OrderingEntry> Ordering { get; init; } = ImmutableArray<OrderingEntry>.Empty;

    /// <summary>The nodes with their admitted sizes applied, in request order.</summary>
    public ImmutableArray<NodeSpec> SizedNodes => Loose?.SizedNodes ?? Sizes.LooseTwo?.SizedNodes ?? Request.Nodes;

    /// <summary>A node's kind.</summary>
    public ShapeKind KindOf(NodeId id) => Request.Node(id)?.Kind ?? (Loose?.KindOf(id) ?? Sizes.LooseTwo!.KindOf(id));
}

/// <summary>The outcome of adapting a request: the adapted request, or the refusal and its detail.</summary>
public sealed class AdaptOutcome
{
    /// <summary>
    /// Private so that the only ways to build an outcome are Ok and Refuse, which keep exactly one
    /// of Adapted and Refusal set.
    /// </summary>
    private AdaptOutcome(AdaptedRequest? adapted, AdaptRefusal? refusal, string detail)
    {
        Adapted = adapted;
        Refusal = refusal;
        Detail = detail;
    }

    public AdaptedRequest? Adapted { get; }
    public AdaptRefusal? Refusal { get; }
    public string Detail { get; }
    /// <summary>
    /// Success carries an empty Detail and a null Refusal, so callers can test Refusal or Adapted
    /// for null to tell the two outcomes apart.
    /// </summary>
    internal static AdaptOutcome Ok(AdaptedRequest a) => new(a, null, "");
    /// <summary>
    /// A refusal never carries an adapted request; the detail string explains the refusal.
    /// </summary>
    internal static AdaptOutcome Refuse(AdaptRefusal r, string d) => new(null, r, d);
}
