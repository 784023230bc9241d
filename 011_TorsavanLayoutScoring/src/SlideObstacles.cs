using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// The slide-obstacle contract, `slide-obstacles/1` (corrigendum 3 on `scoring-order/1`, composition
/// binding item `010-obstacle-model-codec`): the fifth axiom profile's obstacle surface, configured documents
/// declare next to <c>nodes[]</c>/<c>edges[]</c> under the kind-2 item. The shared results are read
/// operations that change no result by definition: the vocabulary module is the contract; the
/// academic reading is the refusal to solve exact clearance.
/// </summary>
public static class SlideObstacles
{
    /// <summary>The version tag of this surface.</summary>
    public const string Version = "slide-obstacles/1";

    /// <summary>The composition-binding string for this surface.</summary>
    public const string Binding = "slide-obstacles/1 (isBackground, clearancePt and placeholder admitted on an obstacle; a foreground obstacle's bounds grow by its clearance, authored or 8 pt, before it is clipped or ignored; a background obstacle and a placeholder without text exclude no space)";

    /// <summary>Placeholder kind: the title.</summary>
    public const string Title = "Title";

    /// <summary>Placeholder kind: the body.</summary>
    public const string Body = "Body";

    /// <summary>Placeholder kind: the subtitle.</summary>
    public const string Subtitle = "Subtitle";

    /// <summary>The profile note: the obstacle members admitted under slide-profiles/1; the partial snapshot reading version, today tip 0003.</summary>
    public const string PartialProfileNote = "under slide-obstacles/1 the fifth profile admits the obstacle members; node kinds 4, 5 and 17 only under document-data-disk/1, and loose nodes only under loose-bands/1";

    /// <summary>The default clearance: an authored value replaces it, never adds; strictly inside the half-open clipped rectangle (slide bounds unchanged, empty set excluded).</summary>
    public static Dyadic DefaultClearancePt { get; } = Dyadic.FromInteger(8L);

    /// <summary>True for the active-band kinds Title, Body and Subtitle whose emptiness excludes the space (`slide-obstacles/1`).</summary>
    public static bool IsPlaceholderKind(string kind)
    {
        // Plain string equality, so the match is case-sensitive and ordinal; null and any other
        // spelling give false.
        return kind == Title || kind == Body || kind == Subtitle;
    }
}
