namespace Torsavan.Layout.Candidate;

/// <summary>A branch tree member's role: the straight member on the trunk's line, or a turning one.</summary>
internal enum TreeRole
{
    Straight,
    Turn,
}
