namespace Torsavan.Layout.Scoring;

/// <summary>
/// Named comparison policies (L13-11): reading-forward-v1-provisional and
/// reading-forward-dag-v2-provisional.
/// </summary>
public static class ComparisonPolicies
{
    /// <summary>The reading-forward-v1 pin's stable name for diagnostics and result reporting.</summary>
    public const string V1Name = "reading-forward-v1-provisional";

    /// <summary>The reading-forward-dag-v2 pin's stable name for diagnostics and result reporting.</summary>
    public const string V2Name = "reading-forward-dag-v2-provisional";

    /// <summary>Whether the value names a defined policy.</summary>
    public static bool IsDefined(ComparisonPolicy policy) =>
        policy is ComparisonPolicy.ReadingForwardV1 or ComparisonPolicy.ReadingForwardDagV2;

    /// <summary>The policy's stable name for diagnostics.</summary>
    public static string NameOf(ComparisonPolicy policy) => policy switch
    {
        ComparisonPolicy.ReadingForwardV1 => V1Name,
        ComparisonPolicy.ReadingForwardDagV2 => V2Name,
        _ => "undefined policy " + ((int)policy).ToString(System.Globalization.CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// The policy id an evaluated result binds (INV-06/06): the fixed version text and the
    /// named pin.
    /// </summary>
    internal static string PolicyIdOf(ComparisonPolicy policy)
        => "c1-fresh-first-domain/1; " + NameOf(policy);
}
