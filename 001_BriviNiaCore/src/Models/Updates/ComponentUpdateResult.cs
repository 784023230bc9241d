namespace BriviNia.Core.Models.Updates;
/// <summary>
/// Result of one <c>ApplyAvailableUpdatesAsync</c> invocation for one
/// component.  Including failure reason and elapsed time so logs and
/// UI can both render useful post-mortems.
/// </summary>
public sealed record ComponentUpdateResult(
    string ComponentId,
    bool Success,
    bool Applied,
    string? Reason,
    string? FromVersion,
    string? ToVersion,
    UpdatePhase PhaseAtFailure,
    long ElapsedMs);
