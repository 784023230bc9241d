namespace Torsavan.Layout.Candidate;

/// <summary>The place slot whose survey records the places held at the returns.</summary>
internal static class AssignedBandPlacement
{
    /// <summary>The canonical place, whose survey plans the place alternatives.</summary>
    public const int ThreePlans = 0;
}
