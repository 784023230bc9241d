using System.Collections.Immutable;

namespace Torsavan.Layout.Validation;

/// <summary>A structured licence.</summary>
/// <param name="LicenceId">Exact licence identity.</param>
/// <param name="Kind">Exact licence kind.</param>
/// <param name="RuleVersion">Exact rule snapshot version.</param>
/// <param name="PlaceModel">Placement-model identity.</param>
/// <param name="SizeConvention">Corrected size convention.</param>
/// <param name="SizeIdentity">Cumulative size identity.</param>
/// <param name="Snapshot">Public constraint snapshot hash.</param>
/// <param name="WrapPolicy">Snapshotted wrap policy.</param>
/// <param name="FoldFamily">Snapshotted fold family.</param>
/// <param name="LinkSpacing">Production link spacing.</param>
/// <param name="StageDomain">Closed stage domain.</param>
/// <param name="GapRule">Snapshotted gap rule.</param>
/// <param name="Bands">Exact nested immutable bands with declared edge order intact.</param>
/// <param name="Decision">Edge/angle exposure or explicit bend.</param>
/// <param name="Branches">Exact inclusive source-output to target endpoints.</param>
/// <param name="Bent">Typed reason for a bent path.</param>
public sealed record DrawnLicence(
    string LicenceId, string Kind, string RuleVersion, string PlaceModel,
    string SizeConvention, string SizeIdentity, string Snapshot, string WrapPolicy,
    string FoldFamily, float LinkSpacing, ImmutableArray<float> StageDomain,
    string GapRule, ImmutableArray<ImmutableArray<string>>? Bands, string Decision,
    ImmutableArray<string> Branches, string Bent)
{
    /// <summary>Complete node path across a bent edge.</summary>
    public ImmutableArray<string> Path { get; init; } = ImmutableArray<string>.Empty;
    /// <summary>Calling edge whose bent path forced adjacency.</summary>
    public string? ForcingEdge { get; init; }
    /// <summary>Exact targets whose endpoints are adjacent.</summary>
    public ImmutableArray<string> Targets { get; init; } = ImmutableArray<string>.Empty;
    /// <summary>Edges sharing the identical document.</summary>
    public ImmutableArray<string> Lanes { get; init; } = ImmutableArray<string>.Empty;
    /// <summary>Shared edge document.</summary>
    public string? Extent { get; init; }
    /// <summary>Available gap for a gap licence.</summary>
    public float? Available { get; init; }
    /// <summary>Needed gap for a gap licence.</summary>
    public float? Need { get; init; }
    /// <summary>Explicit unequal boundary gaps.</summary>
    public ImmutableArray<(string Boundary, float Gap)> Gaps { get; init; } = ImmutableArray<(string, float)>.Empty;
    /// <summary>Explicit admitted bounds in absolute rendered-model coordinates.</summary>
    public ImmutableArray<(string Boundary, float Gap)> Bounds { get; init; } = ImmutableArray<(string, float)>.Empty;
}
