using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Torsavan.Layout.Model.Frames;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// The route words for every source/target side pair, built once. Each pair's words run from the source
/// side's outward-normal step to the reversed outward-normal step of the target side.
/// </summary>
public static class RouteCatalogue
{
    /// <summary>The default bend limit: a five-segment route takes four bends.</summary>
    public const int MaxBends = 4;

    /// <summary>The words for a plan-frame pair, shortest first, then in ordinal text order.</summary>
    public static ImmutableArray<RouteWord> ForPlan(Side source, Side target) => Table[(int)source * 4 + (int)target];

    /// <summary>The words for a physical pair: map each place to its plan side, then read the table.</summary>
    public static ImmutableArray<RouteWord> For(FrameMap map, PhysicalPlace source, PhysicalPlace target)
    {
        // Each place is mapped to its plan side first, so the table is always read in the plan
        // frame whatever the physical orientation.
        if (!PlaceMap.ToPlan(map, source).TryGetValue(out var from))
            throw new ArgumentException("The place has no plan side under this frame map.", nameof(source));
        if (!PlaceMap.ToPlan(map, target).TryGetValue(out var to))
            throw new ArgumentException("The place has no plan side under this frame map.", nameof(target));
        return ForPlan(from, to);
    }

    /// <summary>
    /// Equality is by word, so this asks whether the word appears anywhere in the pair's list.
    /// </summary>
    public static bool Contains(Side source, Side target, RouteWord word) => ForPlan(source, target).Contains(word);

    private static ImmutableArray<ImmutableArray<RouteWord>> Build()
    {
        // MoveToImmutable needs the count to equal this capacity, so the build relies on exactly
        // four sides giving sixteen rows in enum order, matching ForPlan's source * 4 + target
        // index.
        var rows = ImmutableArray.CreateBuilder<ImmutableArray<RouteWord>>(16);
        foreach (var sourceSide in Enum.GetValues<Side>())
        foreach (var targetSide in Enum.GetValues<Side>())
            rows.Add(Words(Step.Outward(sourceSide), Step.Outward(targetSide).Reversed));

        return rows.MoveToImmutable();
    }

    /// <summary>
    /// Every alternating word from one outward-normal step to the reversed outward-normal step of the other
    /// side, at every length up to five segments: the ends are fixed and the interior steps take every sign.
    /// </summary>
    private static ImmutableArray<RouteWord> Words(Step first, Step last)
    {
        var words = new List<RouteWord>();
        for (var segments = 1; segments <= 5; segments++)
        {
            // Axes alternate, so an odd segment count ends on the first step's axis and an even
            // count on the other one. Same-axis ends give lengths 1, 3 and 5 only; crossed ends
            // give lengths 2 and 4 only.
            var secondAxis = segments % 2 == 1 ? first.Axis : Other(first.Axis);
            if (secondAxis != last.Axis)
                continue;

            // A single segment is both ends at once, so it exists only when the two fixed steps
            // are the same step.
            if (segments == 1)
            {
                if (first == last)
                    words.Add(RouteWord.Of(first));
                continue;
            }

            // Only interior steps are free. Each free step takes one sign, so there are 2^middles
            // words: five segments give three middles and eight words, and two segments give one
            // word.
            var middles = segments - 2;
            for (var mask = 0; mask < 1 << middles; mask++)
            {
                var steps = new Step[segments];
                steps[0] = first;
                steps[segments - 1] = last;
                for (var i = 1; i <= middles; i++)
                {
                    // The fixed ends occupy both orientations adjacent to themselves. Never overwrite
                    // them with an interior alternation.
                    var axis = (i + 1) % 2 == 1 ? first.Axis : Other(first.Axis);
                    // Interior step i reads bit i - 1 of the mask, with 0 meaning +1. Its axis
                    // alternates starting from the axis opposite the first step.
                    steps[i] = new Step(axis, (mask >> (i - 1) & 1) == 0 ? 1 : -1);
                }

                words.Add(RouteWord.Of(steps));
            }
        }

        // A fixed order keeps offers deterministic: fewer segments first, then ordinal text, so
        // the result does not depend on culture.
        words.Sort(static (a, b) => a.Segments == b.Segments
            ? string.CompareOrdinal(a.Text, b.Text)
            : a.Segments.CompareTo(b.Segments));
        // The fresh array is wrapped without a copy; nothing else holds it.
        return ImmutableCollectionsMarshal.AsImmutableArray(words.ToArray());
    }

    private static Axis Other(Axis axis) => axis == Axis.X ? Axis.Y : Axis.X;

    private static readonly ImmutableArray<ImmutableArray<RouteWord>> Table = Build();
}
