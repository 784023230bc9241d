namespace Torsavan.Layout.Candidate;

internal sealed partial record ParallelMember
{
    /// <summary>Whether the member carries a label: its label sizes are given together or not at all.</summary>
    public bool Labelled => LabelCross is not null;
}
