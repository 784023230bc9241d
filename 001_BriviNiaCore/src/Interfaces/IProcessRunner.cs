/*
 * Runs an executable with a list of arguments, can log to a file, and tests whether an executable
 * is on PATH.
 */
namespace BriviNia.Core.Interfaces;

public interface IProcessRunner
{
    bool IsOnPath(string executableFileName);

    Task<ProcessRunResult> RunAsync(
        string executablePath,
        IReadOnlyList<string> arguments,
        string? logFilePath = null,
        CancellationToken ct = default);
}
