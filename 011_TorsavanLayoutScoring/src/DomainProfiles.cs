namespace Torsavan.Layout.Scoring;

/// <summary>The named domain profiles (L12-9): whether a profile is defined, whether it admits the terminator plan, and its name.</summary>
public static class DomainProfiles
{
    /// <summary>R8's identity text.</summary>
    public const string R8Id = "drawing-convention-v4.5-r8";

    /// <summary>Whether the value names a defined profile.</summary>
    public static bool IsDefined(DomainProfile profile) =>
        profile is DomainProfile.R7 or DomainProfile.R8;

    /// <summary>Whether the profile admits the terminator plan (R8 only).</summary>
    public static bool AdmitsTerminator(DomainProfile profile) => profile == DomainProfile.R8;

    /// <summary>The profile's stable name for diagnostics.</summary>
    public static string NameOf(DomainProfile profile) => profile switch
    {
        DomainProfile.R7 => "first-domain-process-decision (r4, r7)",
        DomainProfile.R8 => R8Id,
        _ => "undefined domain profile " + ((int)profile).ToString(System.Globalization.CultureInfo.InvariantCulture),
    };
}
