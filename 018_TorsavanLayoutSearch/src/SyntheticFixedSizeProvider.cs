/*
 * Singleton size provider that answers a node's width and height by looking it up in three places
 * in turn. It tries the request's declared node sizes first, then the loose scene's node entries,
 * and then the optimistic sizes of the paired loose reading built from the request's sizes. It
 * returns null when none of the three knows the node. The Mark text is the label MarkOf builds for
 * this provider's own name.
 */
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Model.Frames;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Search;

/// <summary>
/// The synthetic fixed-size content test provider.
/// </summary>
public sealed class SyntheticFixedSizeProvider : ISyntheticSizeProvider
{
    public const string ProviderName = "synthetic-fixed-size-test-provider/1";
    /// <summary>
    /// Spells out the same text that MarkOf(ProviderName) returns.
    /// </summary>
    public const string Mark = "provisional: sizes from " + ProviderName + ", synthetic, never accepted";

    /// <summary>
    /// A private constructor leaves Instance as the only object of this type.
    /// </summary>
    private SyntheticFixedSizeProvider()
    {
    }

    public static SyntheticFixedSizeProvider Instance { get; } = new();
    public string Name => ProviderName;

    public (Dyadic Width, Dyadic Height)? Need(AdaptedRequest request, NodeId node, int level)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Declared sizes win over any loose entry for the same node.
        if (request.Sizes.Nodes.TryGetValue(node, out Size<Slide> declared))
        {
            return (declared.Width, declared.Height);
        }

        LooseScene? flat = request.Loose;
        if (flat is not null && flat.Nodes.TryGetValue(node, out (ShapeKind Kind, Size<Slide> Size, Dyadic Rotation, long? Fill) entry))
        {
            return (entry.Size.Width, entry.Size.Height);
        }

        // The paired reading is built from the request's sizes on every call that reaches this
        // point, and may be null.
        LooseTwoScene? paired = LooseTwoSizes.Of(request.Sizes);
        if (paired is not null && paired.Nodes.TryGetValue(node, out (ShapeKind Kind, Size<Slide> Optimistic, Dyadic Rotation, long? Fill) widths))
        {
            return (widths.Optimistic.Width, widths.Optimistic.Height);
        }

        return null;
    }

    /// <summary>
    /// Builds the provisional label for any provider name, so callers can mark sizes from other
    /// synthetic providers the same way.
    /// </summary>
    public static string MarkOf(string providerName) =>
        "provisional: sizes from " + providerName + ", synthetic, never accepted";

    public override string ToString() => ProviderName;
}
