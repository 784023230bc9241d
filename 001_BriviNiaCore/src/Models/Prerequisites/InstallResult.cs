/*
 * Immutable install outcome whose script exit code and host shell default to null.
 */
namespace BriviNia.Core.Models.Prerequisites;

public sealed record InstallResult(
    bool Success,
    PrerequisiteFailureReason? Reason,
    long ElapsedMs,
    string LogPath,
    int? ScriptExitCode = null,
    string? HostShell = null);
