/*
 * Lists the outcomes of a launcher update check, plus string constants that name the suppression
 * reason and the kinds of check failure.
 */
namespace BriviNia.Core.Models;

public enum LauncherUpdateCheckStatus
{
    UpToDate,

    UpdateAvailable,

    Failed,

    NotInstalled,

    // ApplyBreakerTripped only.
    UpdateSuppressed,
}

public static class LauncherUpdateSuppressionReason
{
    public const string ApplyBreaker = "ApplyBreakerTripped";
}

public static class LauncherUpdateCheckFailure
{
    public const string Network = "NetworkUnavailable";

    public const string Unknown = "CheckFailed";
}
