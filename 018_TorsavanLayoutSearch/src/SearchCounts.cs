using System;
using System.Collections.Immutable;
using System.Linq;

namespace Torsavan.Layout.Search;

/// <summary>
/// The counts for every leaf a search evaluated, by category and reason, together with the
/// search's bookkeeping counters. Two accountings add field by field.
/// </summary>
public sealed record SearchCounts
{
    /// <summary>A candidate the generator returned but the A-side compiler refused.</summary>
    public long Incompatible { get; init; }

    /// <summary>A candidate committed to an out-of-range choice outside the search's declaration.</summary>
    public long GeneratorDefect { get; init; }

    /// <summary>A candidate whose declared choices violate its own constraints (generator defect / fuzz).</summary>
    public long Rejected { get; init; }

    /// <summary>The B-side compiler refused.</summary>
    public long BRefused { get; init; }

    /// <summary>The engine threw on a candidate whose declaration both compilers accepted.</summary>
    public long EngineDefect { get; init; }

    /// <summary>The sanctioned materialiser could not build the candidate's keyboard.</summary>
    public long MaterializationFailed { get; init; }

    /// <summary>The validator rejected the materialised keyboard.</summary>
    public long ValidationFailed { get; init; }

    /// <summary>A candidate scored to a finite value.</summary>
    public long Scored { get; init; }

    /// <summary>Every candidate the A-side compiler refused, in total — including a conditional
    /// instantiation left without any provider keyed to its literal side. Those pass generation and
    /// probe validation, so a compiler that cannot build an honest keyboard for them must not be
    /// counted where a generator defect is.</summary>
    public long CompileRefused { get; init; }

    /// <summary>The A-side refusal count broken down by the compiler's own reasons.</summary>
    public ImmutableArray<(string Reason, long Count)> IncompatibleByReason { get; init; } =
        ImmutableArray<(string Reason, long Count)>.Empty;

    /// <summary>The A-side compile refusals by the candidate's own name, so a compiler defect class
    /// can be seen as a class rather than as a number.</summary>
    public ImmutableArray<(string Name, long Count)> CompileRefusedNames { get; init; } =
        ImmutableArray<(string Name, long Count)>.Empty;

    /// <summary>Choice sides that were fixed for a candidate rather than searched.</summary>
    public long ForcedSides { get; init; }

    /// <summary>Choice sides contended for by several candidates.</summary>
    public long SketchTies { get; init; }

    /// <summary>Properly-superseded questions naming a sketch-tie finding as the original reason —
    /// the count of such findings that never reached a search's own accounting.</summary>
    public long RejectedWitnessNamesSketchTie { get; init; }

    /// <summary>Evaluations answered from the memoisation cache.</summary>
    public long CacheHits { get; init; }

    /// <summary>The count configurations evaluated, counted once each regardless of reruns.</summary>
    public long StartsUsed { get; init; }

    /// <summary>Leaves removed because the evaluation key was already enumerated.</summary>
    public long DuplicatesRemoved { get; init; }

    /// <summary>Progressive hill-climbing: the same (candidate index, pivot coordinate) list entry was found twice.</summary>
    public long ListDuplicatesRemoved { get; init; }

    /// <summary>Tie pairs decided by declared count instead of the learned sketch.</summary>
    public long SketchFallbacks { get; init; }

    /// <summary>Pivot sides resolved by the generator's word screen.</summary>
    public long WordRuleSides { get; init; }

    /// <summary>Branches pruned as infeasible or answered from a tested ancestor.</summary>
    public long EmptyBranches { get; init; }

    /// <summary>Neighbours generated during coordinate-style or hill-climbing searches.</summary>
    public long NeighboursGenerated { get; init; }

    /// <summary>Strict improvements made during local searches.</summary>
    public long Improvements { get; init; }

    /// <summary>Searches interrupted by their time budget.</summary>
    public long Interrupted { get; init; }

    /// <summary>Scored candidates resting on a declared provider another scored candidate can back.</summary>
    public long ScoredWithFallbacks { get; init; }

    /// <summary>Compiler-refused candidates whose declaration is otherwise sound.</summary>
    public long RejectedWithFallbacks { get; init; }

    /// <summary>Properly-superseded questions naming a fallback finding as the original reason.</summary>
    public long RejectedWitnessNamesFallback { get; init; }

    /// <summary>The total the per-category counts add up to, so the arithmetic can be checked.</summary>
    public long Evaluated =>
        Incompatible + GeneratorDefect + Rejected + BRefused + EngineDefect +
        MaterializationFailed + ValidationFailed + Scored + CompileRefused;

    /// <summary>
    /// The A-side compiler-refused total: incompatible candidates, generator defects and compile
    /// refusals.
    /// </summary>
    public long CompilerRefusals => Incompatible + GeneratorDefect + CompileRefused;

    /// <summary>
    /// Adds two keyed lists by key. Equal keys from either side, or repeated within one list,
    /// collapse into one entry whose count is their sum, so the result never holds a key twice. An
    /// empty list on either side leaves the other's entries as they are, though still sorted.
    /// </summary>
    private static ImmutableArray<(string Key, long Count)> Merge(
        ImmutableArray<(string Key, long Count)> a, ImmutableArray<(string Key, long Count)> b)
    {
        // Ordinal comparison keeps the order independent of culture, so the same merge prints the
        // same sequence on every machine. For example, merging [("b", 2), ("a", 1)] with [("b",
        // 3)] yields [("a", 1), ("b", 5)].
        var merged = new System.Collections.Generic.SortedDictionary<string, long>(StringComparer.Ordinal);
        // A key not yet present reads as zero from GetValueOrDefault, so the first occurrence
        // simply stores its own count.
        foreach (var (key, count) in a)
            merged[key] = merged.GetValueOrDefault(key) + count;
        // The second list is folded in exactly like the first, so the merge is symmetric and a + b
        // carries the same keyed entries as b + a.
        foreach (var (key, count) in b)
            merged[key] = merged.GetValueOrDefault(key) + count;
        // The sorted dictionary enumerates in key order, which is what gives the merged list its
        // ordinal ordering. The intermediate array is materialised before the immutable copy is
        // made.
        return merged.Select(kv => (kv.Key, kv.Value)).ToArray().ToImmutableArray();
    }

    /// <summary>
    /// Adds two accountings field by field; the keyed lists are merged by key in ordinal order.
    /// </summary>
    public static SearchCounts operator +(SearchCounts a, SearchCounts b) => new()
    {
        Incompatible = a.Incompatible + b.Incompatible,
        GeneratorDefect = a.GeneratorDefect + b.GeneratorDefect,
        Rejected = a.Rejected + b.Rejected,
        BRefused = a.BRefused + b.BRefused,
        EngineDefect = a.EngineDefect + b.EngineDefect,
        MaterializationFailed = a.MaterializationFailed + b.MaterializationFailed,
        ValidationFailed = a.ValidationFailed + b.ValidationFailed,
        Scored = a.Scored + b.Scored,
        CompileRefused = a.CompileRefused + b.CompileRefused,
        IncompatibleByReason = Merge(a.IncompatibleByReason, b.IncompatibleByReason),
        CompileRefusedNames = Merge(a.CompileRefusedNames, b.CompileRefusedNames),
        ForcedSides = a.ForcedSides + b.ForcedSides,
        SketchTies = a.SketchTies + b.SketchTies,
        RejectedWitnessNamesSketchTie = a.RejectedWitnessNamesSketchTie + b.RejectedWitnessNamesSketchTie,
        CacheHits = a.CacheHits + b.CacheHits,
        StartsUsed = a.StartsUsed + b.StartsUsed,
        DuplicatesRemoved = a.DuplicatesRemoved + b.DuplicatesRemoved,
        ListDuplicatesRemoved = a.ListDuplicatesRemoved + b.ListDuplicatesRemoved,
        SketchFallbacks = a.SketchFallbacks + b.SketchFallbacks,
        WordRuleSides = a.WordRuleSides + b.WordRuleSides,
        EmptyBranches = a.EmptyBranches + b.EmptyBranches,
        NeighboursGenerated = a.NeighboursGenerated + b.NeighboursGenerated,
        Improvements = a.Improvements + b.Improvements,
        Interrupted = a.Interrupted + b.Interrupted,
        ScoredWithFallbacks = a.ScoredWithFallbacks + b.ScoredWithFallbacks,
        RejectedWithFallbacks = a.RejectedWithFallbacks + b.RejectedWithFallbacks,
        RejectedWitnessNamesFallback = a.RejectedWitnessNamesFallback + b.RejectedWitnessNamesFallback,
    };

    /// <summary>
    /// Renders every count by name in one line, for a result printed to standard output.
    /// Compiler disagreement and generator defects are surfaced here rather than hidden in
    /// a single refused number.
    /// </summary>
    public override string ToString() =>
        $"evaluated {Evaluated} (Scored {Scored}, Incompatible {Incompatible}, " +
        $"GeneratorDefect {GeneratorDefect}, Rejected {Rejected}, BRefused {BRefused}, " +
        $"EngineDefect {EngineDefect}, MaterializationFailed {MaterializationFailed}, " +
        $"ValidationFailed {ValidationFailed}, CompileRefused {CompileRefused}), " +
        $"Incompatible by reason [{string.Join(", ", IncompatibleByReason.Select(x => $"{x.Reason} {x.Count}"))}], " +
        $"forced sides {ForcedSides}, sketch ties {SketchTies}, " +
        $"rejected naming a sketch tie {RejectedWitnessNamesSketchTie}, " +
        $"cache hits {CacheHits}, starts {StartsUsed}, duplicate leaves {DuplicatesRemoved}, " +
        $"duplicate list entries {ListDuplicatesRemoved}, sketch fallbacks {SketchFallbacks}, " +
        $"word-rule sides {WordRuleSides}, empty branches {EmptyBranches}, " +
        $"neighbours {NeighboursGenerated}, improvements {Improvements}, interrupted {Interrupted}, " +
        $"scored with fallbacks {ScoredWithFallbacks}, rejected with fallbacks {RejectedWithFallbacks}, " +
        $"rejected naming a fallback {RejectedWitnessNamesFallback}";
}
