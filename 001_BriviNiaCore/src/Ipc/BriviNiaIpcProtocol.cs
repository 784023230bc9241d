/*
 * Holds the method names for BriviNia IPC calls, each prefixed by area, update or window. Callers
 * and handlers must match these strings exactly.
 */
namespace BriviNia.Core.Ipc;

public static class BriviNiaIpcProtocol
{
    public const string MethodUpdateGetStatus = "update.getStatus";
    public const string MethodUpdateCheckNow = "update.checkNow";
    public const string MethodUpdateGetHistory = "update.getHistory";

    public const string MethodUpdateApplyOne = "update.applyOne";

    public const string MethodUpdateScheduleHostExitApply = "update.scheduleHostExitApply";

    public const string MethodWindowSurface = "window.surface";
}
