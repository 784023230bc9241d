/*
 * Lists the outcomes ILaunchService.LaunchProductAsync can return, from launched or signaled
 * through to failed.
 */
namespace BriviNia.Core.Models;

public enum LaunchResult
{
    Launched,
    Signaled,
    AlreadyRunning,
    NotInstalled,
    PrerequisitesMissing,
    Failed
}
