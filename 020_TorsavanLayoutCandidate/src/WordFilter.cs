using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Torsavan.Layout.Model.Frames;

namespace Torsavan.Layout.Candidate;

public readonly record struct RelativeOrder(int Dx, int Dy);

public static class WordFilter
{
    /// <summary>A word survives when every nonzero component wants its sign; an open component admits both.</summary>
    public static bool Agrees(RouteWord word, RelativeOrder order)
    {
        ArgumentNullException.ThrowIfNull(word);
        // Both axes must agree. A zero Dx or Dy places no demand on that axis.
        return Has(word, Axis.X, order.Dx) && Has(word, Axis.Y, order.Dy);
    }

    private static bool Has(RouteWord word, Axis axis, int sign) =>
        sign == 0 || word.Steps.Any(s => s.Axis == axis && s.Sign == sign);

    /// <summary>The offered set: the routes this relative order leaves the solver.</summary>
    public static ImmutableArray<RouteWord> Offered(Side source, Side target, RelativeOrder order) =>
        ImmutableCollectionsMarshal.AsImmutableArray(RouteCatalogue.ForPlan(source, target).Where(w => Agrees(w, order)).ToArray());
}

public sealed record EdgeOffer(
    ImmutableArray<(PhysicalPlace Source, PhysicalPlace Target, ImmutableArray<RouteWord> Words)> Pairs,
    OfferDecline? Declined);

public static class EdgeOffers
{
    /// <summary>
    /// Every candidate source place crossed with every candidate target place (an unset side admits all),
    /// each keeping the offered words within the bend limit. Declined when no pair keeps a word.
    /// </summary>
    public static EdgeOffer For(FrameMap map, PhysicalPlace? fromSide, PhysicalPlace? toSide, RelativeOrder order,
        int maxBends = RouteCatalogue.MaxBends)
    {
        // An unset side expands to every physical place, so both unset gives the full
        // place-by-place cross product.
        var sources = fromSide is { } s ? new[] { s } : Enum.GetValues<PhysicalPlace>();
        var targets = toSide is { } t ? new[] { t } : Enum.GetValues<PhysicalPlace>();

        var builder = ImmutableArray.CreateBuilder<(PhysicalPlace, PhysicalPlace, ImmutableArray<RouteWord>)>();
        foreach (var source in sources)
            foreach (var target in targets)
            {
                PlaceMap.ToPlan(map, source).TryGetValue(out var from);
                PlaceMap.ToPlan(map, target).TryGetValue(out var to);
                // The bend limit is applied after the order filter. A pair is dropped when nothing
                // survives, so every listed pair has at least one word.
                var offered = WordFilter.Offered(from, to, order).Where(w => w.Bends <= maxBends).ToImmutableArray();
                if (!offered.IsEmpty)
                    builder.Add((source, target, offered));
            }

        var pairs = builder.ToImmutable();
        // Declined is set only when no pair survived; otherwise it stays null.
        return new EdgeOffer(pairs, pairs.Length == 0 ? OfferDecline.AuthoredSideHasNoWord : null);
    }
}
