/*
 * Lists the states of a product install, including the in-progress installing, updating and
 * uninstalling states.
 */
namespace BriviNia.Core.Models.Enums;

public enum InstallState
{
    NotInstalled,
    Installing,
    Installed,
    UpdateAvailable,
    Updating,
    Uninstalling
}
