/*
 * Lists why a prerequisite install failed: missing script, nonzero exit, failed probe, or Office.
 */
namespace BriviNia.Core.Models.Prerequisites;

public enum PrerequisiteFailureReason
{
    ScriptNotFound,

    ScriptNonZeroExit,

    PostInstallProbeFailed,

    OfficeNotInstallable,
}
