using System.Globalization;
using Torsavan.Layout.Model.Identity;

namespace Torsavan.Layout.Candidate;

/// <summary>
/// The shared-exit admission of a request's committed structure: the prepass result and the residue
/// count of its first kept core.
/// </summary>
public sealed record SharedExitAdmission(X02Result Result, int CoreResidue)
{
    /// <summary>Whether the prepass decomposed the committed structure.</summary>
    public bool Decomposed => Result.Decomposed;

    public override string ToString() =>
        "X02 " + Result?.ToString()
        + (Decomposed ? ", kept-core residue " + CoreResidue.ToString(CultureInfo.InvariantCulture) : "");
}

public static class SharedExits
{
    /// <summary>The rule version of the shared-exit admission.</summary>
    public const string RuleVersion = "shared-exits/1";

    /// <summary>
    /// Admit a request's committed structure as one joint prepass unit. Nodes and edges are handed in
    /// ordinal id order.
    /// </summary>
    public static SharedExitAdmission Admit(DomainRequest request, StructuralAnalysis analysis, StageBudget b)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(analysis);
        ArgumentNullException.ThrowIfNull(b);

        // Ordinal id order makes the prepass input independent of request order, so repeated runs
        // give the same result.
        var nodes = request.Nodes.Select(n => n.Id).OrderBy(n => n, NodeId.Ordinal).ToList();
        var edges = request.Edges.OrderBy(static e => e.Id, EdgeId.Ordinal)
            .Select(static e => (e.Id, e.From, e.To)).ToList();

        var result = Prepass.Extract(nodes, edges, analysis, b);
        // With no decomposition there is no kept core, and the residue is reported as zero.
        if (!result.Decomposed)
            return new(result, 0);

        // Only the first decomposition's kept set is examined.
        var kept = result.Decompositions[0].Kept.ToHashSet();

        // The reduced problem: the edges between kept nodes, return edges excluded.
        var subEdges = edges.Where(e => kept.Contains(e.Item2) && kept.Contains(e.Item3) && !analysis.IsReturn(e.Id)).ToList();
        // The kept core is re-analysed on its own, so its residue reflects only edges inside the
        // core.
        var subAnalysis = StructuralAnalyzer.Analyze(kept.ToArray(), subEdges, b);

        return new(result, subAnalysis.ResidueNodes.Length);
    }
}
