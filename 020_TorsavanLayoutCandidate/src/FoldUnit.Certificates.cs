using System;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Candidate;

/// <summary>The fold's global certificates and its band span screen.</summary>
public sealed partial class FoldUnit
{
    /// <summary>Under fold-span-screen/1 a band proposal whose flow span passes the body is not
    /// retained.</summary>
    public bool SpanScreen { get; init; }

    /// <summary>The global fold certificates (a node too large for the inner rectangle, or the
    /// node areas above its area): the certificate's message when one holds, for every cut, form
    /// and band layout alike; null when none does.</summary>
    public static (string? Message, FoldStepEnd End) DoesNotFitFolded(AdaptedRequest adapted, AdmittedContext context, StageBudget b)
    {
        ArgumentNullException.ThrowIfNull(adapted);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(b);
        // The fold bounds order the flow by Kahn's algorithm, as the fold plan does over its forward
        // edges: the request's natural returns are left out, or a loop would read as a cycle.
        var r = adapted.Request;
        var returns = r.Analysis?.Returns.Select(x => x.Edge).ToHashSet() ?? [];
        var forward = new DomainRequest(r.Map, r.Nodes, r.Lanes, [.. r.Edges.Where(e => !returns.Contains(e.Id))], r.Capability, r.Analysis, r.OpenDegree, r.BeyondSharedInkDegree);
        var proposals = FoldBounds.Propose(forward, adapted.Sizes, ConventionProfile.R9, Convention.DepartureDefault, b);
        if (proposals.Status == FoldProposalStatus.Cancelled || b.Cancellation.IsCancellationRequested)
            return (null, FoldStepEnd.Interrupted);
        return proposals.Status == FoldProposalStatus.DoesNotFitFolded
            ? ("DoesNotFitFolded: " + proposals.Global + ": " + proposals.Detail, FoldStepEnd.Done)
            : (null, FoldStepEnd.Done);
    }
}
