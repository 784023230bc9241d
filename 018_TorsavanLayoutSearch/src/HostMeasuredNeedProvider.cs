using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Exact = Torsavan.Layout.Measurement.Exact;

namespace Torsavan.Layout.Search;

/// <summary>
/// The content needs the host measured: each node's text is read off the host's own fits (its
/// Rungs) at the font the node is drawn at, never estimated.
/// </summary>
public sealed class HostMeasuredNeedProvider : IContentNeedProvider
{
    public const string ProviderName = "host-measured-text-need-provider/1";

    public static HostMeasuredNeedProvider Text { get; } = new();

    private readonly Exact _inset;
    private readonly bool _tight;
    private HostMeasuredNeedProvider? _tightened;

    public HostMeasuredNeedProvider() : this(Exact.Of(1), false) { }

    private HostMeasuredNeedProvider(Exact inset, bool tight)
    {
        _inset = inset;
        _tight = tight;
    }

    /// <summary>The tight reading: each declared kind charged its own inset.</summary>
    public HostMeasuredNeedProvider Tight =>
        _tight ? this : LazyInitializer.EnsureInitialized(ref _tightened, () => new HostMeasuredNeedProvider(_inset, true));

    /// <summary>The likely-above reading: each box's own margin halved.</summary>
    public HostMeasuredNeedProvider HalfInset => new(Exact.Ratio(1, 2), _tight);

    IContentNeedProvider IContentNeedProvider.Tight => Tight;
    IContentNeedProvider IContentNeedProvider.HalfInset => HalfInset;
    public string Name => ProviderName;

    (Dyadic Width, Dyadic Height)? ISyntheticSizeProvider.Need(AdaptedRequest _, NodeId __, int ___) => null;

    /// <summary>
    /// The box the node needs at a level: level one is the host's one-line fit, each higher level
    /// its next wrap; levels past the last read the last. Null when the host measured no fit at
    /// the drawn font or the node has no authored kind.
    /// </summary>
    public ScriptedNeed? Need(AdmittedContext context, NodeId node, int level)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (Fits(context, node) is not { } fits || context.NodeAuthoring(node) is not var (kind, _, _))
            return null;
        var fit = fits[Math.Min(Math.Max(level, 1), fits.Count) - 1];
        // Fits measured at a shrunk font are read back in the frame's own units.
        Exact Frame(Dyadic v) => Exact.FromDyadic(context.Rung is { } rung ? rung.Enlarge(v) : v);
        return SyntheticScriptedNeedProvider.ContentBox(context, node, kind, Frame(fit.LongestLine), Frame(fit.BlockHeight),
            fit.LineCount, _tight, _inset);
    }

    public int Levels(AdmittedContext context, NodeId node)
    {
        ArgumentNullException.ThrowIfNull(context);
        return Fits(context, node)?.Count ?? 1;
    }

    /// <summary>The no-wrap fit, then the wraps that break no word by line count.</summary>
    private static List<LineFit>? Fits(AdmittedContext context, NodeId node)
    {
        var record = context.Records.FirstOrDefault(r => r.Kind == CarrierKind.Node && string.Equals(r.Id, node.Value, StringComparison.Ordinal));
        if (record is null)
            return null;
        var drawn = (float)Math.ScaleB((double)record.FontSizePt.Mantissa, record.FontSizePt.Exponent);
        if (context.Rung is { } rung)
            drawn = rung.Shrink(drawn);
        return HostMeasurement.At(record.Rungs, drawn) is { } measured
            ? [measured.NoWrap, .. measured.Lines.Where(l => !l.BreaksWord).OrderBy(l => l.LineCount)]
            : null;
    }

    public override string ToString() => ProviderName;
}
