/*
 * Checks whether a named host process runs, grants it foreground rights, or starts one.
 */
namespace BriviNia.Core.Interfaces;

public interface IOfficeHost
{
    bool IsRunning(string processName);

    void AllowForeground(string processName);

    void Start(string fileName, string hostCommand);
}
