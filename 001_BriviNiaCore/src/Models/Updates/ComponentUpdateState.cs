using System;
namespace BriviNia.Core.Models.Updates;
/// <summary>
/// Snapshot of a single update-manager component.  Pushed to UI on
/// every phase transition and on every "check completed" / "apply
/// completed" event.
/// <para>
/// <see cref="InstalledVersion"/>, <see cref="LatestVersion"/>,
/// <see cref="LastCheckedUtc"/> and <see cref="LastResult"/> are
/// nullable.  The "not yet checked"
/// shape is canonical: <c>InstalledVersion = null</c>,
/// <c>LatestVersion = null</c>,
/// <c>UpdateAvailable = false</c>,
/// <c>LastCheckedUtc = null</c>,
/// <c>Phase = Idle</c>.
/// </para>
/// </summary>
public sealed record ComponentUpdateState(
    string ComponentId,
    string DisplayName,
    UpdateComponentKind Kind,
    UpdatePhase Phase,
    string? InstalledVersion,
    string? LatestVersion,
    bool UpdateAvailable,
    DateTimeOffset? LastCheckedUtc,
    string? LastResult,
    bool UserVisible = true);
/// <summary>
/// EventArgs for the manager's
/// <c>ComponentUpdateStateChanged</c> event.  Carries the full
/// updated state so subscribers never need to re-call the manager.
/// </summary>
public sealed class ComponentUpdateStateChangedEventArgs : EventArgs
{
    /// <summary>
    /// A null state is rejected up front, so subscribers can read State without a null check.
    /// </summary>
    public ComponentUpdateStateChangedEventArgs(ComponentUpdateState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        State = state;
    }

    /// <summary>
    /// Holds the whole snapshot rather than a delta; handlers can replace their copy of the
    /// component outright.
    /// </summary>
    public ComponentUpdateState State { get; }
}
