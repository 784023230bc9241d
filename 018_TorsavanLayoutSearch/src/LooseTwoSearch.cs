using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Evaluation;
using Torsavan.Layout.Measurement;
using Torsavan.Layout.Model;
using Torsavan.Layout.Optimizer;
using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Search;

/// <summary>The body of a <c>loose-bands/2</c> run: the loose-bands/1 refusal that caused it,
/// the loose-bands/2 analysis — or, when that analysis was cut, no analysis at all —
/// the exact count of its band assignments (absent whenever there is nothing to count),
/// the work the analysis and the count charged, and the run's turns.
/// Immutable.</summary>
public sealed record LooseTwoRun(string LooseOneRefusal, LooseTwoAnalysis? Analysis,
    BigInteger? Assignments, long AnalysisWork, ImmutableArray<string> Turns)
{
    /// <summary>Whether the loose-bands/2 analysis was cut (<see cref="Analysis"/> is absent).</summary>
    public bool AnalysisCut => Analysis is null;
    /// <summary>The loose analysis's refusal text, or <c>null</c> — also <c>null</c> when there
    /// is no analysis.</summary>
    public string? Refusal => Analysis?.Refusal;
    /// <summary>The number of loose components, or <c>null</c> when there is no analysis.</summary>
    public int? Components => Analysis?.Components.Length;

    /// <summary>The human-readable report: cause first (the loose-bands/1 refusal), then the
    /// analysis with its assignment count, then the work charged.</summary>
    public string Text() =>
        $"loose-bands/2, run because loose-bands/1 refused the request ({LooseOneRefusal}): " +
        (Analysis is null
            ? "the analysis was cut, so its components and the assignment count are unknown"
            : Analysis.Refusal is null
                ? $"{Analysis.Components.Length.ToString(CultureInfo.InvariantCulture)} loose component(s), " +
                    $"{(Assignments ?? BigInteger.Zero).ToString(CultureInfo.InvariantCulture)} band assignment(s) in canonical order" +
                    (Analysis.Parallel ? ", parallel links under loose-parallel-links/1" : "")
                : Analysis.Detail) +
        $"; its analysis and the exact count charged {AnalysisWork.ToString(CultureInfo.InvariantCulture)} units inside the discovery";
}

/// <summary>One loose-bands/2 turn: the result the search produced this turn, the work charged
/// to the search budget and to scheduling, the note describing the turn, the inner search
/// outcome or <c>null</c> when there was none, whether the turn drew its tiebreak
/// (<see cref="Drawn"/>), and whether the request was cancelled
/// (<see cref="Cancelled"/>).</summary>
internal sealed record LooseTwoTurn(StructuralLayoutResult Run, long Work, long Scheduling, string Note,
    StructuralSearchOutcome? InnerOutcome, bool Drawn, bool Cancelled);
