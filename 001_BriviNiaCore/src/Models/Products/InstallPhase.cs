/*
 * Lists product install phases, from fetching through registration and waiting for the host to
 * close, to completion.
 */
namespace BriviNia.Core.Models.Products;

public enum InstallPhase
{
    Fetching,
    Verifying,
    Staging,
    Extracting,
    Registering,
    WaitingForHostClose,
    NotifyingSuite,
    Completed,
}
