namespace Torsavan.Layout.Candidate;

/// <summary>The place slots a duplicate test reads by name.</summary>
internal static class PlacePolicy
{
    /// <summary>The canonical place: the pair's youngest member first, as the arrangement draws it.</summary>
    public const int PairYoungestFirst = 0;
}
