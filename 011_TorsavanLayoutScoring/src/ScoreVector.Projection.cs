using System.Collections.Generic;
using System.Collections.Immutable;
using Torsavan.Layout.Model.Identity;
using Torsavan.Layout.Solver;

namespace Torsavan.Layout.Scoring;

/// <summary>
/// The versioned projection of the December claim-1 v2 score computation (`claim1v2/1`): a vector of
/// integers plus provenance, comparable under crossing-first lexicographic order. Produced only by
/// scoring a validated <see cref="Solution"/>, so it cannot be constructed from an unvalidated solver
/// result. Ungated families appear in diagnostics (<see cref="ToString"/>) but contribute nothing to the
/// comparison key. "claim-1 v2" names the op-store draft's structure, not this program's version.
/// </summary>
public sealed class ScoreVector
{
    /// <summary>The unified scoring policy; one declared policy, no versioned alternative (corrigendum 2 on `scoring-order/1`, open-items item 013).</summary>
    public static readonly SemanticVersion ScorePolicy = SemanticVersion.Of("torsavan-scoring/score-policy/1");

    /// <summary>The concrete policy string retired in the corrigendum.</summary>
    public const string PolicyName = "c1-fresh-first-domain/1; reading-forward-v1-provisional";

    /// <summary>The DAG-in-primitives policy string; no longer the declared one (OQ-013).</summary>
    public const string PolicyNameV2 = "c1-fresh-first-domain/1; reading-forward-dag-v2-provisional";

    /// <summary>
    /// Internal so that a score can only be built by the scoring path from a validated solution;
    /// outside callers get one only by scoring, never by assembling the integers themselves.
    /// </summary>
    internal ScoreVector(
        ComparisonContext context,
        RunProvenance provenance,
        ValidationProfile validation,
        int crossings,
        int r1, int r2, int r3, int r4,
        int rawBends,
        Dyadic actualLength,
        IEnumerable<CanonicalAtom> canonicalGeometry,
        ScoreDiagnostics diagnostics)
    {
        Context = context;
        Provenance = provenance;
        Validation = validation;
        Crossings = crossings;
        R1 = r1;
        R2 = r2;
        R3 = r3;
        R4 = r4;
        RawBends = rawBends;
        ActualLength = actualLength;
        // The atoms are materialized once here, so the stored geometry does not change if the
        // caller's sequence is lazy or is later modified.
        CanonicalGeometry = canonicalGeometry.ToImmutableArray();
        // Diagnostics are stored as given and share no state with the integer keys; nothing here
        // checks that they agree with the sums above.
        Diagnostics = diagnostics;
    }

    /// <summary>The full comparison context the score was taken over, printable for comparison tables (amendment A on open-items item 013).</summary>
    public ComparisonContext Context { get; }

    /// <summary>The governing run outcome this score was taken under, printable for comparison tables (amendment A on open-items item 013).</summary>
    public RunProvenance Provenance { get; }

    /// <summary>The output validation profile this score was taken under, printable for comparison tables (amendment A on open-items item 013).</summary>
    public ValidationProfile Validation { get; }

    /// <summary>The unified scoring policy (<see cref="ScorePolicy"/>); the concrete policy parameters are <see cref="Context"/>'s (corrigendum 2).</summary>
    public string Policy => Context.PolicyId;

    /// <summary>The concrete integer scoring parameters, carried by the context, not the identity.</summary>
    public ComparisonPolicy ComparisonPolicy => Context.Policy;

    /// <summary>The request fingerprint this score was taken for.</summary>
    public string RequestFingerprint => Context.Identity;

    /// <summary>The independently validated, corrected projection of <c>scorevector/1</c>: crossing bundles averaged by declared neighbour-root separation; structural sums unchanged. See <see cref="ToString"/> for the printed and diagnostic values of the same corrected model.</summary>
    public int Crossings { get; }

    /// <summary>Authored-font loss (`font_loss/1`); declared and zero (all-one format model, contract item 22). Zero in this format, not absent.</summary>
    public int AuthoredFontLoss => 0;

    /// <summary>The December claim-1 v2 R1: nonexpected evidence (floor 1 summand per eligible edge plus global half-unit floor counts) plus backward summand (provisional R1(e)).</summary>
    public int R1 { get; }

    /// <summary>The December claim-1 v2 R2: provisional far-apart-cost; 0 under the closed lanes-adjacent/1.</summary>
    public int R2 { get; }

    /// <summary>The December claim-1 v2 R3: provisional viewport penalty; 0 under the closed right-edge/1.</summary>
    public int R3 { get; }

    /// <summary>The December claim-1 v2 R4: provisional entry-sink cost (earliest form, per pair, then lifted to components and averaged); corrigendum-1's influence-order split is out of slice and unratified.</summary>
    public int R4 { get; }

    /// <summary>Total unrounded length weighted bend points over the validated polylines.</summary>
    public int RawBends { get; }

    /// <summary>Actual length in points: the positive part of the total forward progress summed over discovered connections (claim 0002, left-to-right; the absolute right-to-left, top-to-bottom under 0006), a dyadic rational carried verbatim under <c>scorevector/1</c>.</summary>
    public Dyadic ActualLength { get; }

    /// <summary>Ungated TM reference font distance; 0 in this format, not absent.</summary>
    public int ChargedGrowth => 0;

    /// <summary>Ungated TM reference event count (node touches, point overlaps); 0 in this format, not absent.</summary>
    public int Joins => 0;

    /// <summary>The canonical atoms materialized at validation profile construction; the byte-level zero-diff artifact (`scorevector/1`).</summary>
    internal ImmutableArray<CanonicalAtom> CanonicalGeometry { get; }

    /// <summary>The component partition, per-route, R1(eligible-count), and extent sub-sums for the conformance recomputation; a diagnostic, total, no gating of its own (corrigendum 1).</summary>
    public ScoreDiagnostics Diagnostics { get; }

    /// <summary>
    /// The full printed key in comparison order:
    /// [crossings, font, R1, R2, R3, R4, bends, length, growth, joins]; under the DAG-in-primitives policy
    /// bends come before R4. Ungated families carry no comparison weight.
    /// </summary>
    public override string ToString()
    {
        // Only the printed order changes between policies: under ReadingForwardDagV2 bends are
        // printed before R4, and every other position stays the same. The font, growth and joins
        // fields always print 0 here.
        return Context.Policy == ComparisonPolicy.ReadingForwardDagV2
            ? $"[crossings {Crossings}, font {AuthoredFontLoss}, R1 {R1}, R2 {R2}, R3 {R3}, bends {RawBends}, R4 {R4}, length {ActualLength}, growth {ChargedGrowth}, joins {Joins}]"
            : $"[crossings {Crossings}, font {AuthoredFontLoss}, R1 {R1}, R2 {R2}, R3 {R3}, R4 {R4}, bends {RawBends}, length {ActualLength}, growth {ChargedGrowth}, joins {Joins}]";
    }
}
