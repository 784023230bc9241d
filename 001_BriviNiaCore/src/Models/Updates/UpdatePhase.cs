/*
 * Lists the phases of a component update, from idle and checking through to completed, failed or
 * skipped.
 */
namespace BriviNia.Core.Models.Updates;

public enum UpdatePhase
{
    Idle,

    Checking,

    UpdateAvailable,

    Downloading,

    Verifying,

    Extracting,

    Swapping,

    Applying,

    Completed,

    Failed,

    Skipped,
}
