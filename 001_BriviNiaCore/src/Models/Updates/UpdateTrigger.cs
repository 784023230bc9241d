/*
 * Records what started an update cycle; it is passed to the IUpdateOrchestrator run methods.
 */
namespace BriviNia.Core.Models.Updates;

public enum UpdateTrigger
{
    Startup,

    Periodic,

    Manual,

    Ipc,

    HostExited,
}
