using System.Collections.Immutable;
using System.Linq;

using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// The answer to the question: the show's components and every distinct assignment of
/// their loose supports that verifies.
/// </summary>
public sealed class LooseAnalysis
{
    /// <summary>
    /// Values are stored exactly as given, with no checks, so callers must pass matching components
    /// and assignments.
    /// </summary>
    internal LooseAnalysis(
        string? refusal,
        string? detail,
        ImmutableArray<LooseNode> nodes,
        ImmutableArray<LooseComponent> components,
        ImmutableArray<ImmutableArray<LooseBand>> assignments,
        bool beyondCap,
        long spent)
    {
        Refusal = refusal;
        Detail = detail;
        Nodes = nodes;
        Components = components;
        Assignments = assignments;
        BeyondCap = beyondCap;
        Spent = spent;
    }

    /// <summary>
    /// Why the analysis could not complete, or null when it completed.
    /// </summary>
    public string? Refusal { get; }

    /// <summary>
    /// The named limit inside <see cref="Refusal"/> that was reached, or null.
    /// </summary>
    public string? Detail { get; }

    /// <summary>The nodes the search placed.</summary>
    public ImmutableArray<LooseNode> Nodes { get; }

    /// <summary>
    /// The show's components as the verification found them.
    /// </summary>
    public ImmutableArray<LooseComponent> Components { get; }

    /// <summary>
    /// The verified assignments: each one, per component in <see cref="Components"/>
    /// order, the band for its supports.
    /// </summary>
    public ImmutableArray<ImmutableArray<LooseBand>> Assignments { get; }

    /// <summary>
    /// Whether further valid assignments exist beyond <see cref="Assignments"/>' cap.
    /// </summary>
    public bool BeyondCap { get; }

    /// <summary>The assignment evaluations the analysis ran.</summary>
    public long Spent { get; }

    /// <summary>
    /// The assignments phrased per rank: each component's members with their band.
    /// </summary>
    public string AssignmentText()
    {
        // Each band is looked up by the component's Index rather than its position in Components,
        // so every Index must be a valid slot in every assignment. Ranks are zero-based, so the
        // first reads "rank 0". With no assignments this part is empty.
        string bearings = string.Join("; ", Assignments.Select((a, k) =>
            "rank " + Inv.S(k) + ": "
            + string.Join(", ", Components.Select(c => Members(c) + " " + a[c.Index]))));
        // The limit in the note is the literal 4 and is not taken from the length of Assignments.
        // When there are no assignments, the text begins with "; ".
        return bearings + (BeyondCap
            ? "; further valid assignments exist beyond the inherited limit of "
                + Inv.S(4L)
                + " and are not offered"
            : "");
    }

    /// <summary>
    /// Member values are joined with "+", so two members with values a and b read "a+b".
    /// </summary>
    private static string Members(LooseComponent c) => string.Join("+", c.Members.Select(m => m.Value));
}
