/*
 * Lets other code send the launcher window to the system tray.
 */
namespace BriviNia.Core.Interfaces;

public interface ILauncherWindowController
{
    void HideToTray();
}
