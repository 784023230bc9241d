namespace Torsavan.Layout.Candidate;

using Torsavan.Layout.Model;
using Torsavan.Layout.Solver;

/// <summary>
/// The adoption seam of loose-bands/2.
/// </summary>
public static class LooseTwoSizes
{
    /// <summary>
    /// The scene the candidate sizes were adapted under: its selector state, or
    /// null when another strategy is bound.
    /// </summary>
    public static LooseTwoScene? Of(AdmittedSizes sizes)
    {
        ArgumentNullException.ThrowIfNull(sizes);
        return sizes.LooseTwo;
    }

    // The one writer: moves the sizes to the proposal's bound scene, once,
    // and only when the proposal is bound over the context scene's own
    // analysis.
    internal static AdmittedSizes Bound(AdmittedSizes sizes, LooseTwoScene proposal, StageBudget b)
    {
        ArgumentNullException.ThrowIfNull(sizes);
        ArgumentNullException.ThrowIfNull(proposal);
        ArgumentNullException.ThrowIfNull(b);
        var scene = sizes.LooseTwo
            ?? throw new InvalidOperationException("loose-bands/2 binds a proposal only on sizes adapted under it");
        // A scene that is already bound has been adopted; binding again is refused, so adoption
        // happens once per sizes value.
        if (scene.IsBound)
        {
            throw new InvalidOperationException("a proposal's loose-bands/2 scene replaces its context's scene once");
        }

        // The proposal must be bound and share the very same analysis object as the context scene;
        // an equal copy is refused.
        if (!proposal.IsBound || !ReferenceEquals(scene.Analysis, proposal.Analysis))
        {
            throw new InvalidOperationException(
                "a proposal's loose-bands/2 scene is its context's scene bound to an attachment vector");
        }

        // One charge plus one per key element, attachment and band-order
        // entry.
        b.Charge(1L + proposal.Key.Length + proposal.Attachments.Length + proposal.BandOrder.Length);
        // A new sizes record is returned; the input sizes keep their unbound scene.
        return sizes with { LooseTwo = proposal };
    }
}
