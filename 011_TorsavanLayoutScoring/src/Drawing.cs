using System;
using System.Collections.Immutable;
using System.Security.Cryptography;
using Torsavan.Layout.Model;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>A readable label a reference would read laid against an edge, with the point size it had to shrink to read in the space its run crosses, when it shrinks at all.</summary>
/// <param name="Id">The labelled edge.</param>
/// <param name="Box">What the reference would draw.</param>
/// <param name="FontPt">The point size it had to shrink to, for a label too big to read in one run.</param>
public sealed record ReferenceLabel(EdgeId Id, ReferenceBox Box, Dyadic? FontPt);

/// <summary>What a reference drawing records, in the frame of <see cref="FinalDrawing"/>, to be set beside it.</summary>
/// <param name="Nodes">Every drawn node's box.</param>
/// <param name="Lanes">Every band the solve placed and the plan kept.</param>
/// <param name="Routes">Every route the plan made a crossing of.</param>
/// <param name="Labels">Each readable edge label laid against its edge.</param>
/// <param name="SlideSize">The area the reference would hand PowerPoint, when its space was known.</param>
/// <param name="Stale">The space the reference had recorded was not the ideal the scoring assigned.</param>
/// <param name="Dropped">Why labels were left unlaid, for a reason the record does not already belong to.</param>
public sealed record ReferenceGeometry(
    ImmutableArray<ReferenceNode> Nodes,
    ImmutableArray<ReferenceLane> Lanes,
    ImmutableArray<ReferenceRoute> Routes,
    ImmutableArray<ReferenceLabel> Labels,
    (Dyadic X, Dyadic Y)? SlideSize,
    bool Stale,
    ImmutableArray<string> Dropped)
{
    /// <summary>
    /// Text has no initializer, so it stays null unless a caller sets it with init.
    /// </summary>
    public string Text { get; init; }
}

/// <summary>
/// The reading on which return labels may be carried, either for a return out of a
/// <c>Decision</c> or for a return whose source is another kind, with the candidate edges
/// when they were derived.
/// </summary>
public sealed class ReturnLabelReading
{
    private const string DecisionVersion = "decision-return-labels/1";
    private const string ProcessVersion = "process-return-labels/1";

    /// <summary>
    /// The binding text is the full rule a reading stands for, and Process compares against it
    /// verbatim, so any edit to this wording changes which readings count as the process reading.
    /// </summary>
    private const string DecisionBinding = DecisionVersion + " (a natural return out of a Decision into another lane may carry its label on the BackSide construction alone: the return leaves the decision's flow-start side, runs against the flow along the decision's own column inside the source lane to the target's row, then crosses into the target's side facing the source lane; the label lies on that first segment, centred across it, its near edge exactly D beyond the decision's flow-start side, the segment at least D plus the label's flow extent plus 4.75 long, the label inside the source lane with 4 pt to its borders and at least D from every node outline; ordinary unfolded stages only; SideBack, UnderBack, folded stages and other sources keep a cross-lane return's label refused)";

    /// <summary>
    /// This binding names decision-return-labels/1 for its cross-lane case, so that reading's
    /// wording and this one should stay in step.
    /// </summary>
    private const string ProcessBinding = ProcessVersion + " (a natural return whose source is not a Decision may carry its label on the carriers a Decision's return label uses, at the same exact position: in-lane and unfolded, on AroundSide, OuterCorridor and OuterCorridorTop, centred across the corridor, its near edge exactly D beyond the source's flow-start side and its far edge at least 7 before the corridor's end bend into the last segment (4.75 on OuterCorridorTop), the flow solve holding D, the label and that clearance before solving and the corridor moved out, before the cross solve, until the label clears every item of its track whose flow extent comes near it by its half cross extent plus D to a node, 4 to a label, 4.75 to a stroke and 7 to a terminal segment; into another lane and unfolded, on the BackSide construction alone, as decision-return-labels/1 draws it; in-lane in a fold/2 band, on the source run, centred on the source's row with its near edge exactly D beyond the source's cross side and no node of the track beside the label's whole flow band; the label adds no site and changes no port role; SideBack, UnderBack, folded cross-lane returns, laned folds and lane-serpentine columns keep such a label refused)";

    internal ReturnLabelReading(
        string binding, ImmutableArray<string> edges, bool derived) =>
        (Binding, Edges, Derived) = (binding, edges, derived);

    /// <summary>
    /// Bound readings carry no edges and are marked underived; Of carries edges and marks them
    /// derived.
    /// </summary>
    internal static ReturnLabelReading Bound() =>
        new(DecisionBinding, ImmutableArray<string>.Empty, false);

    internal static ReturnLabelReading Of(ImmutableArray<string> edges) =>
        new(DecisionBinding, edges, true);

    internal static ReturnLabelReading ProcessBound() =>
        new(ProcessBinding, ImmutableArray<string>.Empty, false);

    internal static ReturnLabelReading ProcessOf(ImmutableArray<string> edges) =>
        new(ProcessBinding, edges, true);

    public string Binding { get; }

    /// <summary>True only when the candidate sources were derived from the corpus, not merely bound.</summary>
    public bool Derived { get; }

    /// <summary>
    /// Version follows Process, so it always matches the prefix of whichever binding constant the
    /// reading holds.
    /// </summary>
    public string Version => Process ? ProcessVersion : DecisionVersion;

    /// <summary>
    /// True when the binding is the reading for returns whose source is not a <c>Decision</c>
    /// rather than the reading for a <c>Decision</c>'s returns.
    /// </summary>
    public bool Process => string.Equals(Binding, ProcessBinding, StringComparison.Ordinal);

    public ImmutableArray<string> Edges { get; }

    public string Text()
    {
        // An underived reading reports only that it is bound, even when Edges is non-empty; the
        // candidate list is shown only for derived readings.
        if (!Derived) return Version + ": bound, candidate edges not derived";
        // An empty derived list is a result in its own right, meaning no edge qualified, and is
        // worded apart from the underived case above.
        var list = Edges.IsEmpty
            ? (Process
                ? "no labelled edge out of another kind than a Decision lies on a cycle; the authority admits nothing here"
                : "no labelled cross-lane edge of a Decision lies on a cycle; the authority admits nothing here")
            : "candidate edges " + string.Join(", ", Edges);
        return Version + ": " + list;
    }
}

/// <summary>
/// A validation tier. Naming the profile this drawing was checked at records which checks
/// were run and which prior validations are still required of it.
/// </summary>
public sealed class ValidationProfile
{
    /// <summary>
    /// The lists are stored as given; the static profiles below are the only instances built in
    /// this file.
    /// </summary>
    internal ValidationProfile(
        SemanticVersion id, ImmutableArray<DomainCheckKind> checksRun,
        ImmutableArray<PriorValidationRequirement> required) =>
        (Id, ChecksRun, PriorValidationRequired) = (id, checksRun, required);

    public SemanticVersion Id { get; }
    public ImmutableArray<DomainCheckKind> ChecksRun { get; }
    public ImmutableArray<PriorValidationRequirement> PriorValidationRequired { get; }

    /// <summary>The profile every domain-check validation in this cycle is tagged with.</summary>
    internal static ValidationProfile DomainCheck { get; } = new(
        SemanticVersion.Of("torsavan-scoring/domain-check/c3a-1"),
        [DomainCheckKind.ContextBinding, DomainCheckKind.ExactSizeAssignment,
         DomainCheckKind.AdmissionChecks],
        [PriorValidationRequirement.Pins, PriorValidationRequirement.Obstacles,
         PriorValidationRequirement.CrossingsAndOverlaps,
         PriorValidationRequirement.NativeAttachment, PriorValidationRequirement.TextFit,
         PriorValidationRequirement.FullValidity]);

    /// <summary>The profile the regression variant is expected to be produced at once its gate exists.</summary>
    internal static ValidationProfile Regression { get; } = new(
        SemanticVersion.Of("torsavan-scoring/c2b-regression/admission-only"),
        [DomainCheckKind.AdmissionChecks],
        [PriorValidationRequirement.ContextBinding, PriorValidationRequirement.ExactSizeAssignment,
         PriorValidationRequirement.Pins, PriorValidationRequirement.Obstacles,
         PriorValidationRequirement.CrossingsAndOverlaps,
         PriorValidationRequirement.NativeAttachment, PriorValidationRequirement.TextFit,
         PriorValidationRequirement.FullValidity]);
}

/// <summary>
/// A final drawing tagged with the context it was computed under. The hash is of the
/// canonical geometry, so two equal drawings agree on it regardless of how they were built.
/// </summary>
public sealed class DomainCheckedDrawing
{
    /// <summary>
    /// The canonical bytes are hashed once here; GeometryHash is fixed for the life of the
    /// instance.
    /// </summary>
    internal DomainCheckedDrawing(
        AdmittedContext context, FinalDrawing geometry, PlanDrawing plan, ImmutableArray<byte> canonical)
    {
        (Context, Geometry, Plan, CanonicalGeometry) = (context, geometry, plan, canonical);
        // The hash is taken over the canonical bytes only, never over Geometry or Plan, so two
        // drawings with equal canonical bytes always share a hash however they were built. Hex
        // output is lowercased so the string compares ordinally with lowercase digests.
        GeometryHash = Convert.ToHexString(SHA256.HashData(canonical.AsSpan())).ToLowerInvariant();
    }

    public AdmittedContext Context { get; }
    public ImmutableArray<byte> CanonicalGeometry { get; }

    /// <summary>The lowercase hexadecimal SHA256 of the canonical geometry.</summary>
    public string GeometryHash { get; }

    /// <summary>
    /// Every checked drawing reports the domain-check profile; nothing here can tag one with
    /// Regression.
    /// </summary>
    public ValidationProfile Profile => ValidationProfile.DomainCheck;

    internal FinalDrawing Geometry { get; }
    internal PlanDrawing Plan { get; }
}
