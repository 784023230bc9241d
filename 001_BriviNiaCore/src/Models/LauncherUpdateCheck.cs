/*
 * Carries the outcome of a launcher update check as a status plus an optional update and reason,
 * with shared instances for statuses that carry nothing and factories that fill only the fields
 * their status uses.
 */
namespace BriviNia.Core.Models;

/// <summary>Outcome of a launcher update check.</summary>
public sealed record LauncherUpdateCheck(
    LauncherUpdateCheckStatus Status,
    LauncherUpdate? Update = null,
    string? Reason = null)
{
    public static readonly LauncherUpdateCheck UpToDate = new(LauncherUpdateCheckStatus.UpToDate);
    public static readonly LauncherUpdateCheck NotInstalled = new(LauncherUpdateCheckStatus.NotInstalled);

    public static LauncherUpdateCheck Available(LauncherUpdate update) =>
        new(LauncherUpdateCheckStatus.UpdateAvailable, Update: update);

    public static LauncherUpdateCheck Failed(string reason) =>
        new(LauncherUpdateCheckStatus.Failed, Reason: reason);

    /// <summary>
    /// Unlike Available, this sets both Update and Reason, so the found update stays readable next
    /// to why it was held back.
    /// </summary>
    public static LauncherUpdateCheck Suppressed(LauncherUpdate update, string reason) =>
        new(LauncherUpdateCheckStatus.UpdateSuppressed, Update: update, Reason: reason);
}
