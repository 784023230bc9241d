using Torsavan.Layout.Candidate;

namespace Torsavan.Layout.Search;

/// <summary>
/// retention-bound/1: the router's alternatives of one placement change only its routes, so
/// every key they can reach shares the placement's terms (classes, stage class, quality, family
/// group, descriptor, composition, wave, slot and imbalance) and has no route term below zero.
/// The bound key is the placement's key with every route term at zero: once the unit's best is at
/// or ahead of it, no further alternative can win.
/// </summary>
internal static class RetentionBound
{
    /// <summary>What building the bound key costs: the key's scalar terms and the slot's vectors.</summary>
    internal static long KeyUnits(ProposalSlot slot) => FifthProfileSearch.KeyScalarUnits + FifthProfileSearch.VectorUnits(slot);

    /// <summary>The best key the placement of <paramref name="own"/> can reach.</summary>
    internal static TotalKey Key(TotalKey own) => own with
    {
        Crossings = 0,
        Backwards = false,
        StartsOff = 0,
        Bends = 0,
        Joins = 0,
        OffsetSpines = 0,
        Around = 0,
        AroundLength = 0,
        Runs = 0,
        AgainstReading = 0,
        RouteBends = 0,
        OverMinimum = 0,
        LabelsOff = 0,
        UnderFourteen = 0,
        Turned = 0,
        Turns = 0,
    };

    /// <summary>Whether the best is at or ahead of every key the placement can reach.</summary>
    internal static bool Holds(TotalKey best, TotalKey bound) => best.CompareTo(bound) <= 0;

    /// <summary>Whether a held key replaces the best so far: a strictly better key, or the first.</summary>
    internal static bool Replaces(TotalKey key, TotalKey? best) => best is null || key.CompareTo(best) < 0;

    /// <summary>The first placement term a held alternative's key does not share with the bound
    /// key, or null when it shares all of them and the bound's premise stands.</summary>
    internal static string? Premise(TotalKey held, TotalKey bound)
    {
        if (held.Classes != bound.Classes) return "classes";
        if (held.StageClass != bound.StageClass) return "stage class";
        if (!Equals(held.Quality, bound.Quality)) return "quality";
        if (held.FamilyGroup != bound.FamilyGroup) return "family group";
        if (held.Descriptor != bound.Descriptor) return "descriptor";
        if (held.Composition != bound.Composition) return "composition";
        if (held.Wave != bound.Wave) return "wave";
        if (!Equals(held.Slot, bound.Slot)) return "slot";
        if (held.Imbalance != bound.Imbalance) return "imbalance";
        return null;
    }
}
