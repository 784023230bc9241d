/*
 * Holds four rule relaxation flags; Any reports whether one is set, and Text lists the set ones.
 */
namespace Torsavan.Layout.Validation;

public sealed record RuleRelaxations
{
    public bool LinesAgainstFlow { get; init; }
    public bool ClearanceEight { get; init; }
    public bool BranchBends { get; init; }
    public bool LineCrossings { get; init; }
    public bool Any => LinesAgainstFlow || ClearanceEight || BranchBends || LineCrossings;

    public string Text
    {
        get
        {
            // Each set flag appends a "; name/1" piece in fixed order, so LinesAgainstFlow with
            // LineCrossings gives "; lines-against-flow/1; line-crossings/1".
            string text = "";
            if (LinesAgainstFlow) text += "; lines-against-flow/1";
            if (ClearanceEight) text += "; clearance-eight/1";
            if (BranchBends) text += "; branch-bends/1";
            if (LineCrossings) text += "; line-crossings/1";
            return text;
        }
    }

    public static readonly RuleRelaxations None = new();
}
