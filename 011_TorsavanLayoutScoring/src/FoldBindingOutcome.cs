using System.Collections.Immutable;
using System.Numerics;

using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>The outcome of attempting to bind the §S3.5.5 fold instance.</summary>
public sealed record FoldBindingOutcome(FoldBinding? Binding, FoldBindingRefusal? Refusal, string Detail)
{
    /// <summary>The refusal and its detail, or "bound" when a binding is present.</summary>
    public override string ToString()
    {
        // Gives "Refusal: Detail" whenever no binding is present, even if Refusal is null.
        return Binding is null ? Refusal + ": " + Detail : "bound";
    }
}
