using Flowcharts.Core.Interfaces;

namespace Flowcharts.Core.Families;

/// <summary>
/// Diagram-family classification for slide <c>custom-data</c> tags. Flowchart
/// content keeps its historical family-less tag for compatibility; other
/// families are stamped with a stable family name.
/// </summary>
public static class DiagramFamilies
{
    /// <summary>Family name of the flowchart content family.</summary>
    public const string Flowchart = "flowchart";

    /// <summary>Family name of the it-architecture content family.</summary>
    public const string It = "it";

    /// <summary>Family name of the org-chart content family.</summary>
    public const string Org = "org";

    /// <summary>The stored family name (the value written into the
    /// <c>custom-data</c> family tag).</summary>
    public static string ToName(DiagramFamily family)
    {
        return family switch
        {
            DiagramFamily.Flowchart => Flowchart,
            DiagramFamily.It => It,
            DiagramFamily.Org => Org,
            _ => throw new ArgumentOutOfRangeException(nameof(family), family, "A family with no stored name"),
        };
    }

    /// <summary>
    /// Classifies a diagram by the dominant content family among its shapes.
    /// Only node-bearing classifications vote, so helper shapes (the
    /// norm-barrier rectangles inside org nodes) never outweigh content;
    /// connector-only shapes and unknown names abstain. Ties and
    /// contentless shapes fall back to flowchart, preserving the historical
    /// family-less default.
    /// </summary>
    public static DiagramFamily Resolve(IEnumerable<string> shapeNames, Func<string, ShapeClass?> classify)
    {
        ArgumentNullException.ThrowIfNull(shapeNames);
        ArgumentNullException.ThrowIfNull(classify);

        var votes = new Dictionary<DiagramFamily, int>();
        foreach (string? name in shapeNames)
        {
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }

            // Only classifications carrying the Node role vote, so org-node barrier rectangles and
            // connectors cannot outweigh content.
            if (classify(name) is { } cls && (cls.Roles & ShapeRoles.Node) != 0)
            {
                // GetValueOrDefault gives zero for a family's first vote, so no prior insert is
                // needed.
                votes[cls.Family] = votes.GetValueOrDefault(cls.Family) + 1;
            }
        }

        // Starting from flowchart's own count means no votes, or a tie, still resolves to
        // flowchart.
        var best = DiagramFamily.Flowchart;
        var bestCount = votes.GetValueOrDefault(DiagramFamily.Flowchart);
        // Flowchart is revisited here but cannot beat itself under strict comparison.
        foreach (DiagramFamily family in Enum.GetValues<DiagramFamily>())
        {
            // Strictly greater keeps ties on the flowchart default; the
            // member declaration order resolves ties between non-flowchart
            // families.
            int count = votes.GetValueOrDefault(family);
            if (count > bestCount)
            {
                best = family;
                bestCount = count;
            }
        }

        return best;
    }

    /// <summary>
    /// Classifies a diagram by the installed profile's own classification,
    /// so a profile registered at runtime participates without editing this
    /// resolver.
    /// </summary>
    public static DiagramFamily Resolve(IEnumerable<string> shapeNames)
    {
        // Reads the registry on each call, so a profile registered later is classified without
        // changes here.
        return Resolve(shapeNames, DiagramFamilyRegistry.Current.Classify);
    }

    /// <summary>
    /// The family-name tag for a slide's shape set, or null when the shapes
    /// are unavailable (only the legacy flowchart tag signs such a slide).
    /// </summary>
    public static string? NameOf(IReadOnlyList<string>? shapeNames)
    {
        // A null shape list means the shapes were unavailable; the caller then relies on the
        // legacy flowchart tag alone.
        return shapeNames is null ? null : ToName(Resolve(shapeNames));
    }

    /// <summary>
    /// The family-name tag for the current slide: null when the slide is
    /// unreadable (falling back to the legacy flowchart tag), never a live
    /// snapshot of an empty slide.
    /// </summary>
    public static string? ReadName(IPowerPointHostAdapter adapter)
    {
        ArgumentNullException.ThrowIfNull(adapter);

        var names = adapter.TryGetCompleteShapeNames();
        // An empty list on an unreadable slide means a failed read, not an empty slide, so no
        // family tag is written.
        if (names is { Count: 0 } && !adapter.HasReadableSlide())
        {
            return null;
        }

        // A readable empty slide still resolves, and gets the flowchart name.
        return NameOf(names);
    }
}
