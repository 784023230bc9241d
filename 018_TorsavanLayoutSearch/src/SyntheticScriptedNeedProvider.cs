/*
 * Produces each node's content need (a box width, a box height and a line count) at a given level.
 * A need comes either from a per-node script or from the node's measurement record. For a record,
 * the text is wrapped into more lines as the level rises, and the label size is derived from the
 * font size. ContentBox then turns that label size into a node box by adding an icon or margins,
 * scaling by the kind's text rectangle and rounding up to quarters. The Tight and HalfInset
 * variants share the same script but change how margins are charged. Levels reports how many
 * distinct levels Need can return for a node.
 */
using System.Numerics;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Measurement;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Scoring;
using Torsavan.Layout.Solver;
using Exact = Torsavan.Layout.Measurement.Exact;

namespace Torsavan.Layout.Search;

/// <summary>
/// One content need: a box size together with a count of text lines.
/// </summary>
public sealed record ScriptedNeed(Dyadic Width, Dyadic Height, int Lines);

/// <summary>
/// The synthetic content needs providers.
/// </summary>
public sealed class SyntheticScriptedNeedProvider : IContentNeedProvider
{
    public const string ProviderName = "synthetic-scripted-content-need-provider/1";
    public const string TextRule = "scripted-content-text/1";

    public static SyntheticScriptedNeedProvider Text { get; } = new();

    /// <summary>
    /// The constructor guarantees that every list here holds at least one need, so the indexing in
    /// Need and Levels never meets an empty list.
    /// </summary>
    private readonly IReadOnlyDictionary<string, IReadOnlyList<ScriptedNeed>> _script;
    /// <summary>
    /// A share of one charges the full native margin; HalfInset passes one half instead.
    /// </summary>
    private readonly Exact _inset = Exact.Of(1);
    private readonly bool _tight;
    /// <summary>
    /// Holds the tight variant, created on the first read of Tight and reused after that.
    /// </summary>
    private SyntheticScriptedNeedProvider? _tightened;

    public SyntheticScriptedNeedProvider(
        IReadOnlyDictionary<string, IReadOnlyList<ScriptedNeed>>? script = null)
    {
        // With no script, the dictionary is empty, so every node falls through to its measurement
        // record.
        _script = script ?? new Dictionary<string, IReadOnlyList<ScriptedNeed>>(StringComparer.Ordinal);
        foreach ((string identity, IReadOnlyList<ScriptedNeed> list) in _script)
        {
            // A null or empty list is rejected here, at construction, rather than failing later at
            // lookup time.
            if (list is null || list.Count == 0)
            {
                throw new ArgumentException($"node {identity} has an empty script", nameof(script));
            }
        }
    }

    /// <summary>
    /// Chains to the public constructor, so the shared script is validated again before the inset
    /// and the tight flag are set.
    /// </summary>
    private SyntheticScriptedNeedProvider(
        IReadOnlyDictionary<string, IReadOnlyList<ScriptedNeed>>? script,
        Exact inset,
        bool tight)
        : this(script)
    {
        _inset = inset;
        _tight = tight;
    }

    /// <summary>
    /// The tight reading: the same need reading, charging each declared kind its own inset.
    /// </summary>
    public SyntheticScriptedNeedProvider Tight =>
        _tight
            ? this
            : LazyInitializer.EnsureInitialized(ref _tightened, () => new SyntheticScriptedNeedProvider(_script, _inset, true));

    /// <summary>
    /// The likely-above reading: the same need reading, with each box's own margin halved.
    /// </summary>
    public SyntheticScriptedNeedProvider HalfInset =>
        new(_script, Exact.Ratio(1, 2), _tight);

    IContentNeedProvider IContentNeedProvider.Tight => Tight;
    IContentNeedProvider IContentNeedProvider.HalfInset => HalfInset;
    public string Name => ProviderName;

    (Dyadic Width, Dyadic Height)? ISyntheticSizeProvider.Need(AdaptedRequest _, NodeId __, int ___) => null;

    public ScriptedNeed? Need(AdmittedContext context, NodeId node, int level)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (_script.TryGetValue(node.Value, out IReadOnlyList<ScriptedNeed>? list))
        {
            // The level is clamped to the range 1 to Count and then made zero-based. For a script
            // of three needs, level 0 reads entry 0 and level 5 reads entry 2.
            return list[Math.Min(Math.Max(level, 1), list.Count) - 1];
        }

        // A need can only be derived when both a node record and the node's authoring are present.
        MeasurementRecord? record = context.Records.FirstOrDefault(r => r.Kind == CarrierKind.Node && string.Equals(r.Id, node.Value, StringComparison.Ordinal));
        (string Kind, Dyadic Width, Dyadic Height)? authored = record is null ? null : context.NodeAuthoring(node);
        if (record is null || authored is null)
        {
            return null;
        }

        (string kind, Dyadic width, Dyadic height) = authored.Value;

        var fontSize = Exact.FromDyadic(record.FontSizePt);
        // For a 16 pt font, a bold label gives a line height of 10 and a plain one gives 9. The
        // natural height is 16 × 5/4 = 20.
        Exact lineHeight = fontSize * (record.Bold == true ? Exact.Ratio(5, 8) : Exact.Ratio(9, 16));
        Exact natural = fontSize * Exact.Ratio(5, 4);
        string text = record.Text ?? "";
        List<List<int>> preexisting = ScriptedText.Paragraphs(text);
        // The count is the paragraph count plus the level, clamped to 1 through breaks + 1, minus
        // one. With 2 paragraphs and 4 breaks, level 3 gives 4, and level 10 clamps to 5, giving
        // 6.
        int simple = preexisting.Count + Math.Min(Math.Max(level, 1), ThirdProfileSearch.BreakOpportunities(text) + 1) - 1;
        (int Width, int Height) wrapped = ScriptedText.Wrap(preexisting, simple);
        // The label width is the line height times the wrapped width, and the label height is the
        // natural height times the wrapped height. The wrapped height is also passed on as the
        // line count.
        return ContentBox(context, node, kind, lineHeight * Exact.Of(wrapped.Width), natural * Exact.Of(wrapped.Height), wrapped.Height, _tight, _inset);
    }

    /// <summary>
    /// The box a label of the given size needs in a node of the given kind, with its icon or its margins,
    /// scaled to the kind's text rectangle and rounded up to quarters.
    /// </summary>
    internal static ScriptedNeed? ContentBox(AdmittedContext context, NodeId node, string kind, Exact labelWidth, Exact labelHeight, int lines, bool tight, Exact insetShare)
    {
        // Without a kind reading there is no text rectangle to scale from.
        (PresetOutlineTable.Fraction Left, PresetOutlineTable.Fraction Top, PresetOutlineTable.Fraction Right, PresetOutlineTable.Fraction Bottom)? region =
            context.KindReading is null
                ? null
                : PresetOutlineTable.TextRectangle(kind) ?? PresetKindsTable.TextRectangle(kind);
        // Only kinds "1", "2" and "3" can go on without a text rectangle; for them, GrowW supplies
        // the scaling instead.
        bool textual = kind is "1" or "2" or "3";
        if (!textual && region is null)
        {
            return null;
        }

        bool fry(MeasurementRecord r) => r.Kind == CarrierKind.Node && string.Equals(r.Id, node.Value, StringComparison.Ordinal);
        // Kind "2" doubles the extent and kind "3" multiplies it by 21600/15274; every other kind
        // leaves it unchanged.
        Exact GrowW(Exact text)
        {
            return kind switch
            {
                "2" => Exact.Of(2) * text,
                "3" => text * Exact.Ratio(21600, 15274),
                _ => text,
            };
        }
        // Dividing by the rectangle's span grows the extent to fill the whole shape. A span from
        // 1/4 to 3/4 gives a factor of 2.
        Exact Side(Exact text) => region is { } outline ? text * Over(outline.Right, outline.Left) : GrowW(text);
        Exact End(Exact text) => region is { } outline ? text * Over(outline.Bottom, outline.Top) : GrowW(text);
        // When the two values are equal, x is returned.
        static Exact Max(Exact x, Exact y) => x < y ? y : x;

        // The icon path needs a node record for the font size, because First throws if no record
        // matches.
        NodeIcon? icon = context.IconOf(node.Value);
        if (icon is not null)
        {
            MeasurementRecord label = context.Records.First(fry);
            (float _, Dyadic inFrameWidth, Dyadic inFrameHeight) = NodeIcons.InFrame(icon, label.FontSizePt, context.Rung);
            // An icon-only node drops the label entirely, and its line count below becomes 0.
            Exact stackedLabelWidth = icon.Mode == NodeIconMode.IconOnly ? Exact.Of(0) : labelWidth;
            Exact stackedLabelHeight = icon.Mode == NodeIconMode.IconOnly ? Exact.Of(0) : labelHeight;
            Exact iconWidth = Exact.FromDyadic(inFrameWidth);
            Exact iconHeight = Exact.FromDyadic(inFrameHeight);
            // An icon-only overlay is a square on the icon width. A beside overlay sums the label
            // and icon extents across and takes the taller of the two. A stacked overlay takes the
            // wider of label and icon and sums the extents down.
            var (overlayWidth, overlayHeight) = icon.Mode switch
            {
                NodeIconMode.IconOnly => (iconWidth, iconWidth),
                _ when icon.Beside => (stackedLabelWidth + iconHeight + iconWidth, Max(stackedLabelHeight, iconWidth)),
                _ => (Max(stackedLabelWidth, iconWidth), stackedLabelHeight + iconHeight + iconWidth),
            };
            return new ScriptedNeed(
                Quarter(Side(overlayWidth)),
                Quarter(End(overlayHeight)),
                icon.Mode == NodeIconMode.IconOnly ? 0 : lines);
        }

        // Declared insets apply only in the tight variant and only for kinds that NodeInset
        // declares. Every other case uses the native margins scaled by the inset share.
        bool declared = tight && NodeInset.Declares(kind);
        Exact side = declared ? Exact.FromDyadic(NodeInset.Side) : NativeQueries.NodeMarginSide * insetShare;
        Exact end = declared ? Exact.FromDyadic(NodeInset.End) : NativeQueries.NodeMarginEnd * insetShare;
        // The rung's enlargement grows native margins only, and only when the comparison is based
        // on host text fit.
        if (!declared && context.Rung is { } honoured && context.Comparison.Basis == MeasurementBasis.HostTextFit)
        {
            side *= Exact.FromDyadic(honoured.Enlargement);
            end *= Exact.FromDyadic(honoured.Enlargement);
        }

        // A margin is added on each side of the label before scaling and rounding.
        return new ScriptedNeed(Quarter(Side(labelWidth + side + side)), Quarter(End(labelHeight + end + end)), lines);
    }

    private static Exact Over(PresetOutlineTable.Fraction hi, PresetOutlineTable.Fraction lo)
    {
        // Gives the fraction of the shape that the text rectangle spans; its reciprocal is the
        // scale factor.
        Exact ratio = Exact.Ratio(hi.Numerator, hi.Denominator) - Exact.Ratio(lo.Numerator, lo.Denominator);
        return Exact.Ratio(ratio.Den, ratio.Num);
    }

    /// <summary>
    /// The smallest quarter step at or above <paramref name="v"/>.
    /// </summary>
    private static Dyadic Quarter(Exact v)
    {
        // For example, 2.1 becomes 8.4, its ceiling is 9, and the result is 9/4 = 2.25. Exact
        // quarters come back unchanged.
        Exact scaled = v * Exact.Of(4);
        Exact rounded = Exact.Ratio(scaled.Ceiling(), BigInteger.One * 4);

        // The error is thrown when the rounded value has no dyadic form.
        return rounded.ToDyadic() ?? throw new InvalidOperationException("a scripted need lies outside the dyadic domain");
    }

    /// <summary>
    /// The number of levels a node's need can be read at: its script's length, or one more than its
    /// text's break opportunities.
    /// </summary>
    public int Levels(AdmittedContext context, NodeId node)
    {
        ArgumentNullException.ThrowIfNull(context);
        // A script's length takes precedence over any count derived from the text.
        if (_script.TryGetValue(node.Value, out IReadOnlyList<ScriptedNeed>? list))
        {
            return list.Count;
        }

        string? text = context.Records.FirstOrDefault(r => r.Kind == CarrierKind.Node && string.Equals(r.Id, node.Value, StringComparison.Ordinal))?.Text;
        // A node with no record or no text has a single level. Otherwise the count matches the
        // upper clamp in Need, so higher levels repeat the last need.
        return text is null ? 1 : ThirdProfileSearch.BreakOpportunities(text) + 1;
    }

    public override string ToString() => ProviderName;
}
