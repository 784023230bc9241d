using System.Collections.Frozen;

namespace BriviNia.Core;

/// <summary>
/// Production constants.
/// </summary>
public static class Constants
{
    /// <summary>
    /// Also the root of derived identifiers such as the pipe name; changing it stops a running
    /// instance from being found by one built with the old value.
    /// </summary>
    public const string AppName = "BriviNia";
    public const string AppInstanceKey = "main";

    /// <summary>Prefix for the named-pipe identifier.</summary>
    public const string PipeNamePrefix = "BriviNia_";

    /// <summary>Primary host process for the PowerPoint product (<c>POWERPNT.EXE</c>).</summary>
    public const string OfficeHostProcess = "POWERPNT.EXE";

    /// <summary>
    /// Host processes the launcher accepts, compared case-insensitively.
    /// </summary>
    public static readonly IReadOnlySet<string> AllowedOfficeHostProcesses =
        new[] { OfficeHostProcess, "EXCEL.EXE" }
            .ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null is rejected before the lookup, so a process with no name never counts as allowed.
    /// </summary>
    public static bool IsAllowedOfficeHostProcess(string? processName) =>
        processName != null && AllowedOfficeHostProcesses.Contains(processName);
}
