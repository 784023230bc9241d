namespace Torsavan.Layout.Measurement;

/// <summary>
/// A measurement context class: the host, its state, and the theme whose face map every query
/// of the class is measured under. Its convention is the theme's, as an identity must state it.
/// </summary>
public sealed record NativeContextClass(string HostId, string HostState, FaceMap Theme)
{
    /// <summary>The measurement convention of the class's theme.</summary>
    public string Convention => RecordIdentity.ConventionOf(Theme.ThemeId);
}
