using System.Globalization;
using Torsavan.Layout.Candidate;
using Torsavan.Layout.Scoring;

namespace Torsavan.Layout.Search;

/// <summary>
/// The options of the two-stage search (<see cref="Layout"/>) and the folded search
/// (<see cref="FoldLayout"/>): the convention and comparison policy the leaves are built and
/// scored under, the first stage's share of the budget, and the shape of the offered space.
/// </summary>
public sealed record SearchOptions
{
    public static SearchOptions Default { get; } = new();

    /// <summary>The drawing convention the context is adapted under; it names the domain the
    /// context must have been admitted under.</summary>
    public ConventionProfile Convention { get; init; } = ConventionProfile.R8;

    /// <summary>The comparison policy the leaves are scored under.</summary>
    public ComparisonPolicy Policy { get; init; } = ComparisonPolicy.ReadingForwardV1;

    /// <summary>The first stage's quota, a percentage of the whole budget.</summary>
    public decimal QuotaPercent { get; init; } = 25m;

    /// <summary>The most of the whole budget the counting of the offered space may spend, in percent.</summary>
    public decimal CountingPercent { get; init; } = 5m;

    /// <summary>A stage runs exhaustively when its counted offer is exact and at most this many leaves.</summary>
    public long ExhaustiveLimit { get; init; } = 4096;

    /// <summary>A mode that overrides the count; null lets the count decide.</summary>
    public SearchMode? ForceMode { get; init; }

    /// <summary>The neighbourhood moves the climb may take.</summary>
    public MoveSet Moves { get; init; } = MoveSet.Compound;

    /// <summary>The most bends a route word may carry.</summary>
    public int MaxBends { get; init; } = 2;

    /// <summary>The barycentre sweeps each enumeration order takes.</summary>
    public int BarycentrePasses { get; init; } = 4;

    /// <summary>The side rules' revision: 1, 2 or 3.</summary>
    public int SideRuleRevision { get; init; } = 3;

    /// <summary>The option values as one line, for refusals and reports.</summary>
    public string Provenance =>
        "convention " + Convention + ", policy " + Policy + ", side rules " + SideRuleRevision.ToString(CultureInfo.InvariantCulture) +
        ", moves " + Moves + ", quota " + QuotaPercent.ToString(CultureInfo.InvariantCulture) + "%";

    /// <summary>The first option holding an undefined value, or null when every value is defined.</summary>
    public static OptionsRefusal? Check(SearchOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!Enum.IsDefined(options.Convention)) return OptionsRefusal.UndefinedConvention;
        if (options.SideRuleRevision is < 1 or > 3) return OptionsRefusal.UndefinedSideRuleRevision;
        if (!Enum.IsDefined(options.Moves)) return OptionsRefusal.UndefinedMoveSet;
        if (!Enum.IsDefined(options.Policy)) return OptionsRefusal.UndefinedPolicy;
        return null;
    }
}
