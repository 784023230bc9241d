using System.Collections.Immutable;
using System.Globalization;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// The k-band fold plan: an assignment of every node of a request to one of <see cref="BandCount"/>
/// bands, together with the order in which the bands are read and whether odd bands are rendered
/// with their column index reversed (serpentine) rather than running the same way as the others
/// (newspaper). Its <see cref="Identity"/> is a hash over all of these.
/// </summary>
public sealed class FoldBands
{
    /// <summary>
    /// No bounds are checked here: the band count, the band order and the node bands are stored as
    /// given, and the fold binding check is where they are validated.
    /// </summary>
    public FoldBands(IEnumerable<KeyValuePair<NodeId, int>> bands, int bandCount, bool serpentine, IEnumerable<int> bandOrder)
    {
        ArgumentNullException.ThrowIfNull(bands);
        ArgumentNullException.ThrowIfNull(bandOrder);
        // Nodes are keyed ordinally, and a repeated node in the input makes ToImmutableDictionary
        // throw.
        Bands = bands.ToImmutableDictionary(NodeId.Ordinal);
        BandCount = bandCount;
        Serpentine = serpentine;
        BandOrder = bandOrder.ToArray().ToImmutableArray();

        var writer = new IdentityWriter();
        // Identity writes a version tag, the count and flag, the order with its length, then the
        // nodes sorted by id. Changing any field or this order changes every identity.
        writer.Text("fold-bands/2");
        writer.Integer(bandCount);
        writer.Present(serpentine);
        writer.Count(BandOrder.Length);
        foreach (var b in BandOrder)
        {
            writer.Integer(b);
        }

        writer.Count(Bands.Count);
        foreach (var kv in Bands.OrderBy(kv => kv.Key, NodeId.Ordinal))
        {
            writer.Text(kv.Key.Value);
            writer.Integer(kv.Value);
        }

        Identity = writer.Hash();
    }

    /// <summary>The band of every node.</summary>
    public ImmutableDictionary<NodeId, int> Bands { get; }
    public int BandCount { get; }

    /// <summary>
    /// True when odd bands are rendered with their column index running right-to-left (serpentine).
    /// </summary>
    public bool Serpentine { get; }

    /// <summary>
    /// The order in which the bands are read, a permutation of <c>0..BandCount-1</c>.
    /// </summary>
    public ImmutableArray<int> BandOrder { get; }

    /// <summary>The column-read index of a band's cell: its index in <see cref="BandOrder"/>.</summary>
    public int PositionOf(int band) => BandOrder.IndexOf(band);

    /// <summary>Whether a band is rendered reversed.</summary>
    public bool IsReversed(int band) => Serpentine && band % 2 == 1;

    public string Identity { get; }

    public override string ToString() =>
        "k " + BandCount.ToString(CultureInfo.InvariantCulture) + ", " + (Serpentine ? "serpentine" : "newspaper") +
        ", order " + string.Join(",", BandOrder) + ", identity " + Identity[..16];
}

/// <summary>
/// The outcome of asking whether a request may be folded: the admitted context, its domain profile and
/// the fold plan, bound to that one context object.
/// </summary>
public sealed class FoldEligibility
{
    internal FoldEligibility(AdmittedContext context, DomainProfile profile, FoldBands plan)
    {
        Context = context;
        Profile = profile;
        Plan = plan;
    }

    public AdmittedContext Context { get; }
    public DomainProfile Profile { get; }
    public FoldBands Plan { get; }
    public string PlanIdentity => Plan.Identity;

    /// <summary>
    /// Binding is by reference, so an equal but separately built context does not bind.
    /// </summary>
    public bool Binds(AdmittedContext context) => ReferenceEquals(Context, context);
}
